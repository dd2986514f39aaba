using System.Reflection;
using System.Runtime.CompilerServices;
using draraLix.Welding.Setup.BootstrapperApplication;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: AssemblyTitle("Welding Setup")]
[assembly: AssemblyDescription("The bundle's setup application.")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("draraLix.Welding.Setup.Tests")]

[assembly: BootstrapperApplication(typeof(WeldingBootstrapperApplication))]
