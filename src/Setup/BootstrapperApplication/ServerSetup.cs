/*
 * Holds the database connection settings entered in the wizard. ServerSetupPage fills it, and
 * ConnectionTester reads it for validation and testing.
 */
namespace draraLix.Welding.Setup.BootstrapperApplication
{
    public class ServerSetup
    {
        public string ServerAddress { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public bool InstallSchema { get; set; }
        public string UserNameForSchemaInstall { get; set; }
        public string PasswordForSchemaInstall { get; set; }
    }
}
