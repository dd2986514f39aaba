  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// Provides methods to test the connection (database on server
    /// and authorization with a certain user name) and get required
    /// permissions for using the database.
    /// </summary>
    internal class InstallConnectionTesterCommand : ConnectionTesterCommand
    {
      /// <summary>
      /// Called before ExecuteCore. The method initializes and
      /// loads the required permissions for the database connection.
      /// </summary>
      public InstallConnectionTesterCommand()
      {
        // The user must hold every one of these on the target database. Any one missing fails the
        // test through MissingPermission.
        RequiredPermissions.Add("SELECT");
        RequiredPermissions.Add("INSERT");
        RequiredPermissions.Add("UPDATE");
        RequiredPermissions.Add("DELETE");

        RequiredPermissions.Add("ALTER");
        RequiredPermissions.Add("CREATE TABLE");
      }
    }
  }
