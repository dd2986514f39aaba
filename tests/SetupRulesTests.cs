/*
 * Covers rules that need no running engine: the order in which LicenseChecker refuses licenses,
 * the mapping from package ids to WeldingPackageIdentity, and how Bundle reads its name and
 * package properties from BootstrapperApplicationData XML.
 */
using System;
using System.Xml.Linq;
using draraLix.Welding.Licensing;
using draraLix.Welding.Setup.BootstrapperApplication;
using draraLix.Welding.Setup.BootstrapperApplication.Resources;
using Xunit;

namespace draraLix.Welding.Setup.Tests
{
    public class SetupRulesTests
    {
        [Fact]
        public void LicenseCheckerRefusesExpiredTrialThenExpiredMaintenance()
        {
            var checker = new LicenseChecker();
            string message;

            // A valid license yields true and an empty message.
            Assert.True(checker.CheckLicense(LicensingTests.MakeLicense(Edition.Profi, DateTime.UtcNow, DateTime.MinValue), out message));
            Assert.Equal(string.Empty, message);

            // This trial is also old enough to be past maintenance, so the trial message proves
            // the trial check comes first.
            Assert.False(checker.CheckLicense(LicensingTests.MakeLicense(Edition.Trial, DateTime.UtcNow.AddYears(-3), DateTime.UtcNow.AddDays(-1)), out message));
            Assert.Equal(Messages.LicenseChecker_TrialPeriodExpired, message);

            // Created two years before this build: its maintenance year ended before the build date.
            Assert.False(checker.CheckLicense(LicensingTests.MakeLicense(Edition.Profi, DateTime.UtcNow.AddYears(-2), DateTime.MinValue), out message));
            Assert.Equal(Messages.LicenseChecker_MaintenancePeriodExpired, message);
        }

        [Fact]
        public void WeldingPackagesAreKnownByTheirIds()
        {
            Assert.Equal(WeldingPackageIdentity.MsiWelding32, BundleHelper.GetWeldingPackageIdentity("WeldingProcess32"));
            Assert.Equal(WeldingPackageIdentity.MsiWelding64, BundleHelper.GetWeldingPackageIdentity("WeldingProcess64"));
            // Ids match only with exact case; a lower-case id is Unknown.
            Assert.Equal(WeldingPackageIdentity.Unknown, BundleHelper.GetWeldingPackageIdentity("weldingprocess64"));
        }

        [Fact]
        public void BundleDataGivesNameAndPackages()
        {
            XNamespace ns = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";
            var doc = new XDocument(new XElement(ns + "BootstrapperApplicationData",
                new XElement(ns + "WixBundleProperties", new XAttribute("DisplayName", "Welding")),
                new XElement(ns + "WixPackageProperties", new XAttribute("Package", "WeldingProcess64"), new XAttribute("DisplayName", "Welding 64"),
                    new XAttribute("PackageType", "msi"), new XAttribute("Vital", "yes"), new XAttribute("Permanent", "no")),
                new XElement(ns + "WixPackageProperties", new XAttribute("Package", "Other"), new XAttribute("DisplayName", "Other"),
                    new XAttribute("PackageType", "Unheard"), new XAttribute("Vital", "no"), new XAttribute("Permanent", "yes"))));
            // ParseFromXml is given the document directly, so null suffices for the constructor
            // here.
            var bundle = new Bundle(null);

            bundle.ParseFromXml(doc);

            Assert.Equal("Welding", bundle.Name);
            Assert.Equal(PackageType.Msi, bundle.Packages["WeldingProcess64"].PackageType);
            Assert.True(bundle.Packages["WeldingProcess64"].Vital);
            // Unknown PackageType text yields Unknown rather than an exception, and "yes"/"no"
            // become booleans.
            Assert.Equal(PackageType.Unknown, bundle.Packages["Other"].PackageType);
            Assert.True(bundle.Packages["Other"].Permanent);
        }
    }
}
