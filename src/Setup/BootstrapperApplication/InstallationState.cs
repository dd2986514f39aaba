namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// The application's installation state; the wizard shows the page that belongs to it.
    /// </summary>
    public enum InstallationState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedNewer,
        DetectedOlder,
        Applying,
        Applied,
        Failed
    }
}
