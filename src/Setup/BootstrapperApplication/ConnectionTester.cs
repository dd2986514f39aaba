/*
 * Runs one or two database connection commands on a background thread and reports the result
 * through TestFinished. Slot 1 always holds the application command, which carries server,
 * database and credentials. Slot 0 is filled by Prepare only when InstallSchema is set: it copies
 * the application command's settings, then uses the schema-install credentials where they are
 * given. Start runs Prepare and Validate, then starts DoTest, which executes each non-null command
 * in slot order, so the install command runs first. TestFinished is raised on the worker thread,
 * so handlers that touch UI must marshal back themselves.
 */
using System;
using System.Threading;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
	/// <summary>
	/// Event arguments to send to the event handling routines when the database connection
	/// test is finished.
	/// </summary>
	/// <seealso cref="EventArgs"/>
	internal class ConnectionTesterEventArgs : EventArgs
	{
		/// <summary>
		/// Gets a value indicating whether the connection test was successfully completed .
		/// </summary>
		public bool Success => (this.ErrorMessage == null);

		/// <summary>
		/// Gets a message describing the test error.
		/// </summary>
		public string ErrorMessage
		{
			get;
			private set;
		}

		/// <summary>
		/// Initializes a new instance of the ConnectionTesterEventArgs class.
		/// </summary>
		public ConnectionTesterEventArgs()
		{
			// For successful test arguments
		}
		/// <summary>
		/// Initializes a new instance of the ConnectionTesterEventArgs class,
		/// using an error message to indicate the error.
		/// </summary>
		/// <param name="errorMessage">A message describing the test error.</param>
		public ConnectionTesterEventArgs(string errorMessage)
		{
			this.ErrorMessage = errorMessage;
		}
	}

	/// <summary>
	/// Performs a database connection test as a background operation.
	/// </summary>
	internal sealed class ConnectionTester
	{
		#region Fields

		private ConnectionTesterCommand[] _commands;

		/// <summary>
		/// Shared by all instances and used only to give each worker thread a distinct name.
		/// </summary>
		private static int _threadCounter;

		/// <summary>
		/// Set once Start has launched the thread, so a second Start on the same instance throws.
		/// </summary>
		private bool _started;

		#endregion

		#region Properties

		/// <summary>
		/// Indexers to more readibly access elements of _commands.
		/// </summary>
		private const int INSTALL_COMMAND_INDEX = 0;
		/// <summary>
		/// Slot 0 is the install command and slot 1 the application command; DoTest runs them in
		/// this order.
		/// </summary>
		private const int APP_COMMAND_INDEX = 1;

		/// <summary>
		/// Occurs when the database connection test is finished.
		/// </summary>
		public event EventHandler<ConnectionTesterEventArgs> TestFinished;

		private void OnTestFinished(ConnectionTesterEventArgs e)
		{
			// A local copy keeps the delegate from turning null if a handler unsubscribes between
			// the check and the call.
			EventHandler<ConnectionTesterEventArgs> handler = this.TestFinished;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Gets or sets the name of the database server to test.
		/// </summary>
		public string ServerAddress
		{
			// These connection properties go straight to the application command; the install
			// command gets them only when Prepare copies them.
			get { return _commands[APP_COMMAND_INDEX].ServerAddress; }
			set { _commands[APP_COMMAND_INDEX].ServerAddress = value; }
		}
		/// <summary>
		/// Gets or sets the database name to test.
		/// </summary>
		public string DatabaseName
		{
			get { return _commands[APP_COMMAND_INDEX].DatabaseName; }
			set { _commands[APP_COMMAND_INDEX].DatabaseName = value; }
		}
		/// <summary>
		/// Gets or sets the user name to use for testing the connection.
		/// </summary>
		public string UserName
		{
			get { return _commands[APP_COMMAND_INDEX].UserName; }
			set { _commands[APP_COMMAND_INDEX].UserName = value; }
		}
		/// <summary>
		/// Gets or sets the password for the login ID when testing the connection.
		/// </summary>
		public string Password
		{
			get { return _commands[APP_COMMAND_INDEX].Password; }
			set { _commands[APP_COMMAND_INDEX].Password = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the test is to be performed
		/// from insatallation service that also installs or updates database schema.
		/// </summary>
		public bool InstallSchema
		{
			get;
			set;
		}
		/// <summary>
		/// Gets or sets the user name to use for database schema installation or upgrade
		/// when testing the connection.
		/// </summary>
		public string UserNameForSchemaInstall
		{
			// Null means the install command falls back to the application user name;
			// PasswordForSchemaInstall falls back the same way, independently.
			get;
			set;
		}
		/// <summary>
		/// Gets or sets the password for the login ID to use for database schema installation or upgrade
		/// when testing the connection.
		/// </summary>
		public string PasswordForSchemaInstall
		{
			get;
			set;
		}
		#endregion

		#region Constructors

		public ConnectionTester()
		{
			// Slot 0 stays null until Prepare runs with InstallSchema set.
			_commands = new ConnectionTesterCommand[2];
			_commands[APP_COMMAND_INDEX] = new AppConnectionTesterCommand();
		}
		public ConnectionTester(ServerSetup setup) : this()
		{
			// Only copies values; no install command is created until Prepare runs.
			this.ServerAddress = setup.ServerAddress;
			this.DatabaseName = setup.DatabaseName;
			this.UserName = setup.UserName;
			this.Password = setup.Password;
			this.InstallSchema = setup.InstallSchema;
			this.UserNameForSchemaInstall = setup.UserNameForSchemaInstall;
			this.PasswordForSchemaInstall = setup.PasswordForSchemaInstall;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Starts the database connection test on a separate thread.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">
		/// Start has already been called, unless you called Cancel to cancel the previous test.
		/// -or-
		/// ServerAddress is not set.
		/// -or-
		/// DatabaseName is not set.
		/// </exception>
		public void Start()
		{
			// Checked before Prepare and Validate, so if validation throws, _started stays false
			// and Start can be called again.
			if (_started)
				throw new InvalidOperationException();

			this.Prepare();
			this.Validate();

			// Need to connect on a separate thread to avoid not responding UI
			new Thread(DoTest)
			{
				// The first tester started in the process gets the name "Connection Tester (0)".
				Name = String.Format("Connection Tester ({0})", _threadCounter++)
			}.Start();

			_started = true;
		}

		/// <summary>
		/// Validates the specified connection properties are correct.
		/// </summary>
		/// <exception cref="System.ArgumentException"><para>
		/// Value of property, specified in the argument exception is not valid.
		/// </para></exception>
		/// <exception cref="System.InvalidOperationException"><para>
		/// Property that is not an argument exception's parammeter,
		/// is not valid and connection test cannot be performed.
		/// </para></exception>
		public void Validate()
		{
			// Prepare runs first so that the install command exists and holds current settings
			// before it is validated.
			this.Prepare();
			for (int i = 0; i < _commands.Length; i++)
				if (_commands[i] != null)
					_commands[i].Validate();
		}

		private void Prepare()
		{
			if (this.InstallSchema)
			{
				// Created once and reused; later calls only refresh its settings.
				if (_commands[INSTALL_COMMAND_INDEX] == null)
					_commands[INSTALL_COMMAND_INDEX] = new InstallConnectionTesterCommand();

				// Copy command properties from the able that executed APP command
				_commands[INSTALL_COMMAND_INDEX].CopySettingsFrom(_commands[APP_COMMAND_INDEX]);
				// Make sure that we run under required user name - if any
				_commands[INSTALL_COMMAND_INDEX].UserName = this.UserNameForSchemaInstall ?? _commands[APP_COMMAND_INDEX].UserName;
				// Falls back independently of the user name: a schema user set with no schema
				// password is paired with the application password.
				_commands[INSTALL_COMMAND_INDEX].Password = this.PasswordForSchemaInstall ?? _commands[APP_COMMAND_INDEX].Password;
			}
		}

		/// <summary>
		/// Performs the database connection test.
		/// </summary>
		/// <exception cref="System.Exception">
		/// Error connecting to the server or opening the database.
		/// </exception>
		/// <remarks>
		/// This function is to be called on a separate thread so that it does not block
		/// the user interface thread.
		/// </remarks>
		private void DoTest()
		{
			int commandCount = 0;
			try
			{
				for (int i = 0; i < _commands.Length; i++)
				{
					if (_commands[i] != null)
					{
						commandCount++;
						// The first command that throws stops the loop; later commands do not run
						// and its message is reported.
						_commands[i].Execute();
					}
				}
				try
				{
					// Success is reported only after every command has returned without an
					// exception.
					OnTestFinished(new ConnectionTesterEventArgs());
				}
				catch
				{
					// Without this Catch block - TestFinished event handling errors will 
					// be reported as if connection could not be established.
					// We handle errors in the event handler.
				}
			}
			catch (Exception ex)
			{
				// An exception thrown by a handler here is not caught and leaves the worker
				// thread.
				OnTestFinished(new ConnectionTesterEventArgs(ex.Message));
			}
		}
		#endregion
	}
}
