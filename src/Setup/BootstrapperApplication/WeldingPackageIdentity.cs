namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// Which Welding package a bundle package is. None, a package that is not one of them, is the
    /// same value as Unknown, so detection goes on looking after it.
    /// </summary>
    public enum WeldingPackageIdentity
    {
        Unknown,
        None = Unknown,
        MsiWelding32,
        MsiWelding64
    }
}
