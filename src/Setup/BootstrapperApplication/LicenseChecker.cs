  using System;
  using System.IO;

  using draraLix.Welding.Licensing;
  using draraLix.Welding.Setup.BootstrapperApplication.Resources;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// This class is responsible for license checking
    /// </summary>
    internal class LicenseChecker
    {
      /// <summary>
      /// This function retrieves linker timestamp 
      /// </summary>
      private DateTime RetrieveLinkerTimestamp()
      {
        // The build date is read from the file of the calling assembly.
        string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
        byte[] fileBytes = new byte[2048];
        Stream checker = null;
        using (checker = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
          // The PE headers must lie within these first 2048 bytes, or the offsets below fall
          // outside the buffer and BitConverter throws.
          checker.Read(fileBytes, 0, 2048);
        }
        // Offset 60 holds the file offset of the PE signature. The linker time stamp, in seconds
        // since 1970, sits 8 bytes past it.
        int i = BitConverter.ToInt32(fileBytes, 60);
        int linkerTimestamp = BitConverter.ToInt32(fileBytes, i + 8);
        DateTime linkerDateTime = new DateTime(1970, 1, 1, 0, 0, 0);
        linkerDateTime = linkerDateTime.AddSeconds(linkerTimestamp);
        linkerDateTime = linkerDateTime.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(linkerDateTime).Hours);
        return linkerDateTime;
      }


      /// <summary>
      /// This function checks if license has expired or not.
      /// </summary>
      /// <param name="license">License to check</param>
      /// <param name="message">Error message if license has expired</param>
      /// <returns>true on success othewise false</returns>
      public bool CheckLicense(LicenseInfo license, out string message)
      {
        bool result = true;
        message = string.Empty;
        // It has better user experience to check demo period timestamp and maintanance period timestamp separately.
        try
        {
          // The trial period is checked first. The maintenance check runs only if it passes, so
          // the user sees one message at a time.
          license.CheckTrialPeriod();
        }
        catch (LicensingException)
        {
          result = false;
          message = Messages.LicenseChecker_TrialPeriodExpired;
        }


        if (result)
        {
          DateTime buildDate = RetrieveLinkerTimestamp();
          // Converted to UTC before it is compared with the maintenance end date.
          buildDate = buildDate.ToUniversalTime();
          // A build linked after MaintenanceTo is rejected, even when the trial period is still
          // valid.
          if (buildDate > license.MaintenanceTo)
          {
            result = false;
            message = Messages.LicenseChecker_MaintenancePeriodExpired;
          }
        }


        return result;
      }
    }
  }
