using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BurnStandIn;
using draraLix.Welding.Setup.BootstrapperApplication;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace draraLix.Welding.Setup.Tests
{
    /// <summary>
    /// One run of the setup: the Burn stand-in's engine, and the application loaded through
    /// BootstrapperApplicationFactory and started as Burn starts it. The test folder is the bundle
    /// folder; each run has its own state folder unless it is given one.
    /// </summary>
    internal sealed class SetupRun : IDisposable
    {
        public static readonly string BundleFolder = Path.GetDirectoryName(typeof(WeldingBootstrapperApplication).Assembly.Location);

        public SetupRun(string stateFolder, params string[] args)
            : this(stateFolder, BundleFolder, args)
        {
        }

        public SetupRun(string stateFolder, string bundleFolder, string[] args)
        {
            this.StateFolder = stateFolder;
            this.Engine = new StandInEngine(bundleFolder, Path.Combine(stateFolder, "setup.log"), stateFolder);
            Command command = BundleCommandLine.Parse(args).ToCommand();
            this.Application = (WeldingBootstrapperApplication)new BootstrapperApplicationFactory().Create(this.Engine, ref command);
            this.Engine.Start(this.Application);
            ((IBootstrapperApplication)this.Application).OnStartup();
        }

        public static string NewStateFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "setup-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A copy of the bundle folder, for runs that change it.
        /// </summary>
        public static string CopyBundle()
        {
            string folder = NewStateFolder();
            foreach (string file in Directory.GetFiles(BundleFolder))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }

        /// <summary>
        /// Accepts the license agreement and goes on to the key page.
        /// </summary>
        public void GoToKeyPage()
        {
            this.WaitForPage<InstallIntroPage>();
            this.OnUi(form => ((CheckBox)this.Control(form, "agreeCheckBox")).Checked = true);
            this.Click("installButton");
            this.WaitForPage<LicenseKeyPage>();
        }

        /// <summary>
        /// Goes from the license agreement past the license summary, with a license set where the
        /// key page sets it: a local-setup one goes on to the ready page, another to server setup.
        /// </summary>
        public void GoPastLicense(bool localSetup = true)
        {
            this.GoPastLicense(LicensingTests.MakeLicense(Licensing.Edition.Profi, DateTime.UtcNow, DateTime.MinValue, localSetup));
        }

        public void GoPastLicense(Licensing.LicenseInfo license)
        {
            this.GoToKeyPage();
            this.Application.License = license;
            this.OnUi(form => form.NextPage());
            this.WaitForPage<LicenseSummaryPage>();
            this.Click("nextButton");
        }

        public string StateFolder { get; }
        public StandInEngine Engine { get; }
        public WeldingBootstrapperApplication Application { get; }

        public string Log
        {
            get
            {
                using (var log = new StreamReader(new FileStream(this.Engine.LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return log.ReadToEnd();
                }
            }
        }

        public InstallWizardForm Form
        {
            get
            {
                InstallWizardForm form = null;
                WaitFor(() => (form = System.Windows.Forms.Application.OpenForms.OfType<InstallWizardForm>().FirstOrDefault()) != null && form.Visible, "the wizard");
                return form;
            }
        }

        /// <summary>
        /// Runs an action on the wizard's thread.
        /// </summary>
        public T OnUi<T>(Func<InstallWizardForm, T> action)
        {
            InstallWizardForm form = this.Form;
            return (T)form.Invoke(new Func<T>(() => action(form)));
        }

        public void OnUi(Action<InstallWizardForm> action)
        {
            this.OnUi(form => { action(form); return 0; });
        }

        public BasePage CurrentPage => this.OnUi(Page);

        private static BasePage Page(InstallWizardForm form)
        {
            return (BasePage)form.Controls.Find("pageContainerPanel", true)[0].Controls.Cast<Control>().FirstOrDefault();
        }

        /// <summary>
        /// Waits for a page, once the application has taken in the detection: until then the wizard
        /// may still switch to the page that the detection gives.
        /// </summary>
        public TPage WaitForPage<TPage>() where TPage : BasePage
        {
            WaitFor(() => this.Log.Contains("Detect complete"), "the detection");
            WaitFor(() => this.CurrentPage is TPage, typeof(TPage).Name);
            return (TPage)this.CurrentPage;
        }

        /// <summary>
        /// Clicks a button of the current page on the wizard's thread, without waiting for what the
        /// click does (it may show a message box).
        /// </summary>
        public void Click(string name)
        {
            InstallWizardForm form = this.Form;
            var button = (Button)this.OnUi(f => this.Control(f, name));
            form.BeginInvoke(new Action(button.PerformClick));
        }

        public Control Control(InstallWizardForm form, string name)
        {
            return Page(form).Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Answers the message box that the wizard shows with one of its buttons, and returns its text.
        /// </summary>
        public string Answer(string button)
        {
            Form box = null;
            WaitFor(() => (box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null, "a message box");
            return (string)box.Invoke(new Func<string>(() =>
            {
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Controls.OfType<Button>().First(b => b.Text.Replace("&", string.Empty) == button).PerformClick();
                return text;
            }));
        }

        /// <summary>
        /// Runs the bundle's executable as a user does, in its own process, with the given state
        /// folder; returns its exit code. The runs that need no answers go this way: Mono's Windows
        /// Forms keeps one synchronization context an AppDomain, so a second application in the
        /// tests' AppDomain cannot Send to its own thread.
        /// </summary>
        public static int RunProcess(string stateFolder, params string[] args)
        {
            return RunProcessIn(BundleFolder, stateFolder, args);
        }

        public static int RunProcessIn(string bundleFolder, string stateFolder, params string[] args)
        {
            // This process keeps a connection to the X server open: the server resets when its last
            // client leaves, and a run that connects during a reset cannot open the display.
            GC.KeepAlive(Screen.PrimaryScreen);
            var start = new ProcessStartInfo("mono", "Setup.exe /log \"" + Path.Combine(stateFolder, "setup.log") + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = bundleFolder,
                UseShellExecute = false,
            };
            start.EnvironmentVariables[StandInEngine.StateFolderVariable] = stateFolder;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000), "Setup.exe did not exit");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Registers a bundle in the state folder: this bundle with its version and packages, or a
        /// related one of another version.
        /// </summary>
        public static void Register(string stateFolder, string version, bool thisBundle, params string[] packages)
        {
            BundleData bundle = BundleData.Load(BundleFolder);
            var registration = new Registration { Id = thisBundle ? bundle.Id : "{" + Guid.NewGuid() + "}", UpgradeCode = bundle.UpgradeCode, Version = new Version(version) };
            registration.Packages.UnionWith(packages);
            registration.Write(stateFolder);
        }

        public static Registration Registered(string stateFolder)
        {
            string id = BundleData.Load(BundleFolder).Id;
            return Registration.ReadAll(stateFolder).SingleOrDefault(r => r.Id == id);
        }

        /// <summary>
        /// Waits until the application quits, closing the wizard first when it is still open.
        /// </summary>
        public int Quit()
        {
            InstallWizardForm form = System.Windows.Forms.Application.OpenForms.OfType<InstallWizardForm>().FirstOrDefault();
            if (form != null)
            {
                form.BeginInvoke(new Action(form.CloseSuppressQuestions));
            }
            return this.Engine.WaitForQuit();
        }

        public void Dispose()
        {
            if (System.Windows.Forms.Application.OpenForms.OfType<InstallWizardForm>().Any())
            {
                this.Quit();
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
