  using System;

  using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

  using draraLix.Security.Uac;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// The modify/repair page.
    /// </summary>
    public partial class ModifyRepairPage : BasePage
    {
      /// <summary>
      /// Creates new instance of the modify/repair page.
      /// </summary>
      public ModifyRepairPage()
      {
        InitializeComponent();
      }


      /// <summary>
      /// Called when the uninstall button pressed.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      private void uninstallButton_Click(object sender, EventArgs e)
      {
        // The page only asks the engine to plan an uninstall and does nothing further itself.
        this.BootstrapperApplication.Plan(LaunchAction.Uninstall);
      }


      private void ModifyRepairPage_Load(Object sender, EventArgs e)
      {
        // The shield icon marks that uninstalling will prompt for elevation, and is added only
        // when elevation is needed.
        UacHelper.SetShieldIconIfElevationNeeded(uninstallButton);
      }
    }
  }
