  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    public partial class InitializationPage : BasePage
    {
      /// <summary>
      /// Creates new instance of the initialization page.
      /// </summary>
      public InitializationPage()
      {
        // Only shows a resource label; there is no logic beyond the designer.
        InitializeComponent();
      }
    }
  }
