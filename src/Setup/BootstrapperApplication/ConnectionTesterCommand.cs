  using System;
  using System.Collections.Generic;
  using System.Data.Common;
  using System.Data.SqlClient;

  using draraLix.Welding.Setup.BootstrapperApplication.Resources;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// Tests a connection to a database on a server and checks
    /// that the user has the required permissions.
    /// </summary>
    internal class ConnectionTesterCommand
    {
      /// <summary>
      /// All connection settings live in this builder, and the public properties read and write it
      /// directly, so ToString() always reflects the current values.
      /// </summary>
      private SqlConnectionStringBuilder _connectionString;
      /// <summary>
      /// Case-insensitive, so "select" and "SELECT" count as one required permission.
      /// </summary>
      private ISet<string> _requiredPermissions;


      /// <summary>
      /// Gets the connection string builder.
      /// </summary>
      protected SqlConnectionStringBuilder ConnectionString
      {
        get { return _connectionString; }
      }


      /// <summary>
      /// Gets the set of permissions required on the database.
      /// </summary>
      protected ISet<string> RequiredPermissions
      {
        get { return _requiredPermissions; }
      }


      /// <summary>
      /// Gets or sets the server address.
      /// </summary>
      public string ServerAddress
      {
        get { return _connectionString.DataSource; }
        set { _connectionString.DataSource = value; }
      }


      /// <summary>
      /// Gets or sets the database name.
      /// </summary>
      public string DatabaseName
      {
        get { return _connectionString.InitialCatalog; }
        set { _connectionString.InitialCatalog = value; }
      }


      /// <summary>
      /// Gets or sets the user name.
      /// </summary>
      public string UserName
      {
        get { return _connectionString.UserID; }
        set { _connectionString.UserID = value; }
      }


      /// <summary>
      /// Gets or sets the password.
      /// </summary>
      public string Password
      {
        get { return _connectionString.Password; }
        set { _connectionString.Password = value; }
      }


      /// <summary>
      /// Creates a new connection tester command.
      /// </summary>
      public ConnectionTesterCommand()
      {
        _connectionString = new SqlConnectionStringBuilder();
        // SQL Server authentication is always used, never the Windows account, which is why
        // ValidateUserName insists on a user name.
        _connectionString.IntegratedSecurity = false;
        // Five seconds instead of the SqlClient default of 15, so an unreachable server fails the
        // test quickly.
        _connectionString.ConnectTimeout = 5;
        _requiredPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      }


      /// <summary>
      /// Validates the settings.
      /// </summary>
      public void Validate()
      {
        // Public entry point; subclasses change the rules by overriding ValidateCore rather than
        // this method.
        ValidateCore();
      }


      /// <summary>
      /// Validates the server address, the database name and the user name.
      /// </summary>
      protected virtual void ValidateCore()
      {
        if (string.IsNullOrWhiteSpace(ServerAddress))
        {
          throw new ArgumentException(Messages.ConnectionTester_BadServerAddress);
        }
        if (string.IsNullOrWhiteSpace(DatabaseName))
        {
          throw new ArgumentException(Messages.ConnectionTester_BadDatabaseName);
        }
        // A separate virtual method lets a subclass change only the user-name rule and keep the
        // server and database checks.
        ValidateUserName();
      }


      /// <summary>
      /// Validates the user name.
      /// </summary>
      protected virtual void ValidateUserName()
      {
        if (string.IsNullOrWhiteSpace(UserName))
        {
          throw new ArgumentException(Messages.ConnectionTester_BadUserName);
        }
      }


      /// <summary>
      /// Copies the connection settings from another command.
      /// </summary>
      /// <param name="sourceCommand"></param>
      public void CopySettingsFrom(ConnectionTesterCommand sourceCommand)
      {
        // Only these four values are copied. Timeout, authentication mode and RequiredPermissions
        // stay as this instance set them.
        ServerAddress = sourceCommand.ServerAddress;
        DatabaseName = sourceCommand.DatabaseName;
        UserName = sourceCommand.UserName;
        Password = sourceCommand.Password;
      }


      /// <summary>
      /// Opens a connection to the database.
      /// </summary>
      /// <returns></returns>
      protected SqlConnection OpenConnection()
      {
        SqlConnection connection = new SqlConnection(_connectionString.ToString());
        try
        {
          connection.Open();
          return connection;
        }
        catch
        {
          // A connection that fails to open is disposed here. On success the caller owns the
          // connection and must dispose it.
          connection.Dispose();
          throw;
        }
      }


      /// <summary>
      /// Loads the permissions the current user has on a securable.
      /// </summary>
      /// <param name="connection"></param>
      /// <param name="securable"></param>
      /// <param name="securableClass"></param>
      /// <returns></returns>
      protected ISet<string> LoadPermissions(DbConnection connection, string securable, string securableClass)
      {
        HashSet<string> permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (DbCommand command = connection.CreateCommand())
        {
          // With a NULL securable and class DATABASE, the function lists the caller's effective
          // permissions on the database named by InitialCatalog.
          command.CommandText = "SELECT permission_name FROM sys.fn_my_permissions(@p1, @p2)";

          DbParameter securableParameter = command.CreateParameter();
          securableParameter.ParameterName = "@p1";
          if (securable == null)
          {
            // A C# null must be passed as DBNull.Value, because a parameter whose Value is null is
            // not sent at all.
            securableParameter.Value = DBNull.Value;
          }
          else
          {
            securableParameter.Value = securable;
          }

          DbParameter securableClassParameter = command.CreateParameter();
          securableClassParameter.ParameterName = "@p2";
          securableClassParameter.Value = securableClass;

          command.Parameters.Add(securableParameter);
          command.Parameters.Add(securableClassParameter);

          using (DbDataReader reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              // The set uses case-insensitive matching, so names differing only in case collapse
              // into one entry.
              permissions.Add(reader[0].ToString());
            }
          }
        }
        return permissions;
      }


      /// <summary>
      /// Called when a required permission is missing.
      /// </summary>
      /// <param name="requiredPermission"></param>
      protected virtual void MissingPermission(string requiredPermission)
      {
        // Throws on the first missing permission, which stops the loop in ExecuteCore. An override
        // that returns normally lets every missing permission be reported.
        throw new ArgumentException(string.Format(Messages.ConnectionTester_InsufficientPermission, requiredPermission));
      }


      /// <summary>
      /// Opens the connection and checks the required permissions.
      /// </summary>
      protected virtual void ExecuteCore()
      {
        using (SqlConnection connection = OpenConnection())
        {
          // With no required permissions the query is skipped, and the test only proves that the
          // connection opens.
          if (_requiredPermissions.Count > 0)
          {
            ISet<string> permissions = LoadPermissions(connection, null, "DATABASE");
            foreach (string requiredPermission in _requiredPermissions)
            {
              if (!permissions.Contains(requiredPermission))
              {
                MissingPermission(requiredPermission);
              }
            }
          }
        }
      }


      /// <summary>
      /// Executes the connection test.
      /// </summary>
      public void Execute()
      {
        // The connection is opened and closed inside ExecuteCore. Nothing stays open after this
        // returns.
        ExecuteCore();
      }
    }
  }
