  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// Result codes.
    /// </summary>
    internal class Hresult
    {
      /// <summary>
      /// The user cancelled the installation.
      /// </summary>
      public const int ERROR_INSTALL_USEREXIT = 1602;


      /// <summary>
      /// Returns true if the status indicates success.
      /// </summary>
      /// <param name="status"></param>
      /// <returns></returns>
      public static bool Succeeded(int status)
      {
        // A negative int means the high severity bit is set. Zero and positive codes count as
        // success.
        return status >= 0;
      }
    }
  }
