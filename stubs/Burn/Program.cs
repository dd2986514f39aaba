// Stand-in for Burn, the WiX v3 bundle engine, which runs on Windows only. It is the bundle's
// executable: run from the bundle folder with a bundle's command line, it loads the bootstrapper
// application as Burn's managed host does (a new AppDomain whose configuration file is
// BootstrapperCore.config, then BootstrapperApplicationFactory), starts it, does the engine's part
// (StandInEngine) and exits with the code the application quits with.
using System;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnStandIn
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            string bundleFolder = AppDomain.CurrentDomain.BaseDirectory;
            BundleCommandLine commandLine = BundleCommandLine.Parse(args);
            var engine = new StandInEngine(bundleFolder, commandLine.LogFile);
            engine.Log(LogLevel.Standard, string.Format("Setup started: {0}", commandLine.CommandLine));

            var setup = new AppDomainSetup
            {
                ApplicationBase = bundleFolder,
                ConfigurationFile = Path.Combine(bundleFolder, "BootstrapperCore.config"),
            };
            AppDomain domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            var factory = (IBootstrapperApplicationFactory)domain.CreateInstanceAndUnwrap(
                typeof(BootstrapperApplicationFactory).Assembly.FullName, typeof(BootstrapperApplicationFactory).FullName);

            Command command = commandLine.ToCommand();
            IBootstrapperApplication application = factory.Create(engine, ref command);
            engine.Start(application);
            application.OnStartup();
            int exitCode = engine.WaitForQuit();
            application.OnShutdown();
            return exitCode;
        }
    }
}
