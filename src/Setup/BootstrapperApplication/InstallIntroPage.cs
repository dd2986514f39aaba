  using System;
  using System.Windows.Forms;

  using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// The install intro page.
    /// </summary>
    public partial class InstallIntroPage : BasePage
    {
      /// <summary>
      /// Creates new instance of the install intro page.
      /// </summary>
      public InstallIntroPage()
      {
        // Layout and controls come from the designer. The license text is loaded in the Load
        // handler.
        InitializeComponent();
      }

      /// <summary>
      /// Called when the page is loaded.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void InstallIntroPage_Load(object sender, EventArgs e)
      {
        /*
          Load the localized license/EULA
        */
        try
        {
          // Build the path to the license rtf file for the current UI culture.
          // Example: License.en-US.rtf
          string rtfFileName = string.Format("License.{0}.rtf", 
            System.Globalization.CultureInfo.CurrentUICulture.Name);


          // The license file is in the same directory as the bundle executable.

          licenseTextBox.LoadFile(BundleHelper.GetFullPathRelativeToBundle(rtfFileName));
        }
        catch (Exception ex)
        {
          // There is no culture fallback. For example, de-AT needs License.de-AT.rtf, and if it is
          // missing the box stays empty while the page still loads and the error is logged.
          BootstrapperApplication.Engine.Log(LogLevel.Error, string.Format("Failed to load license file. {0}", ex.Message));
        }
      }

      /// <summary>
      /// Event handler for the ToS agreement checkbox.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void agreeCheckBox_CheckedChanged(object sender, EventArgs e)
      {
        // Enable or disable the install button based on the 
        // ToS agreement checkbox.
        this.installButton.Enabled = ((CheckBox)sender).Checked;
      }

      /// <summary>
      /// Event handler for the install button pressed event.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void installButton_Click(object sender, EventArgs e)
      {
        // This is reachable only while agreeCheckBox is checked, because the checkbox handler
        // keeps this button's Enabled in step with it.
        this.Wizard.NextPage();
      }
    }
  }
