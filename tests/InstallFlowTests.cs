/*
 * Follows the wizard through whole runs. These cover the first page detection picks for no, an
 * older or a newer registered bundle, accepting the license, closing with a confirmation, a full
 * install with server settings, uninstalling an installed bundle, and a passive process run.
 * SetupRun.Register seeds a state folder before the run starts, and SetupRun.Registered reads back
 * what the engine left once it ends.
 */
using System;
using System.IO;
using draraLix.Welding.Licensing;
using draraLix.Welding.Setup.BootstrapperApplication;
using Xunit;

namespace draraLix.Welding.Setup.Tests
{
    public class InstallFlowTests
    {
        [Theory]
        [InlineData(null, typeof(InstallIntroPage))]
        [InlineData("0.9.0.0", typeof(InstallIntroPage))]
        [InlineData("2.0.0.0", typeof(DowngradePage))]
        public void DetectionChoosesTheFirstPage(string relatedVersion, Type firstPage)
        {
            string state = SetupRun.NewStateFolder();
            if (relatedVersion != null)
            {
                // Written before SetupRun starts, so detection finds this related bundle.
                SetupRun.Register(state, relatedVersion, false, "WeldingProcess64");
            }

            using (var run = new SetupRun(state))
            {
                // Detection ends asynchronously, so the current page is polled until it has the
                // expected type.
                SetupRun.WaitFor(() => firstPage.IsInstanceOfType(run.CurrentPage), firstPage.Name);
            }
        }

        [Fact]
        public void LicenseAgreementMustBeAcceptedToGoOn()
        {
            using (var run = new SetupRun(SetupRun.NewStateFolder()))
            {
                run.WaitForPage<InstallIntroPage>();
                // Install stays disabled until the agreement is accepted; GoToKeyPage goes on from
                // there to the key page.
                Assert.False(run.OnUi(form => run.Control(form, "installButton").Enabled));

                run.GoToKeyPage();
            }
        }

        [Fact]
        public void ClosingAsksAndYesEndsTheSetup()
        {
            using (var run = new SetupRun(SetupRun.NewStateFolder()))
            {
                InstallWizardForm form = run.Form;
                run.WaitForPage<InstallIntroPage>();
                // BeginInvoke only posts Close to the UI thread, so this thread stays free to
                // answer the confirmation Close raises.
                form.BeginInvoke(new Action(form.Close));

                Assert.Equal(BootstrapperApplication.Resources.Messages.InstallWizardForm_QueryCancel, run.Answer("Yes"));
                // Yes ends the engine with exit code 0 and marks the run as cancelled.
                Assert.Equal(0, run.Engine.WaitForQuit());
                Assert.True(run.Application.IsCanceled);
            }
        }

        [Fact]
        public void InstallHandsLicenseServerSettingsAndModulesToThePackages()
        {
            string state = SetupRun.NewStateFolder();
            SetupRun.Register(state, "0.9.0.0", false, "WeldingProcess64");
            // LocalSetup false sends the wizard to the server setup page after the license.
            var restrictions = new LicenseRestrictions { Edition = Edition.Construct, LocalSetup = false, CustomerId = 7, CustomerModules = 1 };
            // Module n is bit n−1, so module 3 sets bit 2, value 4, checked as
            // WpLicensedGlobalModules.
            restrictions.SetGlobalModuleLicense(3);

            // A variable given on the command line must reach the registration unchanged.
            using (var run = new SetupRun(state, "WpCustom=from the command line"))
            {
                run.GoPastLicense(new LicenseInfo("Owner", DateTime.UtcNow, restrictions));
                run.WaitForPage<ServerSetupPage>();
                run.OnUi(form =>
                {
                    run.Control(form, "serverTextBox").Text = "localhost,1433";
                    run.Control(form, "dbNameTextBox").Text = "Welding";
                    run.Control(form, "userNameTextBox").Text = "welder";
                    run.Control(form, "passwordTextBox").Text = "secret";
                });
                run.Click("nextButton");
                // Next without a connection test asks first; Yes goes on anyway.
                Assert.Equal(BootstrapperApplication.Resources.Messages.ServerSetupPage_TestNotRunContinuationWarning, run.Answer("Yes"));
                run.WaitForPage<InstallReadyPage>();
                run.Click("nextButton");

                run.WaitForPage<InstallCompletePage>();
                Assert.Equal(0, run.Quit());
            }

            var registered = SetupRun.Registered(state);
            // Both packages end up registered, though only the 64-bit one was registered before.
            Assert.Equal(new[] { "WeldingProcess32", "WeldingProcess64" }, registered.Packages);
            Assert.Equal(string.Empty, registered.Variables["WpLicenseKey"]);
            Assert.Equal("1", registered.Variables["WpServerSetup"]);
            Assert.Equal("localhost,1433", registered.Variables["WpServerAddress"]);
            Assert.Equal("Welding", registered.Variables["WpServerDatabaseName"]);
            // Even without a test run, the schema-install user name is taken from the user name
            // field.
            Assert.Equal("welder", registered.Variables["WpServerUserNameForSchemaInstall"]);
            Assert.Equal("4", registered.Variables["WpLicensedGlobalModules"]);
            Assert.Equal("7", registered.Variables["WpLicenseCustomerId"]);
            Assert.Equal("1", registered.Variables["WpLicensedCustomerModules"]);
            Assert.Equal("from the command line", registered.Variables["WpCustom"]);
            Assert.Single(Directory.GetFiles(state, "*.xml")); // the older bundle was replaced
        }

        [Fact]
        public void InstalledBundleOffersUninstall()
        {
            string state = SetupRun.NewStateFolder();
            SetupRun.Register(state, "1.0.0.0", true, "WeldingProcess64");

            using (var run = new SetupRun(state))
            {
                run.WaitForPage<ModifyRepairPage>();
                run.Click("uninstallButton");
                run.WaitForPage<InstallCompletePage>();
            }

            // Uninstall removes the registration.
            Assert.Null(SetupRun.Registered(state));
        }

        [Fact]
        public void PassiveRunInstallsWithoutQuestionsAndCloses()
        {
            string state = SetupRun.NewStateFolder();

            // /passive asks nothing and ends on its own with exit code 0.
            Assert.Equal(0, SetupRun.RunProcess(state, "/passive"));

            Assert.NotNull(SetupRun.Registered(state));
        }
    }
}
