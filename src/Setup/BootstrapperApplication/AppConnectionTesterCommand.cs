/*
 * Makes the application connection test require SELECT, INSERT, UPDATE and DELETE permissions;
 * ConnectionTester always puts this command in slot 1.
 */
namespace draraLix.Welding.Setup.BootstrapperApplication
{
	internal class AppConnectionTesterCommand : ConnectionTesterCommand
	{
		public AppConnectionTesterCommand()
		{
			RequiredPermissions.Add("SELECT");
			RequiredPermissions.Add("INSERT");
			RequiredPermissions.Add("UPDATE");
			RequiredPermissions.Add("DELETE");
		}
	}
}
