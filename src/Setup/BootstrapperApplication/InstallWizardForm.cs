/*
 * Main installer window that hosts one page at a time in a panel. The page is chosen either by the
 * user's Next and Previous clicks, which walk intro, license key, license summary, optional server
 * setup and ready, or by the bootstrapper's installation state, which selects the progress,
 * failure, completion, modify/repair, downgrade or intro page. Engine callbacks may come from
 * other threads, so state-driven page changes and errors are marshalled to the form's thread with
 * Invoke. The form also mirrors progress on the taskbar when available, asks before closing during
 * unfinished work, and returns the user's answer to error boxes to the engine.
 */
using System;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using draraLix.Welding.Setup.BootstrapperApplication.Resources;
using Microsoft.WindowsAPICodePack.Taskbar;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// The primary install wizard form.
    /// </summary>
    public class InstallWizardForm : Form, IInstallWizard
    {
        /// <summary>
        /// Value of the button bits in an error's UI hint that DisplayError maps to
        /// AbortRetryIgnore; higher values fall back to OK.
        /// </summary>
        private const int CancelTryContinueButtons = 6;

        private BasePage _currentPage;
        /// <summary>
        /// Installation state the shown page was last chosen for; compared with the live state so a
        /// notification without a real change does not reload the page.
        /// </summary>
        private InstallationState _cachedInstallationState;
        /// <summary>
        /// Null when the OS version is below 6.1 or creating the taskbar object failed; taskbar
        /// calls are then skipped, and their exceptions are swallowed.
        /// </summary>
        private ITaskbarList4 _taskbar;
        /// <summary>
        /// Set by CloseSuppressQuestions so FormClosing skips the confirmation prompt.
        /// </summary>
        private bool _suppressClosingQuestion;
        private WeldingBootstrapperApplication _application;
        private InitializationPage _initializationPage;
        private InstallIntroPage _installIntroPage;
        private LicenseKeyPage _licenseKeyPage;
        private LicenseSummaryPage _licenseSummaryPage;
        private ServerSetupPage _serverSetupPage;
        private InstallReadyPage _installReadyPage;
        private InstallProgressPage _installProgressPage;
        private InstallFailurePage _installFailurePage;
        private InstallCompletePage _installCompletePage;
        private ModifyRepairPage _modifyRepairPage;
        private DowngradePage _downgradePage;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.PictureBox bannerPicture;
        private System.Windows.Forms.Panel pageContainerPanel;
        private System.Windows.Forms.Label headerLabel;
        private System.Windows.Forms.Label versionLabel;

        /// <summary>
        /// Access to the underlying bootstrapper application.
        /// </summary>
        public WeldingBootstrapperApplication BootstrapperApplication { get { return _application; } }

        public IWin32Window MessageBoxOwner { get { return this; } }

        public string Caption { get { return this.Text; } }

        public InstallWizardForm(WeldingBootstrapperApplication application)
        {
            this.InitializeComponent();

            _application = application;

            // Create the pages for this wizard.
            _initializationPage = new InitializationPage();
            // Each page needs this back-reference before it is activated, because BasePage reaches
            // the bootstrapper application through Wizard.
            _initializationPage.Wizard = this;
            _installIntroPage = new InstallIntroPage();
            _installIntroPage.Wizard = this;
            _licenseKeyPage = new LicenseKeyPage();
            _licenseKeyPage.Wizard = this;
            _licenseSummaryPage = new LicenseSummaryPage();
            _licenseSummaryPage.Wizard = this;
            _serverSetupPage = new ServerSetupPage();
            _serverSetupPage.Wizard = this;
            _installReadyPage = new InstallReadyPage();
            _installReadyPage.Wizard = this;
            _installProgressPage = new InstallProgressPage();
            _installProgressPage.Wizard = this;
            _installFailurePage = new InstallFailurePage();
            _installFailurePage.Wizard = this;
            _installCompletePage = new InstallCompletePage();
            _installCompletePage.Wizard = this;
            _modifyRepairPage = new ModifyRepairPage();
            _modifyRepairPage.Wizard = this;
            _downgradePage = new DowngradePage();
            _downgradePage.Wizard = this;

            this.BootstrapperApplication.Engine.Log(LogLevel.Verbose, String.Format("Creating install wizard form for installation state {0}.", this.BootstrapperApplication.InstallationState));

            // On startup show appropriate page to the user.
            _cachedInstallationState = this.BootstrapperApplication.InstallationState;
            // The state cached here is checked again on Load, which covers a change made before
            // the state-changed event is subscribed there.
            switch (_cachedInstallationState)
            {
                case InstallationState.Initializing:
                    // Initializing has its own page; SetPageByInstallationState does not handle it
                    // and would show the failure page.
                    this.SetPage(_initializationPage);
                    break;

                default:
                    this.SetPageByInstallationState(this.BootstrapperApplication.InstallationState);
                    break;
            }

            // Use the Windows 7 taskbar if supported.
            if (Environment.OSVersion.Version.CompareTo(new Version(6, 1)) >= 0)
            {
                try
                {
                    // COM creation and HrInit can both throw; any failure leaves _taskbar null so
                    // the form runs without taskbar progress.
                    _taskbar = (ITaskbarList4)new CTaskbarList();
                    _taskbar.HrInit();
                }
                catch
                {
                    _taskbar = null;
                }
            }

            // Errors are handled for the form's whole lifetime, unlike taskbar progress, which is
            // subscribed only while the progress page is shown.
            this.BootstrapperApplication.Error += this.BootstrapperApplication_Error;
        }

        /// <summary>
        /// Forward order is intro, license key, license summary, then server setup unless the
        /// license is a local setup, then ready; Next on the ready page asks the engine to plan an
        /// install instead of switching pages, and Next on any other page does nothing.
        /// </summary>
        public void NextPage()
        {
            if (_currentPage == _installIntroPage)
            {
                this.SetPage(_licenseKeyPage);
            }
            else if (_currentPage == _licenseKeyPage)
            {
                this.SetPage(_licenseSummaryPage);
            }
            else if (_currentPage == _licenseSummaryPage)
            {
                if (BootstrapperApplication.License.LocalSetup)
                {
                    this.SetPage(_installReadyPage);
                }
                else
                {
                    this.SetPage(_serverSetupPage);
                }
            }
            else if (_currentPage == _serverSetupPage)
            {
                this.SetPage(_installReadyPage);
            }
            else if (_currentPage == _installReadyPage)
            {
                this.BootstrapperApplication.Plan(LaunchAction.Install);
            }
        }

        /// <summary>
        /// Reverse of NextPage: from ready it returns to license summary for a local setup and to
        /// server setup otherwise; other pages, including intro, have no previous page here.
        /// </summary>
        public void PreviousPage()
        {
            if (_currentPage == _licenseKeyPage)
            {
                this.SetPage(_installIntroPage);
            }
            else if (_currentPage == _licenseSummaryPage)
            {
                this.SetPage(_licenseKeyPage);
            }
            else if (_currentPage == _installReadyPage)
            {
                if (BootstrapperApplication.License.LocalSetup)
                {
                    this.SetPage(_licenseSummaryPage);
                }
                else
                {
                    this.SetPage(_serverSetupPage);
                }
            }
            else if (_currentPage == _serverSetupPage)
            {
                this.SetPage(_licenseSummaryPage);
            }
        }

        public void SetPage(BasePage page)
        {
            this.BootstrapperApplication.Engine.Log(LogLevel.Verbose, String.Format("Setting installation wizard page to {0}", page.GetType().Name));

            if (null != _currentPage)
            {
                // The old page is deactivated first, so the progress page's engine handlers and
                // taskbar tracking stop before another page starts.
                _currentPage.PageDeactivated();
                this.OnPageDeactivated(_currentPage);
            }

            // Only the new page stays in the panel; the old page object is kept in its field and
            // may be shown again later.
            this.pageContainerPanel.Controls.Clear();
            page.Parent = this.pageContainerPanel;
            // The page fills the panel inside its padding: a 500×300 client area with 10 pixels of
            // padding on every side places the page at (10,10) with size 480×280.
            System.Drawing.Size clientArea = this.pageContainerPanel.ClientSize;
            clientArea.Width -= this.pageContainerPanel.Padding.Horizontal;
            clientArea.Height -= this.pageContainerPanel.Padding.Vertical;
            page.Location = new System.Drawing.Point(this.pageContainerPanel.Padding.Left,
                                                     this.pageContainerPanel.Padding.Top);
            page.ClientSize = clientArea;
            this.headerLabel.Text = page.Text;

            // Set before PageActivated so navigation triggered during activation sees the new page
            // as current.
            _currentPage = page;
            page.PageActivated();
            this.OnPageActivated(page);
            page.Focus();
        }

        /// <summary>
        /// Sets the current page and also invokes the call to switch to the appropriate calling thread.
        /// </summary>
        /// <param name="page">The page to set.</param>
        private void InvokeSetPage(BasePage page)
        {
            // Invoke blocks until SetPage has run on the form's thread, so a caller on an engine
            // thread continues only after the page switch.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => this.SetPage(page)));
            }
            else
            {
                this.SetPage(page);
            }
        }

        /// <summary>
        /// Sets the page to the appropriate page based on installation state.
        /// </summary>
        /// <param name="state">The state to set the page by.</param>
        private void SetPageByInstallationState(InstallationState state)
        {
            // DetectedAbsent and DetectedOlder both start the install path at the intro page; any
            // state not listed, including Initializing, is logged as an error and shows the
            // failure page.
            switch (state)
            {
                case InstallationState.Applying:
                    this.InvokeSetPage(_installProgressPage);
                    break;

                case InstallationState.Failed:
                    this.InvokeSetPage(_installFailurePage);
                    break;

                case InstallationState.Applied:
                    this.InvokeSetPage(_installCompletePage);
                    break;

                case InstallationState.DetectedAbsent:
                case InstallationState.DetectedOlder:
                    this.InvokeSetPage(_installIntroPage);
                    break;

                case InstallationState.DetectedPresent:
                    this.InvokeSetPage(_modifyRepairPage);
                    break;

                case InstallationState.DetectedNewer:
                    this.InvokeSetPage(_downgradePage);
                    break;

                default:
                    this.BootstrapperApplication.Engine.Log(LogLevel.Error, "Unknown initial installation state.");
                    this.InvokeSetPage(_installFailurePage);
                    break;
            }
        }

        public void CloseSuppressQuestions()
        {
            // Only this method sets the flag and nothing resets it, so FormClosing returns at once
            // from then on.
            _suppressClosingQuestion = true;
            this.Close();
        }

        private void InstallWizardForm_Load(object sender, EventArgs e)
        {
            // Sizes the client area to exactly the banner image's width; the height is kept.
            System.Drawing.Size clientSize = this.ClientSize;
            clientSize.Width = this.bannerPicture.Width;
            this.ClientSize = clientSize;

            // Show the UI (which may not have been visible on startup if the splash screen was shown).
            this._application.Engine.CloseSplashScreen();

            // Register for event that identify a change in our state.
            this.BootstrapperApplication.InstallationStateChanged += this.BootstrapperApplication_InstallationStateChanged;

            // Check start state to see if our state has changed before the form loaded and switch to correct view.
            InstallationState newInstallationState = this.BootstrapperApplication.InstallationState;
            // The state may have moved on between the constructor and the subscription above
            // without raising an event here, so that change is applied now.
            if (newInstallationState != this._cachedInstallationState)
            {
                this.BootstrapperApplication.Engine.Log(LogLevel.Verbose, String.Format("Installation state changed to {0} during installation wizard form loading", newInstallationState));
                this._cachedInstallationState = newInstallationState;
                this.SetPageByInstallationState(newInstallationState);
            }

            this.versionLabel.Text = "v" + this.GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Callback to indicate the bootstrapper application state has changed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Additional event args.</param>
        private void BootstrapperApplication_InstallationStateChanged(object sender, EventArgs e)
        {
            InstallationState newInstallationState = this.BootstrapperApplication.InstallationState;
            // Ignores notifications whose state equals the one the current page was chosen for;
            // the page switch goes through InvokeSetPage because this may run on an engine thread.
            if (this._cachedInstallationState != newInstallationState)
            {
                this.BootstrapperApplication.Engine.Log(LogLevel.Verbose, String.Format("Installation state changed to {0}", newInstallationState));
                this.SetPageByInstallationState(this.BootstrapperApplication.InstallationState);
                this._cachedInstallationState = newInstallationState;
            }
        }

        private void InstallWizardForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_suppressClosingQuestion)
            {
                return;
            }

            // No prompt once the work has finished, failed or a newer version was detected; in
            // every other state the user decides.
            InstallationState state = this.BootstrapperApplication.InstallationState;
            if (InstallationState.Applied != state && InstallationState.Failed != state &&
                InstallationState.DetectedNewer != state)
            {
                // While applying with a cancel already requested, the close is refused without
                // asking again.
                if (InstallationState.Applying == this.BootstrapperApplication.InstallationState && this.BootstrapperApplication.IsCanceled)
                {
                    // If already canceling let them close us forcefully
                    e.Cancel = true;
                }
                else
                {
                    // No is the default button, so pressing Enter keeps the installer open.
                    if (DialogResult.Yes == MessageBox.Show(this, Messages.InstallWizardForm_QueryCancel, this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button2))
                    {
                        this.BootstrapperApplication.Cancel();

                        // If we are not running yet let the window close, otherwise the window will get 
                        // closed soon by the bootstrapper application as it quits.
                        if (InstallationState.Applying == this.BootstrapperApplication.InstallationState)
                        {
                            e.Cancel = true;
                        }
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// The low four bits of the UI hint choose the buttons and bits 8 and 9 choose the default
        /// button: 0x105 gives RetryCancel with the second button as default, 0x06 becomes
        /// AbortRetryIgnore and 0x07 becomes OK. While the box is open the taskbar shows the error
        /// state, then it returns to normal.
        /// </summary>
        private void DisplayError(ErrorEventArgs args)
        {
            // Override message box icon if a non zero uiHint is passed
            MessageBoxButtons msgButtons = (MessageBoxButtons)(args.UIHint & 0x0F);
            if (CancelTryContinueButtons == (int)msgButtons)
                msgButtons = MessageBoxButtons.AbortRetryIgnore; // replace with closest match
            else if (CancelTryContinueButtons < (int)msgButtons)
                msgButtons = MessageBoxButtons.OK; // unknown button; return default

            // Override default action
            MessageBoxDefaultButton defaultButton = (MessageBoxDefaultButton)(args.UIHint & 0x00000300);

            // Let's use the OS cue to alert the user to a failure
            if (_taskbar != null)
            {
                try
                {
                    _taskbar.SetProgressState(this.Handle, TaskbarProgressBarStatus.Error);
                }
                catch
                {
                }
            }

            DialogResult result = MessageBox.Show(this, args.ErrorMessage, Messages.Error,
                msgButtons, MessageBoxIcon.Error, defaultButton);
            // The dialog result is cast to the engine's Result by numeric value; when the answer
            // is OK the event's Result is left unchanged.
            if (DialogResult.OK != result)
            {
                args.Result = (Result)result;
            }

            if (_taskbar != null)
            {
                try
                {
                    _taskbar.SetProgressState(this.Handle, TaskbarProgressBarStatus.Normal);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lets only one engine thread at a time wait in Invoke for an error box, so errors from
        /// several threads are shown one after another.
        /// </summary>
        private object _locker = new object();

        /// <summary>
        /// Callback to indicate there was an error.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Additional event args.</param>
        private void BootstrapperApplication_Error(object sender, ErrorEventArgs e)
        {
            // ERROR_INSTALL_USEREXIT, the code for a user-cancelled install, gets no box; every
            // other error blocks the calling thread in Invoke until the box is closed, so e.Result
            // is filled before this handler returns.
            if (e.ErrorCode != Hresult.ERROR_INSTALL_USEREXIT)
            {
                lock (_locker)
                {
                    this.Invoke(new Action(() => this.DisplayError(e)));
                }
            }
        }

        private void BootstrapperApplication_CalculatedProgress(object sender, ProgressEventArgs e)
        {
            try
            {
                // Reports the percentage against a total of 100, e.g. 42 sets the taskbar to 42 of
                // 100; any taskbar failure is ignored.
                _taskbar.SetProgressValue(this.Handle, Convert.ToUInt64(e.OverallPercentage), 100);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Taskbar progress follows the progress page: activation resets the taskbar to the normal
        /// state and starts forwarding CalculatedProgress, and OnPageDeactivated clears it and
        /// stops forwarding. Both do nothing when no taskbar is available.
        /// </summary>
        private void OnPageActivated(BasePage page)
        {
            if (page == _installProgressPage)
            {
                if (null != _taskbar)
                {
                    // Initialize taskbar to 0 percent.
                    try
                    {
                        _taskbar.SetProgressState(this.Handle, TaskbarProgressBarStatus.Normal);
                    }
                    catch
                    {
                    }

                    this.BootstrapperApplication.CalculatedProgress += this.BootstrapperApplication_CalculatedProgress;
                }
            }
        }

        private void OnPageDeactivated(BasePage page)
        {
            if (page == _installProgressPage)
            {
                if (null != _taskbar)
                {
                    try
                    {
                        _taskbar.SetProgressState(this.Handle, TaskbarProgressBarStatus.NoProgress);
                    }
                    catch
                    {
                    }

                    this.BootstrapperApplication.CalculatedProgress -= this.BootstrapperApplication_CalculatedProgress;
                }
            }
        }

        /// <summary>
        /// Explicit interface implementation, so pages that call Wizard.Close get the normal Close,
        /// which runs the FormClosing prompt.
        /// </summary>
        void IInstallWizard.Close()
        {
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallWizardForm));
            this.bannerPicture = new System.Windows.Forms.PictureBox();
            this.headerLabel = new System.Windows.Forms.Label();
            this.pageContainerPanel = new System.Windows.Forms.Panel();
            this.versionLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.bannerPicture)).BeginInit();
            this.SuspendLayout();
            // 
            // bannerPicture
            // 
            resources.ApplyResources(this.bannerPicture, "bannerPicture");
            this.bannerPicture.Image = global::draraLix.Welding.Setup.BootstrapperApplication.Properties.Resources.Banner;
            this.bannerPicture.Name = "bannerPicture";
            this.bannerPicture.TabStop = false;
            // 
            // headerLabel
            // 
            resources.ApplyResources(this.headerLabel, "headerLabel");
            this.headerLabel.ForeColor = System.Drawing.Color.FromArgb(102, 102, 102);
            this.headerLabel.Name = "headerLabel";
            // 
            // pageContainerPanel
            // 
            resources.ApplyResources(this.pageContainerPanel, "pageContainerPanel");
            this.pageContainerPanel.Name = "pageContainerPanel";
            // 
            // versionLabel
            // 
            resources.ApplyResources(this.versionLabel, "versionLabel");
            this.versionLabel.BackColor = System.Drawing.Color.Transparent;
            this.versionLabel.Name = "versionLabel";
            // 
            // InstallWizardForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.versionLabel);
            this.Controls.Add(this.pageContainerPanel);
            this.Controls.Add(this.headerLabel);
            this.Controls.Add(this.bannerPicture);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "InstallWizardForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.InstallWizardForm_FormClosing);
            this.Load += new System.EventHandler(this.InstallWizardForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.bannerPicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
