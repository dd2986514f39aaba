namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// The kind of a package: a related bundle, or the type that BootstrapperApplicationData.xml gives.
    /// </summary>
    public enum PackageType
    {
        Unknown,
        BundleAddon,
        BundlePatch,
        BundleUpgrade,
        Exe,
        Msi,
        Msp,
        Msu
    }
}
