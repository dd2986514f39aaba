  using System;
  using System.ComponentModel;
  using System.Windows.Forms;

  using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// The install failure page.
    /// </summary>
    public partial class InstallFailurePage : BasePage
    {
      /// <summary>
      /// Creates new instance of the install failure page.
      /// </summary>
      public InstallFailurePage()
      {
        InitializeComponent();
      }


      /// <summary>
      /// Event handler for the close button pressed event.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void closeButton_Click(object sender, EventArgs e)
      {
        Wizard.Close();
      }


      /// <summary>
      /// Gets called when the page gets focus.
      /// </summary>
      public override void PageActivated()
      {
        /*
          Set the error message (if any).
        */


        base.PageActivated();

        /*
          Hide the error message label if there's no error.
        */
        if (BootstrapperApplication.InstallResult == 0)
        {
          // A zero result means no error. The label is cleared and hidden so earlier text is not
          // left showing.
          this.errorMessageLabel.Text = string.Empty;
          this.errorMessageLabel.Visible = false;
          return;
        }


        /*
          Show the error message.
        */
        int result = BootstrapperApplication.InstallResult;
        // An HRESULT of the Win32 facility (0x8007xxxx) carries a Win32 error code, which
        // Win32Exception turns into system message text. A period is added only when missing, so
        // the label always ends with exactly one.
        if ((result & 0xFFFF0000) == 0x80070000)
        {
          result &= 0xFFFF;
        }
        string errorMessage = new Win32Exception(result).Message;
        if (!errorMessage.EndsWith(".", StringComparison.Ordinal))
        {
          errorMessage += ".";
        }
        this.errorMessageLabel.Text = errorMessage;
        this.errorMessageLabel.Visible = true;
      }


      /// <summary>
      /// Launches the log file when the user clicks on the ShowLog link.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void showLogLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
      {
        try
        {
          // WixBundleLog holds the path of the bundle's log file. A failure to open it is only
          // logged, never shown to the user.
          WeldingBootstrapperApplication.LaunchUrl(BootstrapperApplication.Engine.StringVariables["WixBundleLog"]);
        }
        catch (Exception ex)
        {
          BootstrapperApplication.Engine.Log(LogLevel.Error, string.Format("Failed to open log file. {0}", ex.Message));
        }
      }
    }
  }
