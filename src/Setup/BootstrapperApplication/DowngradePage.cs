  using System;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// The downgrade page, shown when a newer version is installed.
    /// </summary>
    public partial class DowngradePage : BasePage
    {
      /// <summary>
      /// Creates new instance of the downgrade page.
      /// </summary>
      public DowngradePage()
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
