/*
 * Runs ConnectionTester against a local TDS server whose logins come from logins.xml in the bundle
 * folder. It does this both directly and through the wizard's server setup page. Test builds a
 * ServerSetup, starts the tester and blocks on a ManualResetEventSlim until TestFinished fires, so
 * every check reads one finished result. Database-name validation is checked without any
 * connection. The page test follows the UI from typed values through the connection test to the
 * ready page.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using draraLix.Welding.Setup.BootstrapperApplication;
using draraLix.Welding.Setup.BootstrapperApplication.Resources;
using SqlServerStandIn;
using Xunit;

namespace draraLix.Welding.Setup.Tests
{
    public class ConnectionTestTests
    {
        /// <summary>
        /// Started once and shared by every test in the class; 0 is passed as the port, and the
        /// port actually used is read back through Server.Port.
        /// </summary>
        private static readonly TdsServer Server = TdsServer.Start(ServerSettings.Load(Path.Combine(SetupRun.BundleFolder, "logins.xml")), 0);

        /// <summary>
        /// SQL Server's "host,port" form, built from the port the server reported.
        /// </summary>
        private static string Address => "127.0.0.1," + Server.Port;

        /// <summary>
        /// With schemaLogin false the schema-install credentials stay null while InstallSchema
        /// stays true, so the tester has to cope without them.
        /// </summary>
        private static ConnectionTesterEventArgs Test(string user, string password, bool schemaLogin = true)
        {
            var setup = new ServerSetup
            {
                ServerAddress = Address, DatabaseName = "Welding", UserName = user, Password = password,
                InstallSchema = true, UserNameForSchemaInstall = schemaLogin ? user : null, PasswordForSchemaInstall = schemaLogin ? password : null,
            };
            var tester = new ConnectionTester(setup);
            ConnectionTesterEventArgs result = null;
            using (var finished = new ManualResetEventSlim())
            {
                // Subscribed before Start so a result raised at once is not lost; result is
                // written on the tester's thread and only read after Wait has returned.
                tester.TestFinished += (sender, e) => { result = e; finished.Set(); };
                tester.Start();
                // A 30 second bound turns a hanging test into a failure instead of a stuck run.
                Assert.True(finished.Wait(30000), "the test did not finish");
            }
            return result;
        }

        [Fact]
        public void LoginWithAllPermissionsPasses()
        {
            ConnectionTesterEventArgs result = Test("welding", "Welding-1");

            Assert.True(result.Success, result.ErrorMessage);
            // Same login again, this time without schema-install credentials, must still pass.
            result = Test("welding", "Welding-1", schemaLogin: false);
            Assert.True(result.Success, result.ErrorMessage);
        }

        [Fact]
        public void LoginWithoutDeleteLacksPermission()
        {
            // The reader login connects but lacks delete permission; the tester reports its own
            // resource message, not server text.
            Assert.Equal(Messages.ConnectionTester_InsufficientPermission, Test("reader", "Reader-1").ErrorMessage);
        }

        [Fact]
        public void WrongPasswordFailsTheLogin()
        {
            // The server's login failure text is passed through in ErrorMessage.
            Assert.Contains("Login failed for user 'welding'", Test("welding", "wrong").ErrorMessage);
        }

        [Fact]
        public void EmptyDatabaseNameIsRefused()
        {
            // A name of one space counts as empty; Validate throws before any connection is tried.
            var tester = new ConnectionTester(new ServerSetup { ServerAddress = Address, DatabaseName = " ", UserName = "welding", Password = string.Empty });

            Assert.Equal(Messages.ConnectionTester_BadDatabaseName, Assert.Throws<ArgumentException>(() => tester.Validate()).Message);
        }

        [Fact]
        public void ServerSetupPageTestsTheConnectionAndGoesOn()
        {
            using (var run = new SetupRun(SetupRun.NewStateFolder()))
            {
                run.GoPastLicense(localSetup: false);
                run.WaitForPage<ServerSetupPage>();
                run.OnUi(form =>
                {
                    run.Control(form, "serverTextBox").Text = Address;
                    run.Control(form, "dbNameTextBox").Text = "Welding";
                    run.Control(form, "userNameTextBox").Text = "welding";
                    run.Control(form, "passwordTextBox").Text = "Welding-1";
                });
                run.Click("connectTestButton");

                // The label only turns visible once the test has finished, so it is polled through
                // the UI thread.
                SetupRun.WaitFor(() => run.OnUi(form => run.Control(form, "testResultLabel").Visible), "the test's result");
                Assert.Equal(Messages.ServerSetupPage_ConnectionTestOk, run.OnUi(form => run.Control(form, "testResultLabel").Text));
                Assert.NotNull(run.OnUi(form => ((PictureBox)run.Control(form, "testResultPicture")).Image));
                run.Click("nextButton");
                run.WaitForPage<InstallReadyPage>();
                // Going on after a passed test copies the login into the schema-install user name.
                Assert.Equal("welding", run.Application.ServerSetup.UserNameForSchemaInstall);
            }
        }
    }
}
