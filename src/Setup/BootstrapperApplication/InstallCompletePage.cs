  using System;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// The install complete page.
    /// </summary>
    public partial class InstallCompletePage : BasePage
    {
      /// <summary>
      /// Creates new instance of the install complete page.
      /// </summary>
      public InstallCompletePage()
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
    }
  }
