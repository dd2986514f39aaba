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
                run.Application.License = LicensingTests.MakeLicense(Licensing.Edition.Trial, DateTime.UtcNow, DateTime.UtcNow.AddDays(30));
                run.WaitForPage<InstallIntroPage>();
                foreach (Type type in pageTypes)
                {
                    string header = run.OnUi(form =>
                    {
                        var page = (BasePage)Activator.CreateInstance(type);
                        page.Wizard = form;
                        form.SetPage(page);
                        return form.Controls.Find("headerLabel", true)[0].Text;
                    });

                    Assert.False(string.IsNullOrEmpty(header), type.Name + " has no title");
                    Assert.IsType(type, run.CurrentPage);
                    Assert.All(run.OnUi(form => run.CurrentPage.Controls.Cast<Control>().Where(c => c.Visible).ToList()),
                        control => Assert.True(control.Width > 0 && control.Bottom <= run.CurrentPage.Height, type.Name + "." + control.Name + " is off the page"));
                }
            }
        }
    }
}
