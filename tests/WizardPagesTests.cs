/*
 * Opens each wizard page inside a running form and checks what it shows. Every page must get a
 * header and keep its visible controls within its height. The key page allows Next only for a key
 * that parses. The summary page renders owner, edition, user limit and trial warning from a
 * license. All control access goes through run.OnUi so it runs on the form's thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using draraLix.Welding.Setup.BootstrapperApplication;
using Xunit;

namespace draraLix.Welding.Setup.Tests
{
    public class WizardPagesTests
    {
        [Fact]
        public void EveryPageOpensInTheWizardWithItsResources()
        {
            var pageTypes = new[]
            {
                typeof(InitializationPage), typeof(InstallIntroPage), typeof(LicenseKeyPage), typeof(LicenseSummaryPage),
                typeof(ServerSetupPage), typeof(InstallReadyPage), typeof(InstallProgressPage), typeof(InstallFailurePage),
                typeof(InstallCompletePage), typeof(ModifyRepairPage), typeof(DowngradePage),
            };
            using (var run = new SetupRun(SetupRun.NewStateFolder()))
            {
                // Set before any page opens, since pages such as the summary read the license when
                // shown.
                run.Application.License = LicensingTests.MakeLicense(Licensing.Edition.Trial, DateTime.UtcNow, DateTime.UtcNow.AddDays(30));
                run.WaitForPage<InstallIntroPage>();
                foreach (Type type in pageTypes)
                {
                    string header = run.OnUi(form =>
                    {
                        // Created inside OnUi because WinForms controls belong to the thread that
                        // creates them.
                        var page = (BasePage)Activator.CreateInstance(type);
                        page.Wizard = form;
                        form.SetPage(page);
                        // Searched recursively, since the header label may sit inside a child
                        // container.
                        return form.Controls.Find("headerLabel", true)[0].Text;
                    });

                    Assert.False(string.IsNullOrEmpty(header), type.Name + " has no title");
                    Assert.IsType(type, run.CurrentPage);
                    // Every visible child must have a width and end above the page's bottom edge.
                    Assert.All(run.OnUi(form => run.CurrentPage.Controls.Cast<Control>().Where(c => c.Visible).ToList()),
                        control => Assert.True(control.Width > 0 && control.Bottom <= run.CurrentPage.Height, type.Name + "." + control.Name + " is off the page"));
                }
            }
        }

        [Fact]
        public void KeyPageTakesNextOnlyFromAKeyThatParses()
        {
            using (var run = new SetupRun(SetupRun.NewStateFolder()))
            {
                run.GoToKeyPage();
                // A license is set first so the test proves that typing a bad key clears it.
                run.Application.License = LicensingTests.MakeLicense(Licensing.Edition.Profi, DateTime.UtcNow, DateTime.MinValue);

                // Setting Text triggers parsing; a key that fails leaves License null and Next
                // disabled.
                run.OnUi(form => run.Control(form, "licenseKeyTextBox").Text = "not a license key");

                Assert.Null(run.Application.License);
                Assert.False(run.OnUi(form => run.Control(form, "nextButton").Enabled));
            }
        }

        /// <summary>
        /// A trial shows as "Profi" with an empty limit; a limit of 0 reads as int.MaxValue and is
        /// shown as "Unlimited".
        /// </summary>
        [Theory]
        [InlineData(Licensing.Edition.Trial, 0, "Profi", "", true)]
        [InlineData(Licensing.Edition.Wpqr, 0, "Wpqr", "Unlimited", false)]
        [InlineData(Licensing.Edition.Construct, 25, "Construct", "25", false)]
        public void SummaryShowsOwnerEditionLimitAndTrial(Licensing.Edition edition, int limit, string shownEdition, string shownLimit, bool trial)
        {
            var restrictions = new Licensing.LicenseRestrictions { Edition = edition, MaxPatriotUsers = limit, LocalSetup = true, ValidTo = DateTime.UtcNow.AddDays(30) };
            using (var run = new SetupRun(SetupRun.NewStateFolder()))
            {
                run.WaitForPage<InstallIntroPage>();
                run.Application.License = new Licensing.LicenseInfo("Welding Ltd", DateTime.UtcNow, restrictions);
                run.OnUi(form => form.SetPage(new LicenseSummaryPage { Wizard = form }));

                Assert.Equal("Welding Ltd", run.OnUi(form => run.Control(form, "ownerLabel").Text));
                Assert.Equal(shownEdition, run.OnUi(form => run.Control(form, "editionLabel").Text));
                Assert.Equal(shownLimit, run.OnUi(form => run.Control(form, "maxUsersLabel").Text));
                Assert.Equal(trial, run.OnUi(form => run.Control(form, "trialWarningLabel").Visible));
                // The expected date uses the short pattern "d" on the UI thread so both sides use
                // the same culture; null stands for a hidden label.
                Assert.Equal(trial ? run.OnUi(form => restrictions.ValidTo.ToString("d")) : null, run.OnUi(form => run.Control(form, "trialExpirationDateLabel").Visible ? run.Control(form, "trialExpirationDateLabel").Text : null));
            }
        }
    }
}
