using System;
using System.IO;
using System.Linq;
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
        {
            this.StateFolder = stateFolder;
            this.Engine = new StandInEngine(BundleFolder, Path.Combine(stateFolder, "setup.log"), stateFolder);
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

        public string StateFolder { get; }
        public StandInEngine Engine { get; }
        public WeldingBootstrapperApplication Application { get; }

        public string Log => File.ReadAllText(this.Engine.LogFile);

        public InstallWizardForm Form
        {
            get
            {
                InstallWizardForm form = null;
                WaitFor(() => (form = System.Windows.Forms.Application.OpenForms.OfType<InstallWizardForm>().FirstOrDefault()) != null, "the wizard");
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

        public BasePage CurrentPage => this.OnUi(form => (BasePage)form.Controls.Find("pageContainerPanel", true)[0].Controls.Cast<Control>().FirstOrDefault());

        public TPage WaitForPage<TPage>() where TPage : BasePage
        {
            WaitFor(() => this.CurrentPage is TPage, typeof(TPage).Name);
            return (TPage)this.CurrentPage;
        }

        /// <summary>
        /// Clicks a control of the current page, on the wizard's thread.
        /// </summary>
        public void Click(string name)
        {
            this.OnUi(form => ((Button)this.Control(form, name)).PerformClick());
        }

        public Control Control(InstallWizardForm form, string name)
        {
            return form.Controls.Find("pageContainerPanel", true)[0].Controls[0].Controls.Find(name, true).Single();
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
