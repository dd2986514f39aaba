/*
 * Drives a WiX Burn installer from the managed side. Run sets the UI culture, loads the bundle
 * manifest and starts detection, then holds its thread in a WinForms message loop until the user
 * or an automatic close ends it, and finally hands InstallResult back to the engine. Engine
 * callbacks move through detect, plan and apply: OnDetectComplete turns what was found into an
 * InstallationState and, unless the full UI is shown, plans the command-line action;
 * OnPlanComplete applies the plan; OnApplyComplete records the result. Planning from callbacks is
 * sent through the synchronization context captured in Run, so that context must exist before any
 * callback uses it. The cancel flag, the rollback flag and the weighted 30/70 progress shares are
 * fields shared by the progress and apply callbacks, and a failed update check triggers at most
 * one redetect.
 */
namespace draraLix.Welding.Setup.BootstrapperApplication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using draraLix.Welding.Setup.BootstrapperApplication.Resources;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

    /// <summary>
    /// The WiX Bootstrapper application.
    /// </summary>
    public sealed class WeldingBootstrapperApplication : BootstrapperApplication
    {
        #region Private members

        /// <summary>
        /// Indicates the application's current installation state.
        /// </summary>
        private InstallationState _installationState;

        /// <summary>
        /// Holds the detected package.
        /// </summary>
        private WeldingPackageIdentity _detectedWeldingPackage;

        /// <summary>
        /// Holds the detected related bundle operation.
        /// </summary>
        private RelatedOperation _detectedRelatedBundleOperation;

        /// <summary>
        /// Holds the main user dialog.
        /// </summary>
        private InstallWizardForm _mainForm;

        /// <summary>
        /// Holds the bundle information.
        /// </summary>
        private Bundle _bundle;

        /// <summary>
        /// Holds the calculated progress percentages during cache phase.
        /// </summary>
        private int _calculatedCacheProgress;

        /// <summary>
        /// Holds the calculated progress percentages during execute phase.
        /// </summary>
        private int _calculatedExecuteProgress;

        /// <summary>
        /// Holds the weight of download progress (out of 100 percent).
        /// </summary>
        private const int ACQUIRE_PERCENTAGE = 30;

        /// <summary>
        /// Holds the synchronization context.
        /// </summary>
        private SynchronizationContext _syncContext;

        /// <summary>
        /// Holds a flag indicating that the user has requested cancellation.
        /// </summary>
        private bool _isCanceled;

        /// <summary>
        /// Holds a flag indicating that the bootstrapper is in the process of rolling back.
        /// </summary>
        private bool _isRollingBack;

        /// <summary>
        /// Holds the server setup structure.
        /// </summary>
        private ServerSetup _serverSetup;

        /// <summary>
        /// Holds the probed install directory.
        /// </summary>
        private string _probedInstallDir;

        /// <summary>
        /// Flag indicating that the probed install directory is for 64-bit apps.
        /// </summary>
        private bool _probedInstallDirIs64Bit;

        /// <summary>
        /// Keeps track of retries for a package or container download.
        /// </summary>
        private Dictionary<string, int> _downloadRetries = new Dictionary<string, int>();

        /// <summary>
        /// Burn variable with name of directory of files to layout.
        /// </summary>
        private const string BurnBundleLayoutDirectoryVariable = "WixBundleLayoutDirectory";

        /// <summary>
        /// Holds the update status of the application.
        /// </summary>
        private UpdateState _updateState;

        /// <summary>
        /// Holds the version of the bootstrapper.
        /// </summary>
        private Version _version;
        #endregion

        #region Public events

        /// <summary>
        /// Called when the installation state has changed.
        /// </summary>
        public event EventHandler InstallationStateChanged;

        /// <summary>
        /// Called when the total calculated progress has changed.
        /// </summary>
        public event EventHandler<ProgressEventArgs> CalculatedProgress;

        /// <summary>
        /// Called when the cancel change is changed.
        /// </summary>
        public event EventHandler CanceledChanged;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the installation state.
        /// </summary>
        public InstallationState InstallationState
        {
            get
            {
                return this._installationState;
            }

            set
            {
                // Only a real change is stored and announced, so setting the same state twice
                // raises InstallationStateChanged once. OnDetectBegin writes the field directly
                // and raises nothing.
                if (this._installationState != value)
                {
                    this._installationState = value;
                    this.OnInstallationStateChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets the result of the install.
        /// </summary>
        public int InstallResult
        {
            get;
            // Set only in OnApplyComplete from the apply status and passed to Engine.Quit at the
            // end of Run; it stays 0 when nothing was applied.
            private set;
        }

        /// <summary>
        /// Gets the bundle information.
        /// </summary>
        public Bundle Bundle
        {
            get
            {
                // Null until Run builds it after the form exists; OnDetectRelatedBundle adds
                // related bundles to its package list.
                return this._bundle;
            }
        }

        /// <summary>
        /// Gets the synchronization context.
        /// </summary>
        public SynchronizationContext SyncContext
        {
            get
            {
                // Captured in Run right after the form is constructed and null before that, so
                // callbacks that Send or Post through it rely on Run having got that far.
                return this._syncContext;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the operation was canceled by the user.
        /// </summary>
        public bool IsCanceled
        {
            get
            {
                // Set by Cancel and cleared by Plan and OnDetectBegin; CheckCanceled turns it into
                // Result.Cancel for engine callbacks.
                return this._isCanceled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the operation is rolling back from a failed operation.
        /// </summary>
        public bool IsRollingBack
        {
            get
            {
                // True while the engine reports a package it should not execute, as set in
                // OnExecutePackageBegin; while it is true, a user cancel is not passed on to the
                // engine.
                return this._isRollingBack;
            }
        }

        /// <summary>
        /// Gets or sets the licensing information.
        /// </summary>
        public Licensing.LicenseInfo License
        {
            // When set, DoApply copies the key, module masks, customer id and setup mode into
            // engine variables before applying; when null, no license variables are written.
            get;
            set;
        }

        /// <summary>
        /// Gets the server setup structure.
        /// </summary>
        public ServerSetup ServerSetup
        {
            get
            {
                // Created on first read so callers never get null; DoApply reads its values only
                // when the license is not a local setup.
                if (this._serverSetup == null)
                {
                    this._serverSetup = new ServerSetup();
                }

                return this._serverSetup;
            }
        }


        /// <summary>
        /// Gets or sets the directory being used for layout
        /// </summary>
        public string LayoutDirectory
        {
            get
            {
                // Returns null instead of reading an undefined variable; the setter defines it,
                // and PlanLayout always sets it before planning a layout.
                if (!this.Engine.StringVariables.Contains(BurnBundleLayoutDirectoryVariable))
                {
                    return null;
                }

                return this.Engine.StringVariables[BurnBundleLayoutDirectoryVariable];
            }

            set
            {
                this.Engine.StringVariables[BurnBundleLayoutDirectoryVariable] = value;
            }
        }

        /// <summary>
        /// Gets or sets the update state.
        /// </summary>
        public UpdateState UpdateState
        {
            get
            {
                // Moved by the update callbacks from None or Detecting to Available, Current or
                // Failed; once Failed, OnDetectUpdateBegin and OnDetectUpdateComplete leave it
                // there, which limits the redetect to one.
                return this._updateState;
            }

            set
            {
                this._updateState = value;
            }
        }

        /// <summary>
        /// Gets the version of the bootstrapper.
        /// </summary>
        public Version Version
        {
            get
            {
                if (this._version == null)
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    this._version = new Version(info.FileVersion);
                }

                return this._version;
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Called after <see cref="InstallationState"/> changed.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        private void OnInstallationStateChanged(EventArgs e)
        {
            // Copying the delegate to a local before the null test means a handler removed on
            // another thread between the test and the call cannot cause a call through null.
            EventHandler handler = this.InstallationStateChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Called after <see cref="CalculatedProgress"/> changed.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        private void OnCalculatedProgress(ProgressEventArgs e)
        {
            // Same local-copy pattern; handlers run synchronously on whichever thread delivered
            // the progress callback.
            EventHandler<ProgressEventArgs> handler = this.CalculatedProgress;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Called after <see cref="IsCanceled"/> has changed.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        private void OnCanceledChanged(EventArgs e)
        {
            EventHandler handler = this.CanceledChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Launches a URL given a hyperlink button's URI.
        /// </summary>
        /// <param name="uri">The URI of the link.</param>
        public static void LaunchUrl(string uri)
        {
            // The current wait-cursor setting is saved so the finally block can restore it even
            // when Start throws, for example when nothing is registered to open the URI.
            bool useWaitCursor = Application.UseWaitCursor;

            Application.UseWaitCursor = true;
            // DoEvents lets the wait cursor appear before the shell call, which can take a moment.
            Application.DoEvents();

            try
            {
                using (Process process = new Process())
                {
                    // With UseShellExecute the URI goes to the shell, which opens it with whatever
                    // is registered for its scheme; disposing the Process object afterwards only
                    // releases the handle and leaves the launched program running.
                    process.StartInfo.FileName = uri;
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.Verb = "open";
                    process.Start();
                }
            }
            finally
            {
                Application.UseWaitCursor = useWaitCursor;
            }
        }

        /// <summary>
        /// Cancel the operation.
        /// </summary>
        public void Cancel()
        {
            // Only the first request sets the flag and raises CanceledChanged; repeated calls do
            // nothing until Plan or OnDetectBegin clears it. The engine learns of the cancel at
            // its next callback that goes through CheckCanceled.
            if (!this._isCanceled)
            {
                this._isCanceled = true;
                this.OnCanceledChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Checks to see if the user has cancelled.
        /// </summary>
        /// <returns>True if canceled, false otherwise.</returns>
        private bool CheckCanceled()
        {
            // A cancel request is ignored while _isRollingBack is true, so callbacks during
            // rollback keep their own results.
            return !this.IsRollingBack && this._isCanceled;
        }

        /// <summary>
        /// Checks to see if the user has cancelled.
        /// </summary>
        /// <param name="result">The result to return if not canceled.</param>
        /// <returns>The canceled result if user has canceled and we are not already rolling back, the result otherwise.</returns>
        private Result CheckCanceled(Result result)
        {
            // Error and Abort are already failure outcomes and pass through unchanged; any other
            // result becomes Cancel when the user has canceled and no rollback is running.
            // Example: canceled, not rolling back, result Ok gives Cancel; the same state with
            // Error stays Error.
            if (Result.Error != result && Result.Abort != result)
            {
                if (this.CheckCanceled())
                {
                    result = Result.Cancel;
                }
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Applies the plan.
        /// </summary>
        private void DoApply()
        {
            // Runs from OnPlanComplete, and listeners see Applying before any variable is written
            // or the engine starts applying.
            this.InstallationState = InstallationState.Applying;

            if (this.License != null)
            {
                // License data is copied into Burn variables so it is available to the bundle
                // during apply; all of this must happen before Engine.Apply below.
                this.Engine.StringVariables["WpLicenseKey"] = this.License.ToString("nlb", null);

                // A local setup writes WpServerSetup as 0 and no server variables; otherwise
                // WpServerSetup is 1 and every ServerSetup value is copied, with InstallSchema
                // stored as 1 or 0.
                if (this.License.LocalSetup)
                {
                    this.Engine.NumericVariables["WpServerSetup"] = 0;
                }
                else
                {
                    this.Engine.NumericVariables["WpServerSetup"] = 1;
                    this.Engine.StringVariables["WpServerAddress"] = this.ServerSetup.ServerAddress;
                    this.Engine.StringVariables["WpServerDatabaseName"] = this.ServerSetup.DatabaseName;
                    this.Engine.StringVariables["WpServerUserName"] = this.ServerSetup.UserName;
                    this.Engine.StringVariables["WpServerPassword"] = this.ServerSetup.Password;
                    this.Engine.NumericVariables["WpServerInstallSchema"] = this.ServerSetup.InstallSchema ? 1 : 0;
                    this.Engine.StringVariables["WpServerUserNameForSchemaInstall"] = this.ServerSetup.UserNameForSchemaInstall;
                    this.Engine.StringVariables["WpServerPasswordForSchemaInstall"] = this.ServerSetup.PasswordForSchemaInstall;
                }

                // The module masks and customer id are written whatever the setup mode.
                this.Engine.NumericVariables["WpLicensedGlobalModules"] = this.License.GlobalModuleLicenseMask;
                this.Engine.NumericVariables["WpLicenseCustomerId"] = this.License.CustomerId;
                this.Engine.NumericVariables["WpLicensedCustomerModules"] = this.License.CustomerModuleLicenseMask;
            }

            // The form's window handle is given to the engine as the parent window for the apply.
            this.Engine.Apply(this._mainForm.Handle);
        }

        /// <summary>
        /// Probes the install directory used by a Burn variable.
        /// </summary>
        private string ProbeInstallDirFromBurnVariable(string variableName)
        {
            // Returns the directory named by the variable only when it exists on disk; null covers
            // a missing variable, a directory that does not exist, or any failure while checking.
            string installDir = null;

            try
            {
                // Any exception from reading the variable is swallowed and treated as no value.
                installDir = this.Engine.StringVariables[variableName];
            }
            catch
            {
                // Maybe it's not there...
            }

            if (installDir != null)
            {
                try
                {
                    // The result of the check is logged either way, so the probe can be followed
                    // in the Burn log.
                    bool directoryExists = System.IO.Directory.Exists(installDir);

                    this.Engine.Log(LogLevel.Verbose, string.Format("Probing directory {0}, exists: {1}", installDir, directoryExists ? "Yes" : "No"));

                    if (!directoryExists)
                    {
                        installDir = null;
                    }
                }
                catch (Exception ex)
                {
                    // A failed check is logged as an error and treated like a missing directory
                    // instead of stopping setup.
                    this.Engine.Log(LogLevel.Error, string.Format("Failed to probe directory {0}. {1}", installDir, ex.Message));
                    installDir = null;
                }
            }

            return installDir;
        }

        /// <summary>
        /// Plans the action to perform.
        /// </summary>
        /// <param name="action">The action to perform.</param>
        public void Plan(LaunchAction action)
        {
            // Clearing the flag lets a new plan proceed after an earlier cancel, though no
            // CanceledChanged is raised here. The engine reports the outcome in OnPlanComplete,
            // which applies the plan on success.
            this._isCanceled = false;
            this.Engine.Plan(action);
        }

        /// <summary>
        /// Plans the layout.
        /// </summary>
        private void PlanLayout()
        {
            // A layout directory from the command line is used as given; without one the current
            // directory is the default, and only the full UI asks the user to pick another.
            if (String.IsNullOrEmpty(this.Command.LayoutDirectory))
            {
                this.LayoutDirectory = System.IO.Directory.GetCurrentDirectory();

                if (Display.Full == this.Command.Display)
                {
                    // Send blocks this engine callback until the dialog on the form's thread is
                    // closed and Plan has been called, so planning is under way before
                    // OnDetectComplete returns.
                    this._syncContext.Send(delegate(object state)
                    {
                        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                        folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                        // The browser opens on the default already stored in LayoutDirectory.
                        folderBrowserDialog.SelectedPath = this.LayoutDirectory;
                        if (DialogResult.OK == folderBrowserDialog.ShowDialog())
                        {
                            // The chosen path replaces the default before planning, so the plan
                            // uses it.
                            this.LayoutDirectory = folderBrowserDialog.SelectedPath;
                            this.Plan(this.Command.Action);
                        }
                        else // user cancelled out of folder browser, cancel setup.
                        {
                            this._mainForm.CloseSuppressQuestions();
                        }
                    }, null);
                }
                else // no one to ask: lay out into the current directory.
                {
                    this._syncContext.Send(delegate(object state)
                    {
                        this.Plan(this.Command.Action);
                    }, null);
                }
            }
            else
            {
                // Planning still goes through the form's thread, the same as in the other
                // branches.
                this.LayoutDirectory = this.Command.LayoutDirectory;

                this._syncContext.Send(delegate(object state)
                {
                    this.Plan(this.Command.Action);
                }, null);
            }
        }

        /// <summary>
        /// Probes the install directory.
        /// </summary>
        private void ProbeInstallDir()
        {
            // The 64-bit directory is tried first; the other variable is read only when that probe
            // returns null, and _probedInstallDirIs64Bit is set only on the 64-bit path.
            this._probedInstallDir = this.ProbeInstallDirFromBurnVariable("Wp64InstallDir");

            if (null != this._probedInstallDir)
            {
                this._probedInstallDirIs64Bit = true;
            }
            else
            {
                this._probedInstallDir = this.ProbeInstallDirFromBurnVariable("WpInstallDir");
            }
        }

        /// <summary>
        /// Sets an engine string variable for each Name=Value argument; the engine's own switches
        /// (starting with / or -) are left alone.
        /// </summary>
        private void ParseCommandLine()
        {
            // Example: INSTALLDIR=C:\Tools sets INSTALLDIR to C:\Tools, A=b=c sets A to b=c
            // because the split is at the first equals sign, /quiet is skipped as a switch, and =x
            // is skipped because the name must have at least one character.
            foreach (string argument in this.Command.GetCommandLineArgs())
            {
                int index = argument.IndexOf('=');
                if (index > 0 && argument[0] != '/' && argument[0] != '-')
                {
                    this.Engine.StringVariables[argument.Substring(0, index)] = argument.Substring(index + 1);
                }
            }
        }


        /// <summary>
        /// Does all the work for the burn thread.
        /// The BA should not return from this method until the engine has quit.
        /// The engine guarantees this method will be called on an MTA thread.
        /// </summary>
        protected override void Run()
        {
            // Runs on the engine's thread, and this same thread owns the form and its message loop
            // until Engine.Quit is called at the end.
            this.Engine.Log(LogLevel.Verbose, "Starting bootstrapper application.");

            // Starts empty so the error log below has a value to print even when reading BACulture
            // fails.
            string currentCulture = String.Empty;
            try
            {
                // Set the culture to the Bundle's winning language. This allows
                // the bootstrapper application to offer localized UI for the current user.
                currentCulture = this.Engine.StringVariables["BACulture"];
                // new CultureInfo throws for a name it does not recognise; the catch logs it, and
                // the UI keeps the thread's default culture.
                CultureInfo currentCultureInfo = new CultureInfo(currentCulture);
                Thread.CurrentThread.CurrentCulture = currentCultureInfo;
                Thread.CurrentThread.CurrentUICulture = currentCultureInfo;
            }
            catch (Exception ex)
            {
                this.Engine.Log(LogLevel.Error, String.Format("Failed to set culture to '{0}'. {1}", currentCulture, ex));
            }

            // Help needs no detection: the splash screen is closed first, then the message box is
            // shown, then the engine is told to quit with 0.
            if (this.Command.Action == LaunchAction.Help)
            {
                this.Engine.CloseSplashScreen();
                MessageBox.Show(Messages.CommandLineHelp, Messages.Caption);
                this.Engine.Quit(0); // return back to the engine.
            }
            else
            {
                // The form is created before the synchronization context is read because
                // constructing a WinForms control installs a WindowsFormsSynchronizationContext on
                // this thread; read earlier, Current could still be null.
                using (var form = new InstallWizardForm(this))
                {
                    this._mainForm = form;
                    this._syncContext = SynchronizationContext.Current;

                    this._bundle = new Bundle(this);

                    // Parse the BA manifest (xml)
                    try
                    {
                        // A missing or malformed manifest is logged and setup carries on with the
                        // bundle as constructed.
                        var doc = XDocument.Load(BundleHelper.GetFullPathRelativeToBundle("BootstrapperApplicationData.xml"));
                        _bundle.ParseFromXml(doc);
                    }
                    catch (Exception ex)
                    {
                        this.Engine.Log(LogLevel.Error, String.Format("Failed to parse bootstrapper application manifest. {0}", ex));
                    }

                    // The detection callbacks that follow may Send through _syncContext, which is
                    // why it was captured above.
                    this.Engine.Detect(); // starts the ball rolling...

                    // Probe the directories already installed
                    this.ProbeInstallDir();

                    // Full and Passive show the form; other display modes run a bare message loop
                    // so calls marshaled to this thread still execute, and OnApplyComplete posts
                    // Application.ExitThread to end the loop.
                    if (Display.Full == this.Command.Display || Display.Passive == this.Command.Display)
                    {
                        form.ShowDialog(); // blocks until they close the window.
                    }
                    else
                    {
                        Application.Run();
                    }
                }

                // Reached once the loop ends; InstallResult is 0 unless OnApplyComplete set it.
                this.Engine.Quit(this.InstallResult); // return back to the engine.
            }
        }

        /// <summary>
        /// Detect changes engine.
        /// </summary>
        protected override void OnDetectBegin(DetectBeginEventArgs args)
        {
            // A new detect starts without a cancel left over from an earlier pass; the event is
            // raised only when the flag was actually set.
            if (this._isCanceled)
            {
                this._isCanceled = false;
                this.OnCanceledChanged(EventArgs.Empty);
            }

            // Written to the field, not the property, so no InstallationStateChanged event fires
            // for Initializing.
            this._installationState = InstallationState.Initializing;

            base.OnDetectBegin(args);
        }

        /// <summary>
        /// Detect changes.
        /// </summary>
        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            // Only remember downgrades and upgrades.
            if (operationNeedsSaving(args.Operation))
            {
                // When several related bundles report qualifying operations, the last one wins;
                // other operations leave the earlier value untouched. OnDetectComplete checks
                // Downgrade before the upgrade cases.
                this._detectedRelatedBundleOperation = args.Operation;
            }

            // Addon, Patch and Upgrade relations are recorded as packages of the matching type;
            // any other relation stays Unknown and adds nothing.
            var type = PackageType.Unknown;

            switch (args.RelationType)
            {
                case RelationType.Addon: type = PackageType.BundleAddon; break;
                case RelationType.Patch: type = PackageType.BundlePatch; break;
                case RelationType.Upgrade: type = PackageType.BundleUpgrade; break;
            }

            // The Contains check keeps a related bundle that is reported again, as on a redetect,
            // from being added twice.
            if (type != PackageType.Unknown && !this._bundle.Packages.Contains(args.ProductCode))
            {
                this._bundle.Packages.Add(new Package()
                {
                    PackageType = type,
                    Id = args.ProductCode
                });
            }

            base.OnDetectRelatedBundle(args);
        }

        /// <summary>
        /// Downgrade, MajorUpgrade and MinorUpdate are the operations OnDetectComplete acts on;
        /// anything else returns false and leaves the saved operation as it was.
        /// </summary>
        private bool operationNeedsSaving(RelatedOperation operation)
        {
            switch (operation)
            {
                case RelatedOperation.Downgrade:
                case RelatedOperation.MajorUpgrade:
                case RelatedOperation.MinorUpdate:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Detect package event.
        /// </summary>
        protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
        {
            // Only care about Welding packages.
            if (this._detectedWeldingPackage == WeldingPackageIdentity.Unknown && PackageState.Present == args.State)
            {
                // Only the first present package that BundleHelper recognises is kept: once the
                // identity is no longer Unknown, later packages are not looked at, and absent
                // packages never count.
                this._detectedWeldingPackage = BundleHelper.GetWeldingPackageIdentity(args.PackageId);
            }

            base.OnDetectPackageComplete(args);
        }

        /// <summary>
        /// Detect engine is done.
        /// </summary>
        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            // Command-line Name=Value arguments become engine variables here, after detection and
            // before any plan is made.
            this.ParseCommandLine();

            this.Engine.Log(LogLevel.Verbose, String.Format("OnDetectComplete: Status={0}", args.Status));
            // Uninstall is planned at once, without checking the detect status and without going
            // through the synchronization context; every other action depends on detection having
            // succeeded.
            if (this.Command.Action == LaunchAction.Uninstall) // then automatically plan and apply the change
            {
                this.Engine.Log(LogLevel.Verbose, "Invoking automatic plan for uninstall");
                this.Plan(LaunchAction.Uninstall); // move to the next step since no upfront install condition was detected.
            }
            else if (Hresult.Succeeded(args.Status))
            {
                // newer version detected (downgrade)
                if (this._detectedRelatedBundleOperation == RelatedOperation.Downgrade)
                {
                    // A newer installed bundle stops here: the state becomes DetectedNewer and
                    // nothing is planned, even without the full UI.
                    this.InstallationState = InstallationState.DetectedNewer;
                }
                else
                {
                    if (this.Command.Action == LaunchAction.Layout)
                    {
                        // Layout plans itself inside PlanLayout and leaves InstallationState
                        // unchanged, which is why the automatic planning below skips it.
                        this.PlanLayout();
                    }
                    else if (this._detectedRelatedBundleOperation == RelatedOperation.MajorUpgrade || this._detectedRelatedBundleOperation == RelatedOperation.MinorUpdate)
                    {
                        // Precedence when several apply: a related upgrade or update wins over a
                        // detected Welding package, which wins over absent. For example, an older
                        // related bundle plus a present package gives DetectedOlder.
                        this.InstallationState = InstallationState.DetectedOlder;
                    }
                    else if (this._detectedWeldingPackage != WeldingPackageIdentity.Unknown)
                    {
                        this.InstallationState = InstallationState.DetectedPresent;
                    }
                    else
                    {
                        this.InstallationState = InstallationState.DetectedAbsent;
                    }

                    // Unless the full UI is shown, automatically plan the requested action (layout is planned above).
                    if (this.Command.Display != Display.Full)
                    {
                        // Send waits until Plan has been called on the form's thread, so
                        // OnDetectComplete does not return before planning starts.
                        if (this.Command.Action != LaunchAction.Layout)
                        {
                            this.SyncContext.Send(
                                delegate(object state)
                                {
                                    this.Plan(this.Command.Action);
                                },
                                null
                            );
                        }
                    }
                }
            }
            else // detection failed.
            {
                // A failed detect only reports Failed; nothing is planned.
                this.InstallationState = InstallationState.Failed;
            }

            base.OnDetectComplete(args);
        }

        /// <summary>
        /// Plan engine is done.
        /// </summary>
        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            // Both progress shares restart at 0 for each plan, so a second apply does not start
            // from the previous run's figures.
            this._calculatedCacheProgress = 0;
            this._calculatedExecuteProgress = 0;

            if (Hresult.Succeeded(args.Status))
            {
                // A successful plan is applied straight away; there is no separate confirmation
                // step between plan and apply here.
                this.DoApply();
            }
            else
            {
                this.InstallationState = InstallationState.Failed;
            }

            base.OnPlanComplete(args);
        }

        /// <summary>
        /// Apply engine execute begin.
        /// </summary>
        protected override void OnApplyBegin(ApplyBeginEventArgs args)
        {
            // The base handlers run first, so a pending user cancel still overrides whatever they
            // set unless they returned Error or Abort.
            base.OnApplyBegin(args);
            args.Result = this.CheckCanceled(args.Result);
        }

        /// <summary>
        /// Apply engine complete.
        /// Called once at the very end for the whole thing.
        /// </summary>
        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            base.OnApplyComplete(args);
            // The raw status is kept as the process result handed to Engine.Quit in Run.
            this.InstallResult = args.Status;

            if (Hresult.Succeeded(args.Status))
            {
                this.InstallationState = InstallationState.Applied;
            }
            else
            {
                this.InstallationState = InstallationState.Failed;
            }

            // Without the full UI nobody closes the window, so ExitThread is posted to the form's
            // thread to end the message loop Run is waiting in; Post does not wait, so this
            // callback returns to the engine first.
            if (Display.Full != this.Command.Display)
            {
                this.Engine.Log(LogLevel.Verbose, "Automatically closing the window for non-interactive install");
                this.SyncContext.Post(delegate(object state)
                {
                    Application.ExitThread();
                }, null);
            }
        }

        /// <summary>
        /// Cache acquire progress.
        /// Overall weight is as follows:
        ///     Downloading
        ///     Install (from cache)
        /// </summary>
        protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
        {
            // Acquisition is worth 30 of 100 points: OverallPercentage 50 gives 50 * 30 / 100 =
            // 15, and integer division drops fractions, so 33 gives 9.
            this._calculatedCacheProgress = (args.OverallPercentage * ACQUIRE_PERCENTAGE) / 100;
            // The total adds the execute share, which stays 0 until execution reports; the first
            // argument is 0 here, while the execute callback passes the package percentage.
            this.OnCalculatedProgress(new ProgressEventArgs(0, (this._calculatedCacheProgress + this._calculatedExecuteProgress)));
            base.OnCacheAcquireProgress(args);
            // Same order as OnApplyBegin: base handlers first, then the cancel check.
            args.Result = this.CheckCanceled(args.Result);
        }

        /// <summary>
        /// Execute package progress.
        /// </summary>
        protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
        {
            // Execution is worth the other 70 points: 50 gives 35, so with acquisition complete at
            // 30 the reported total is 65, and the two shares together top out at 100.
            this._calculatedExecuteProgress = (args.OverallPercentage * 70) / 100;
            this.OnCalculatedProgress(new ProgressEventArgs(args.ProgressPercentage, (this._calculatedCacheProgress + this._calculatedExecuteProgress)));
            base.OnExecuteProgress(args);
            args.Result = this.CheckCanceled(args.Result);
        }

        /// <summary>
        /// Execute package begin.
        /// </summary>
        protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
        {
            // A package that should not execute is treated as rollback, and the flag is set again
            // for every package, so cancel checks resume once execution goes forward again.
            this._isRollingBack = !args.ShouldExecute;

            base.OnExecutePackageBegin(args);
            // The flag is updated before CheckCanceled, so this same package's result already
            // reflects it.
            args.Result = this.CheckCanceled(args.Result);
        }

        /// <summary>
        /// Resolve source for a package or container.
        /// </summary>
        protected override void OnResolveSource(ResolveSourceEventArgs args)
        {
            // Whatever the base handlers set is overwritten below.
            base.OnResolveSource(args);

            // Each call counts one attempt for that package or container id, and the counts last
            // for the whole run. Calls that find a stored count of 0, 1 or 2 ask to download, and
            // the fourth returns Ok; with no download source the result is Ok on the first call.
            int retries = 0;
            this.Engine.Log(LogLevel.Verbose, String.Format("Resolving source for package or container {0}, local source {1}", args.PackageOrContainerId, args.LocalSource));
            this._downloadRetries.TryGetValue(args.PackageOrContainerId, out retries);
            this._downloadRetries[args.PackageOrContainerId] = retries + 1;

            args.Result = (retries < 3 && !string.IsNullOrEmpty(args.DownloadSource)) ? Result.Download : Result.Ok;
            if (args.Result == Result.Download)
            {
                // The logged try number is the count before this attempt, so the first download
                // logs try 0.
                this.Engine.Log(LogLevel.Verbose, String.Format("Downloading from {0}, try {1}", args.DownloadSource, retries));
            }
        }

        /// <summary>
        /// Update check begin.
        /// </summary>
        protected override void OnDetectUpdateBegin(DetectUpdateBeginEventArgs args)
        {
            base.OnDetectUpdateBegin(args);

            this.Engine.Log(LogLevel.Verbose, String.Format("DetectUpdateBegin: UpdateLocation={0}", args.UpdateLocation));
            // Detecting is set only with the full UI, for a run that is not an uninstall, and
            // never after an earlier update failure; otherwise the state is left as it was.
            if (UpdateState.Failed != this.UpdateState
                && LaunchAction.Uninstall != this.Command.Action)
            {
                if (Display.Full == this.Command.Display)
                {
                    this.UpdateState = UpdateState.Detecting;
                }
            }
        }

        /// <summary>
        /// Potential update detected.
        /// </summary>
        protected override void OnDetectUpdate(DetectUpdateEventArgs args)
        {
            base.OnDetectUpdate(args);

            this.Engine.Log(LogLevel.Verbose, String.Format("Potential update v{0} from '{1}'; current version: v{2}", args.Version, args.UpdateLocation, Version));
            // Version is the bootstrapper's own file version. A newer feed entry is registered
            // with the engine by location and size, with hash type None, and marks the update
            // Available; an equal or older one sets Current and answers Cancel.
            if (args.Version > this.Version)
            {
                this.Engine.SetUpdate(null, args.UpdateLocation, args.Size, UpdateHashType.None, null);
                this.UpdateState = UpdateState.Available;
                args.Result = Result.Ok;
            }
            else if (args.Version <= this.Version)
            {
                this.UpdateState = UpdateState.Current;
                args.Result = Result.Cancel;
            }
        }

        /// <summary>
        /// Update check complete.
        /// </summary>
        protected override void OnDetectUpdateComplete(DetectUpdateCompleteEventArgs args)
        {
            base.OnDetectUpdateComplete(args);

            this.Engine.Log(LogLevel.Verbose, String.Format("DetectUpdateEnd: Status=0x{0:X8}", args.Status));
            // On failure the state becomes Failed and detection runs again; because Failed is then
            // already set, this branch cannot fire on the next pass, so at most one redetect comes
            // from here.
            if (UpdateState.Failed != this.UpdateState && !Hresult.Succeeded(args.Status))
            {
                this.UpdateState = UpdateState.Failed;
                this.Engine.Log(LogLevel.Verbose, String.Format("Failed to locate an update, status of 0x{0:X8}. Re-detecting with updates disabled.", args.Status));
                this.Engine.Detect(); // Redetect bundles since we failed our attempt to discover if an update was available.
            }
            else if (UpdateState.None == this.UpdateState || UpdateState.Detecting == this.UpdateState)
            {
                // A successful check that found nothing newer moves None or Detecting to Current,
                // and leaves Available as it is.
                this.UpdateState = UpdateState.Current;
            }
        }
    }
}
