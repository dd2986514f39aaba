/*
 * Tests the licensing types directly. LicenseRestrictions holds raw values and module bits,
 * LicenseInfo derives effective limits and dates from them and parses key text, and
 * CheckTrialPeriod applies expiry to trials. MakeLicense builds a license from an edition, a
 * creation date and ValidTo without any key, and other test classes reuse it. Key parsing is
 * tested from both ends: armor stripped down to the Base64 bytes, and encrypted blobs built here
 * that fail on length or hash.
 */
using System;
using System.Security.Cryptography;
using draraLix.Welding.Licensing;
using Xunit;

namespace draraLix.Welding.Setup.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Internal so SetupRulesTests and WizardPagesTests can build licenses the same way.
        /// </summary>
        internal static LicenseInfo MakeLicense(Edition edition, DateTime createDate, DateTime validTo, bool localSetup = true)
        {
            var restrictions = new LicenseRestrictions { Edition = edition, ValidTo = validTo, LocalSetup = localSetup };
            return new LicenseInfo("Owner", createDate, restrictions);
        }

        [Fact]
        public void ZeroLimitsMeanUnlimitedAndOthersStay()
        {
            // A limit of 0 reads back as int.MaxValue, and an unset ValidTo as DateTime.MaxValue.
            var restrictions = new LicenseRestrictions { MaxWelders = 0, MaxWpqrs = 7, MaxPatriotUsers = 0, MaxConnections = 3 };
            var license = new LicenseInfo("Owner", DateTime.UtcNow, restrictions);

            Assert.Equal(int.MaxValue, license.MaxWelders);
            Assert.Equal(7, license.MaxWpqrs);
            Assert.Equal(int.MaxValue, license.MaxPatriotUsers);
            Assert.Equal(3, license.MaxConnections);
            Assert.Equal(DateTime.MaxValue, license.ValidTo);
        }

        [Fact]
        public void MaintenanceDefaultsToOneYearAfterCreation()
        {
            var created = new DateTime(2020, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            // With DateTime.MinValue as ValidTo, maintenance runs 365 days from creation, not to
            // the same calendar day.
            var license = MakeLicense(Edition.Profi, created, DateTime.MinValue);

            Assert.Equal(created.AddDays(365), license.MaintenanceTo);
        }

        [Fact]
        public void ModuleBitsAreSetReadAndRangeChecked()
        {
            var restrictions = new LicenseRestrictions { CustomerId = 12 };
            restrictions.SetGlobalModuleLicense(1);
            restrictions.SetGlobalModuleLicense(32);
            restrictions.SetCustomerModuleLicense(3);
            var license = new LicenseInfo("Owner", DateTime.UtcNow, restrictions);

            // Module n is bit n−1: module 1 gives 0x1 and module 32 gives 0x80000000, together
            // 0x80000001, negative as an int, hence unchecked.
            Assert.Equal(unchecked((int)0x80000001), license.GlobalModuleLicenseMask);
            Assert.True(license.IsGlobalModuleLicensed(32));
            Assert.False(license.IsGlobalModuleLicensed(2));
            // Customer modules count only for the matching CustomerId, here 12.
            Assert.True(license.IsCustomerModuleLicensed(12, 3));
            Assert.False(license.IsCustomerModuleLicensed(13, 3));
            // Module numbers run from 1 to 32, and customer id 0 is refused as well.
            Assert.Throws<ArgumentOutOfRangeException>(() => license.IsGlobalModuleLicensed(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => license.IsGlobalModuleLicensed(33));
            Assert.Throws<ArgumentOutOfRangeException>(() => license.IsCustomerModuleLicensed(0, 3));

            // The second argument false clears the bit again.
            restrictions.SetGlobalModuleLicense(1, false);
            Assert.False(restrictions.IsGlobalModuleLicensed(1));
        }

        [Fact]
        public void ArmorIsStrippedBeforeBase64()
        {
            // The header and dashed lines are dropped, leaving "AQID", which is the Base64 of
            // bytes 1, 2, 3.
            byte[] data = LicenseInfo.LicenseDataFromString("License key\r\n----------\r\nAQID\r\n----------\r\n");

            Assert.Equal(new byte[] { 1, 2, 3 }, data);
        }

        [Fact]
        public void KeysThatFailBase64LengthOrHashAreInvalid()
        {
            // "!" and the space are not Base64 characters.
            Assert.Throws<LicenseKeyInvalidException>(() => LicenseInfo.FromString("not a key!"));
            // 100 bytes decrypt fine but have the wrong length.
            Assert.Throws<LicenseKeyInvalidException>(() => LicenseInfo.FromString(Convert.ToBase64String(Encrypt(new byte[100]))));
            // The right length, but the last 16 bytes are not the MD5 hash of the rest.
            Assert.Throws<LicenseKeyInvalidException>(() => LicenseInfo.FromString(Convert.ToBase64String(Encrypt(new byte[LicenseInfo.RawByteCount]))));
        }

        private static byte[] Encrypt(byte[] raw)
        {
            // The IV is the first 16 bytes of LicenseInfo.Key; RijndaelManaged otherwise keeps its
            // defaults of CBC and PKCS7 padding.
            byte[] iv = new byte[16];
            Array.Copy(LicenseInfo.Key, iv, iv.Length);
            using (var aes = new RijndaelManaged())
            {
                return aes.CreateEncryptor(LicenseInfo.Key, iv).TransformFinalBlock(raw, 0, raw.Length);
            }
        }

        [Fact]
        public void TrialPeriodIsCheckedForTrialsOnly()
        {
            // A trial still in its period passes, and an expired non-trial edition is not checked
            // at all.
            MakeLicense(Edition.Trial, DateTime.UtcNow, DateTime.UtcNow.AddDays(10)).CheckTrialPeriod();
            MakeLicense(Edition.Profi, DateTime.UtcNow, DateTime.UtcNow.AddDays(-1)).CheckTrialPeriod();

            Assert.Throws<LicensingException>(() => MakeLicense(Edition.Trial, DateTime.UtcNow, DateTime.UtcNow.AddDays(-1)).CheckTrialPeriod());
        }
    }
}
