namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// The state of the check for a newer bundle.
    /// </summary>
    public enum UpdateState
    {
        None,
        Detecting,
        Available,
        Current,
        Failed
    }
}
