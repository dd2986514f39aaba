/*
 * Checks UAC queries and command-line splitting against the account and the Windows rules the
 * tests run under.
 */
using System;
using BurnStandIn;
using draraLix.Security.Uac;
using Xunit;

namespace draraLix.Welding.Setup.Tests
{
    public class WindowsApiTests
    {
        [Fact]
        public void UacHelperAnswersForTheUserTheTestsRunAs()
        {
            // Running as root is expected to count as elevated and as a member of the admin group.
            bool root = Environment.UserName == "root";

            Assert.True(UacHelper.IsPlatformSupported);
            Assert.Equal(root, UacHelper.IsProcessElevated);
            Assert.Equal(root, UacHelper.IsUserInAdminGroup);
            // 0x3000 and 0x2000 are the Windows high and medium mandatory integrity levels.
            Assert.Equal(root ? 0x3000 : 0x2000, UacHelper.GetProcessIntegrityLevel());
        }

        [Fact]
        public void CommandLineIsSplitByWindowsRules()
        {
            // Covers a space, embedded quotes and a trailing backslash, all of which must survive
            // quoting and splitting unchanged.
            var command = BundleCommandLine.Parse("/passive", "WpServerAddress=db host", "Quoted=\"a\\b\"", "Path=C:\\Dir\\").ToCommand();

            Assert.Equal(new[] { "/passive", "WpServerAddress=db host", "Quoted=\"a\\b\"", "Path=C:\\Dir\\" }, command.GetCommandLineArgs());
        }
    }
}
