/*
 * Runs the bundle end to end and checks what the engine leaves behind. It runs either as a
 * separate process with command-line switches or in process through SetupRun. The checks cover
 * setup.log, the registration read by SetupRun.Registered and the page the wizard ends on. Several
 * tests first change a copy of the bundle, by editing Setup.bundle.xml or
 * BootstrapperApplicationData.xml or by moving or deleting a payload, so the shared bundle stays
 * untouched. Every run gets a fresh state folder, so no earlier registration sways detection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using draraLix.Welding.Setup.BootstrapperApplication;
using Xunit;

namespace draraLix.Welding.Setup.Tests
{
    public class EngineTests
    {
        [Fact]
        public void LayoutCopiesTheBundleIntoTheGivenFolder()
        {
            string layout = Path.Combine(SetupRun.NewStateFolder(), "layout");

            // Lays the bundle out into the given folder without UI; exit code 0 means success.
            Assert.Equal(0, SetupRun.RunProcess(SetupRun.NewStateFolder(), "/layout", layout, "/quiet"));

            // Both MSI payloads, the application assembly and its config must all be copied.
            foreach (string file in new[] { "Setup.exe", "draraLix.Welding.Setup.BootstrapperApplication.dll", "BootstrapperCore.config", "WeldingProcess32.msi", "WeldingProcess64.msi" })
            {
                Assert.True(File.Exists(Path.Combine(layout, file)), file + " was not laid out");
            }
            // Without a target folder the layout goes into the folder the bundle runs from, as the
            // log line below shows.
            string bundle = SetupRun.CopyBundle();
            string state = SetupRun.NewStateFolder();
            Assert.Equal(0, SetupRun.RunProcessIn(bundle, state, "/layout", "/quiet"));
            Assert.Contains("Layout into " + bundle, File.ReadAllText(Path.Combine(state, "setup.log")));
        }

        [Fact]
        public void LayoutIntoAFolderThatCannotBeMadeEndsOnTheFailurePage()
        {
            string state = SetupRun.NewStateFolder();

            // The target lies under /dev/null, a file, so the folder cannot be made; /passive
            // keeps the UI so the failure page is logged.
            Assert.NotEqual(0, SetupRun.RunProcess(state, "/layout", "/dev/null/layout", "/passive"));

            Assert.Contains("Setting installation wizard page to InstallFailurePage", File.ReadAllText(Path.Combine(state, "setup.log")));
        }

        [Theory]
        [InlineData("2.0.0.0", UpdateState.Available, 1)]
        [InlineData("0.9.0.0 1.3.0.0", UpdateState.Available, 1)]
        [InlineData("1.0.0.0", UpdateState.Current, 1)]
        [InlineData(null, UpdateState.Failed, 2)]
        public void UpdateFeedIsChecked(string feedVersion, UpdateState expected, int detections)
        {
            string bundle = SetupRun.CopyBundle();
            XDocument description = XDocument.Load(Path.Combine(bundle, "Setup.bundle.xml"));
            // The feed path is relative; feed.xml is written into the same copied bundle below.
            description.Root.SetAttributeValue("UpdateFeed", "feed.xml");
            description.Save(Path.Combine(bundle, "Setup.bundle.xml"));
            // With null no feed file exists, and the update check is expected to end as Failed.
            if (feedVersion != null)
            {
                XNamespace atom = "http://www.w3.org/2005/Atom";
                XNamespace syndication = "http://appsyndication.org/2006/appsyn";
                // One Atom entry per space-separated version, each with its version element and an
                // enclosure link of length 4321.
                new XDocument(new XElement(atom + "feed", feedVersion.Split(' ').Select(version => new XElement(atom + "entry",
                    new XElement(atom + "title", "Welding " + version),
                    new XElement(syndication + "version", version),
                    new XElement(atom + "link", new XAttribute("rel", "enclosure"), new XAttribute("href", "file:///updates/" + version + "/Setup.exe"), new XAttribute("length", 4321))))))
                    .Save(Path.Combine(bundle, "feed.xml"));
            }

            using (var run = new SetupRun(SetupRun.NewStateFolder(), bundle, new string[0]))
            {
                run.WaitForPage<InstallIntroPage>();
                // The update check runs after the intro page shows, so its state is polled.
                SetupRun.WaitFor(() => run.Application.UpdateState == expected, expected.ToString());
                // The Failed case expects two "Detect complete" lines in the log, the others one.
                SetupRun.WaitFor(() => run.Log.Split('\n').Count(line => line.Contains("Detect complete")) == detections, "detection");
                Assert.Equal(expected == UpdateState.Available ? "file:///updates/" + feedVersion.Split(' ').Last() + "/Setup.exe 4321" : null, run.Engine.Update);
            }
        }

        [Fact]
        public void MissingPayloadIsDownloadedFromItsDownloadSource()
        {
            string bundle = SetupRun.CopyBundle();
            // Moving the 64-bit package out leaves the bundle without that payload.
            string source = Path.Combine(SetupRun.NewStateFolder(), "WeldingProcess64.msi");
            File.Move(Path.Combine(bundle, "WeldingProcess64.msi"), source);
            string dataFile = Path.Combine(bundle, "BootstrapperApplicationData.xml");
            XDocument data = XDocument.Load(dataFile);
            // Gives the payload's data element a DownloadUrl as a file URI to where it was moved.
            data.Root.Elements().Single(e => (string)e.Attribute("Payload") == "WeldingProcess64.msi").SetAttributeValue("DownloadUrl", new Uri(source).AbsoluteUri);
            data.Save(dataFile);
            string state = SetupRun.NewStateFolder();

            // A quiet install still succeeds, resolving the payload by download as the log line
            // below shows.
            Assert.Equal(0, SetupRun.RunProcessIn(bundle, state, "/quiet"));

            Assert.Contains("WeldingProcess64", SetupRun.Registered(state).Packages);
            Assert.Contains("Resolve source of WeldingProcess64.msi: Download", File.ReadAllText(Path.Combine(state, "setup.log")));
        }

        [Fact]
        public void PackageErrorAnsweredCancelEndsOnTheFailurePage()
        {
            string bundle = SetupRun.CopyBundle();
            // Without this payload the 32-bit package fails once applied, and its error box names
            // the file.
            File.Delete(Path.Combine(bundle, "WeldingProcess32.msi"));
            string state = SetupRun.NewStateFolder();

            using (var run = new SetupRun(state, bundle, new string[0]))
            {
                run.GoPastLicense();
                run.WaitForPage<InstallReadyPage>();
                run.Click("nextButton");

                // Answer clicks Cancel in the shown message box and returns the message it showed.
                Assert.Contains("WeldingProcess32.msi", run.Answer("Cancel"));
                run.WaitForPage<InstallFailurePage>();
                Assert.True(run.OnUi(form => run.Control(form, "errorMessageLabel").Visible));
                Assert.Equal("Cannot find the specified file.", run.OnUi(form => run.Control(form, "errorMessageLabel").Text));
            }

            // A cancelled install leaves no registration.
            Assert.Null(SetupRun.Registered(state));
        }

        [Fact]
        public void CancelDuringApplyRollsBack()
        {
            string state = SetupRun.NewStateFolder();
            using (var answered = new ManualResetEventSlim())
            using (var run = new SetupRun(state))
            {
                // Blocks the engine in its progress callback, up to 30 seconds, so apply cannot
                // finish before the cancel is answered.
                run.Application.ExecuteProgress += (sender, e) => answered.Wait(30000);
                run.GoPastLicense();
                run.WaitForPage<InstallReadyPage>();
                run.Click("nextButton");
                run.WaitForPage<InstallProgressPage>();
                run.Click("cancelButton");
                run.Answer("Yes");
                // Only now is apply let go on, so it sees the cancel and rolls back.
                answered.Set();

                run.WaitForPage<InstallFailurePage>();
                Assert.Contains("Rolling back package WeldingProcess32", run.Log);
            }

            Assert.Null(SetupRun.Registered(state));
        }

        [Fact]
        public void UnreadableRegistrationFailsDetection()
        {
            string state = SetupRun.NewStateFolder();
            // A registration file that is not XML must make detection fail and send the wizard to
            // the failure page.
            File.WriteAllText(Path.Combine(state, "broken.xml"), "not a registration");

            using (var run = new SetupRun(state))
            {
                run.WaitForPage<InstallFailurePage>();
            }
        }
    }
}
