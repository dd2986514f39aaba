/*
 * Wizard page that collects database server, database and login details and copies them into the
 * shared BootstrapperApplication.ServerSetup. A user can run a connection test in the background
 * through ConnectionTester, and clicking the test button again cancels it. Next runs a separate
 * blocking Validate, and if the last test did not pass, it asks the user to confirm before moving
 * on. _connectionTester is null except while a test runs, and _locker guards it against the
 * TestFinished callback, which hands its result to the UI thread with Invoke. Editing any field
 * clears the last test result.
 */
using System;
using System.Windows.Forms;
using draraLix.Welding.Setup.BootstrapperApplication.Resources;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
    public class ServerSetupPage : BasePage
    {
        #region Controls
        private System.Windows.Forms.Button nextButton;
        private System.Windows.Forms.Button prevButton;
        private System.Windows.Forms.TextBox serverTextBox;
        private System.Windows.Forms.TextBox userNameTextBox;
        private System.Windows.Forms.TextBox passwordTextBox;
        private System.Windows.Forms.Button connectTestButton;
        private System.Windows.Forms.TextBox dbNameTextBox;
        private System.Windows.Forms.CheckBox schemaInstallCheckBox;
        private System.Windows.Forms.ProgressBar connectTestBar;
        private System.Windows.Forms.Panel movingPanel;
        private System.Windows.Forms.Panel expanderPanel;
        private System.Windows.Forms.TextBox schemaPasswordTextBox;
        private System.Windows.Forms.TextBox schemaUserNameTextBox;
        private System.Windows.Forms.ImageList testResultImages;
        private System.Windows.Forms.PictureBox testResultPicture;
        private System.Windows.Forms.TextBox testResultLabel;
        #endregion
        private System.ComponentModel.IContainer components;

        #region State
        /// <summary>
        /// NotAvail means no test has finished since the last edit or page activation, and
        /// ValidateData picks its warning from this.
        /// </summary>
        private enum TestStatus
        {
            NotAvail,
            Passed,
            Failed
        }

        /// <summary>
        /// Guards _connectionTester between TestFinished and CancelConnectionTest.
        /// </summary>
        private object _locker = new object();
        private ConnectionTester _connectionTester;
        /// <summary>
        /// Caption restored when a test ends, since the button shows Cancel while a test runs.
        /// </summary>
        private string _connectionTestButtonOriginalText;
        private TestStatus _testStatus;
        #endregion

        #region Constructor
        public ServerSetupPage()
        {
            InitializeComponent();

            // Read after InitializeComponent has applied the resource text.
            _connectionTestButtonOriginalText = connectTestButton.Text;
            // schema install is temporarily disabled.
            schemaInstallCheckBox.CheckState = CheckState.Checked;
            // Because the box stays checked, TransferData always sets InstallSchema to true.
            schemaInstallCheckBox.Visible = false;
        }
        #endregion

        #region Control event handlers
        private void nextButton_Click(object sender, EventArgs e) {
            if (ValidateData()) {
                Wizard.NextPage();
            }
        }

        private void prevButton_Click(object sender, EventArgs e) {
            // Detaches the running test first so its late TestFinished is ignored.
            if (_connectionTester != null) {
                CancelConnectionTest();
            }
            Wizard.PreviousPage();
        }

        private void ServerSetupPage_Load(object sender, EventArgs e) {
            // Hides the schema credential panel, and the test area moves up into its place.
            ShowExpanderPanel(false);

            // init some default values for the server login page
            try {
                // init with \SQLSERVER on current machine
                serverTextBox.Text = Environment.MachineName + "\\SQLSERVER";
            }
            catch {
                ; // ignore any error
            }

        }

        private void schemaInstallCheckBox_CheckedChanged(object sender, EventArgs e) {
        }

        private void ShowExpanderPanel(bool show) {
            expanderPanel.Visible = show;
            // When shown, the test area starts below the expander; when hidden, it starts at the
            // expander's top.
            movingPanel.Top = show ? expanderPanel.Bottom : expanderPanel.Top;
            // Fills the space down to 3 pixels above Next, e.g. nextButton.Top 300 and Top 150
            // give Height 147.
            movingPanel.Height = nextButton.Top - 3 - movingPanel.Top;
        }

        #endregion

        #region Business logic
        /// <summary>
        /// Must run before any ConnectionTester is built, because the tester reads the shared
        /// ServerSetup.
        /// </summary>
        private void TransferData() {
            ServerSetup serverSetup = BootstrapperApplication.ServerSetup;

            serverSetup.ServerAddress = serverTextBox.Text;
            serverSetup.DatabaseName = dbNameTextBox.Text;
            serverSetup.UserName = userNameTextBox.Text;
            serverSetup.Password = passwordTextBox.Text;
            serverSetup.InstallSchema = schemaInstallCheckBox.Checked;
            serverSetup.UserNameForSchemaInstall = schemaUserNameTextBox.Text;
            serverSetup.PasswordForSchemaInstall = schemaPasswordTextBox.Text;
        }

        /// <summary>
        /// Returns true only if Validate succeeds and, when no test has passed, the user answers
        /// Yes.
        /// </summary>
        private bool ValidateData() {
            TransferData();
            bool success = false;
            try {
                // A separate tester used only for the blocking check; it leaves _connectionTester
                // alone.
                ConnectionTester connectionTester = new ConnectionTester(BootstrapperApplication.ServerSetup);
                connectionTester.Validate();
                success = true;
            }
            catch (Exception ex) {
                // On failure, success stays false, so no confirmation is shown.
                MessageBox.Show(Wizard.MessageBoxOwner, ex.Message, Messages.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            if (success) {
                if (_testStatus != TestStatus.Passed) {
                    //continue?
                    string message = (_testStatus == TestStatus.Failed) ?
                        Messages.ServerSetupPage_TestFailureContinuationWarning :
                        Messages.ServerSetupPage_TestNotRunContinuationWarning;
                    // The default button is No, so pressing Enter keeps the user on the page.
                    DialogResult result = MessageBox.Show(Wizard.MessageBoxOwner, message, Wizard.Caption, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button2);
                    if (result != DialogResult.Yes) {
                        success = false;
                    }
                }
            }
            return success;
        }

        private void ConnectionTester_TestFinished(object sender, ConnectionTesterEventArgs e) {
            bool relevant = false;
            lock (_locker) {
                // Ignores events from a tester that was cancelled or replaced. Detaching under the
                // lock keeps a cancel from racing with it.
                if (_connectionTester != null && sender == _connectionTester) { //removed for cancellation, or replaced by a newer test
                    _connectionTester.TestFinished -= ConnectionTester_TestFinished;
                    _connectionTester = null;
                    relevant = true;
                }
            }
            if (relevant) {
                // Called outside the lock; Invoke waits for the UI thread, which may itself be
                // waiting for _locker in CancelConnectionTest.
                this.Invoke(new Action(() => ConnectionTestFinished(e)));
            }
        }

        // start connectionTester
        private void StartConnectionTest() {
            TransferData();
            _connectionTester = new ConnectionTester(BootstrapperApplication.ServerSetup);
            // Subscribed before Start, so a fast finish is not missed.
            _connectionTester.TestFinished += ConnectionTester_TestFinished;
            connectTestButton.Text = Messages.Cancel;
            connectTestBar.Visible = true;
            ClearConnectionTestResults();
            // Disables the inputs and Next but not the test or Back buttons, so the user can still
            // cancel or leave.
            EnableControls(false);
            try {
                _connectionTester.Start();
            }
            catch (Exception ex) {
                // If Start throws, the failure is shown the same way as a failed test.
                _connectionTester.TestFinished -= ConnectionTester_TestFinished;
                _connectionTester = null;
                ConnectionTestFinished(new ConnectionTesterEventArgs(ex.Message));
            }
        }

        // cancel connectionTester
        private void CancelConnectionTest() {
            lock (_locker) {
                if (_connectionTester != null) {
                    _connectionTester.TestFinished -= ConnectionTester_TestFinished;
                    _connectionTester = null;
                }
            }
            // Restores the UI without showing a result; _testStatus stays NotAvail from
            // StartConnectionTest.
            ConnectionTestEnded();
        }

        /// <summary>
        /// Runs on the UI thread and records the outcome that ValidateData checks.
        /// </summary>
        private void ConnectionTestFinished(ConnectionTesterEventArgs args) {
            if (args.Success) {
                testResultLabel.Text = Messages.ServerSetupPage_ConnectionTestOk;
                // The keys OK and Error are set on the image list in InitializeComponent.
                testResultPicture.Image = testResultImages.Images["OK"];
                _testStatus = TestStatus.Passed;
            }
            else {
                testResultLabel.Text = args.ErrorMessage;
                testResultPicture.Image = testResultImages.Images["Error"];
                _testStatus = TestStatus.Failed;
            }
            testResultLabel.Visible = true;
            testResultPicture.Visible = true;
            ConnectionTestEnded();
        }

        /// <summary>
        /// Shared by a finished test and a cancelled one.
        /// </summary>
        private void ConnectionTestEnded() {
            connectTestBar.Visible = false;
            connectTestButton.Text = _connectionTestButtonOriginalText;
            EnableControls(true);
        }

        private void EnableControls(bool enable) {
            serverTextBox.Enabled = enable;
            dbNameTextBox.Enabled = enable;
            userNameTextBox.Enabled = enable;
            passwordTextBox.Enabled = enable;
            schemaInstallCheckBox.Enabled = enable;
            schemaUserNameTextBox.Enabled = enable;
            schemaPasswordTextBox.Enabled = enable;
            nextButton.Enabled = enable;
        }

        private void ClearConnectionTestResults() {
            testResultLabel.Visible = false;
            testResultLabel.Text = string.Empty;
            testResultPicture.Visible = false;
            // Resetting to NotAvail makes Next ask for confirmation again.
            _testStatus = TestStatus.NotAvail;
        }
        #endregion

        #region UI event handlers
        private void connectTestButton_Click(object sender, EventArgs e) {
            // A non-null tester means the button currently reads Cancel.
            if (_connectionTester == null) {
                StartConnectionTest();
            }
            else {
                CancelConnectionTest();
            }
        }

        private void userNameTextBox_TextChanged(object sender, EventArgs e) {
            ClearConnectionTestResults();
            // Copies the login into the schema box, whose own TextChanged clears the result again.
            schemaUserNameTextBox.Text = userNameTextBox.Text;
        }

        private void passwordTextBox_TextChanged(object sender, EventArgs e) {
            ClearConnectionTestResults();
            schemaPasswordTextBox.Text = passwordTextBox.Text;
        }


        /// <summary>
        /// Handles the server, database and both schema boxes.
        /// </summary>
        private void serverSetup_Changed(object sender, EventArgs e) {
            ClearConnectionTestResults();
        }
        #endregion

        #region BasePage overrides
        public override void PageActivated() {
            base.PageActivated();
            // Coming back to the page requires a new test.
            ClearConnectionTestResults();
        }
        #endregion

        #region Dispose
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                // components owns the image list.
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Designer generated code
        /// <summary>
        /// Text and layout come from the resources. The image list's two images get the keys Error
        /// and OK, and every input's TextChanged is wired to a handler that clears the test result.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.Label label2;
            System.Windows.Forms.Label label1;
            System.Windows.Forms.Label label3;
            System.Windows.Forms.Label label4;
            System.Windows.Forms.Label label5;
            System.Windows.Forms.Label label6;
            System.Windows.Forms.Label label7;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ServerSetupPage));
            this.nextButton = new System.Windows.Forms.Button();
            this.prevButton = new System.Windows.Forms.Button();
            this.serverTextBox = new System.Windows.Forms.TextBox();
            this.userNameTextBox = new System.Windows.Forms.TextBox();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.connectTestButton = new System.Windows.Forms.Button();
            this.dbNameTextBox = new System.Windows.Forms.TextBox();
            this.schemaInstallCheckBox = new System.Windows.Forms.CheckBox();
            this.connectTestBar = new System.Windows.Forms.ProgressBar();
            this.movingPanel = new System.Windows.Forms.Panel();
            this.testResultLabel = new System.Windows.Forms.TextBox();
            this.testResultPicture = new System.Windows.Forms.PictureBox();
            this.expanderPanel = new System.Windows.Forms.Panel();
            this.schemaPasswordTextBox = new System.Windows.Forms.TextBox();
            this.schemaUserNameTextBox = new System.Windows.Forms.TextBox();
            this.testResultImages = new System.Windows.Forms.ImageList(this.components);
            label2 = new System.Windows.Forms.Label();
            label1 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            label4 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            label6 = new System.Windows.Forms.Label();
            label7 = new System.Windows.Forms.Label();
            this.movingPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.testResultPicture)).BeginInit();
            this.expanderPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // label2
            //
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            //
            // label1
            //
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            //
            // label3
            //
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            //
            // label4
            //
            resources.ApplyResources(label4, "label4");
            label4.Name = "label4";
            //
            // label5
            //
            resources.ApplyResources(label5, "label5");
            label5.Name = "label5";
            //
            // label6
            //
            resources.ApplyResources(label6, "label6");
            label6.Name = "label6";
            //
            // label7
            //
            resources.ApplyResources(label7, "label7");
            label7.Name = "label7";
            //
            // nextButton
            //
            resources.ApplyResources(this.nextButton, "nextButton");
            this.nextButton.Name = "nextButton";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
            //
            // prevButton
            //
            resources.ApplyResources(this.prevButton, "prevButton");
            this.prevButton.Name = "prevButton";
            this.prevButton.UseVisualStyleBackColor = true;
            this.prevButton.Click += new System.EventHandler(this.prevButton_Click);
            //
            // serverTextBox
            //
            resources.ApplyResources(this.serverTextBox, "serverTextBox");
            this.serverTextBox.Name = "serverTextBox";
            this.serverTextBox.TextChanged += new System.EventHandler(this.serverSetup_Changed);
            //
            // userNameTextBox
            //
            resources.ApplyResources(this.userNameTextBox, "userNameTextBox");
            this.userNameTextBox.Name = "userNameTextBox";
            this.userNameTextBox.TextChanged += new System.EventHandler(this.userNameTextBox_TextChanged);
            //
            // passwordTextBox
            //
            resources.ApplyResources(this.passwordTextBox, "passwordTextBox");
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.passwordTextBox.TextChanged += new System.EventHandler(this.passwordTextBox_TextChanged);
            //
            // connectTestButton
            //
            resources.ApplyResources(this.connectTestButton, "connectTestButton");
            this.connectTestButton.Name = "connectTestButton";
            this.connectTestButton.UseVisualStyleBackColor = true;
            this.connectTestButton.Click += new System.EventHandler(this.connectTestButton_Click);
            //
            // dbNameTextBox
            //
            resources.ApplyResources(this.dbNameTextBox, "dbNameTextBox");
            this.dbNameTextBox.Name = "dbNameTextBox";
            this.dbNameTextBox.TextChanged += new System.EventHandler(this.serverSetup_Changed);
            //
            // schemaInstallCheckBox
            //
            resources.ApplyResources(this.schemaInstallCheckBox, "schemaInstallCheckBox");
            this.schemaInstallCheckBox.Name = "schemaInstallCheckBox";
            this.schemaInstallCheckBox.UseVisualStyleBackColor = true;
            this.schemaInstallCheckBox.CheckedChanged += new System.EventHandler(this.schemaInstallCheckBox_CheckedChanged);
            //
            // connectTestBar
            //
            resources.ApplyResources(this.connectTestBar, "connectTestBar");
            this.connectTestBar.Name = "connectTestBar";
            this.connectTestBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            //
            // movingPanel
            //
            resources.ApplyResources(this.movingPanel, "movingPanel");
            this.movingPanel.BackColor = System.Drawing.Color.Transparent;
            this.movingPanel.Controls.Add(this.testResultLabel);
            this.movingPanel.Controls.Add(this.testResultPicture);
            this.movingPanel.Controls.Add(this.connectTestBar);
            this.movingPanel.Controls.Add(this.connectTestButton);
            this.movingPanel.Name = "movingPanel";
            //
            // testResultLabel
            //
            resources.ApplyResources(this.testResultLabel, "testResultLabel");
            this.testResultLabel.BackColor = System.Drawing.SystemColors.Window;
            this.testResultLabel.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.testResultLabel.Name = "testResultLabel";
            this.testResultLabel.ReadOnly = true;
            //
            // testResultPicture
            //
            resources.ApplyResources(this.testResultPicture, "testResultPicture");
            this.testResultPicture.Name = "testResultPicture";
            this.testResultPicture.TabStop = false;
            //
            // expanderPanel
            //
            resources.ApplyResources(this.expanderPanel, "expanderPanel");
            this.expanderPanel.Controls.Add(this.schemaPasswordTextBox);
            this.expanderPanel.Controls.Add(label6);
            this.expanderPanel.Controls.Add(this.schemaUserNameTextBox);
            this.expanderPanel.Controls.Add(label7);
            this.expanderPanel.Name = "expanderPanel";
            //
            // schemaPasswordTextBox
            //
            resources.ApplyResources(this.schemaPasswordTextBox, "schemaPasswordTextBox");
            this.schemaPasswordTextBox.Name = "schemaPasswordTextBox";
            this.schemaPasswordTextBox.UseSystemPasswordChar = true;
            this.schemaPasswordTextBox.TextChanged += new System.EventHandler(this.serverSetup_Changed);
            //
            // schemaUserNameTextBox
            //
            resources.ApplyResources(this.schemaUserNameTextBox, "schemaUserNameTextBox");
            this.schemaUserNameTextBox.Name = "schemaUserNameTextBox";
            this.schemaUserNameTextBox.TextChanged += new System.EventHandler(this.serverSetup_Changed);
            //
            // testResultImages
            //
            this.testResultImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("testResultImages.ImageStream")));
            this.testResultImages.TransparentColor = System.Drawing.Color.Magenta;
            this.testResultImages.Images.SetKeyName(0, "Error");
            this.testResultImages.Images.SetKeyName(1, "OK");
            //
            // ServerSetupPage
            //
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.expanderPanel);
            this.Controls.Add(this.movingPanel);
            this.Controls.Add(this.schemaInstallCheckBox);
            this.Controls.Add(this.dbNameTextBox);
            this.Controls.Add(label5);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(label4);
            this.Controls.Add(this.userNameTextBox);
            this.Controls.Add(label3);
            this.Controls.Add(this.serverTextBox);
            this.Controls.Add(label1);
            this.Controls.Add(label2);
            this.Controls.Add(this.prevButton);
            this.Controls.Add(this.nextButton);
            this.Name = "ServerSetupPage";
            this.Load += new System.EventHandler(this.ServerSetupPage_Load);
            this.movingPanel.ResumeLayout(false);
            this.movingPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.testResultPicture)).EndInit();
            this.expanderPanel.ResumeLayout(false);
            this.expanderPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
