  /*
   * Collects a license key by typing, clipboard, file dialog or dropping one file, and validates
   * it each time the text changes. Every change goes through TextChanged, which parses the text,
   * stores the result on the bootstrapper application's License, and enables Next only when
   * parsing succeeds. Next then checks the trial and maintenance periods through LicenseChecker
   * before moving on. Code that sets the text relies on TextChanged for validation.
   */
  using System;
  using System.IO;
  using System.Text;
  using System.Windows.Forms;
  using draraLix.Welding.Licensing;
  using draraLix.Welding.Setup.BootstrapperApplication.Resources;
  using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;


  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    /// <summary>
    /// License key page
    /// </summary>
    public partial class LicenseKeyPage : BasePage
    {
      /// <summary>
      /// Creates new instance of the license key page.
      /// </summary>
      public LicenseKeyPage()
      {
        InitializeComponent();
        licenseKeyTextBox.AllowDrop = true;
        licenseKeyTextBox.DragEnter += new DragEventHandler(licenseKeyTextBox_DragEnter);
        licenseKeyTextBox.DragDrop += new DragEventHandler(licenseKeyTextBox_DragDrop);

      }


      /// <summary>
      /// Returns null unless the data holds exactly one dropped file; a failed cast or lookup is
      /// swallowed and also yields null.
      /// </summary>
      private static string GetDragFileName(IDataObject data)
      {
        string fileName = null;
        try 
        {
          string[] fileNames = (string[])data.GetData(DataFormats.FileDrop);
          if (fileNames != null && fileNames.Length == 1)
          {
            fileName = fileNames[0];
          }
        }
        catch
        {
        }
        return fileName;
      }


      private static bool IsSupportedDragFile(string fileName)
      {
        if (string.IsNullOrEmpty(fileName))
        {
          return false;
        }
        // Only the name's ending is tested, so "key.lic" and "KEY.TXT" both pass.
        return (fileName.EndsWith("lic", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith("txt", StringComparison.OrdinalIgnoreCase));
      }


      /// <summary>
      /// Shared by drag-enter and drop. On enter it only sets the cursor effect; on drop it also
      /// loads the file.
      /// </summary>
      private void DragDropWorker(DragEventArgs args, bool drop)
      {
        string fileName = GetDragFileName(args.Data);
        if (IsSupportedDragFile(fileName))
        {
          args.Effect = DragDropEffects.Move;
          if (drop)
          {
            LoadLicenseFromFile(fileName);
          }
        }
        else
        {
          args.Effect = DragDropEffects.None;
        }
      }


      private void licenseKeyTextBox_DragEnter(object sender, DragEventArgs e)
      {
        DragDropWorker(e, false);
      }


      private void licenseKeyTextBox_DragDrop(object sender, DragEventArgs e)
      {
        DragDropWorker(e, true);
        e.Data.SetData(null);
      }


      private bool CheckLicenseKey(string licenseKey)
      {
        bool result = false;
        // Cleared before parsing so a key that fails leaves License null rather than keeping the
        // previously accepted key.
        Wizard.BootstrapperApplication.License = null;
        try
        {
          Wizard.BootstrapperApplication.License = LicenseInfo.FromString(licenseKey);
          result = true;
        }
        catch (LicensingException)
        {
          result = false;
        }
        return result;
      }


      /// <summary>
      /// Gets called when the page gets focus.
      /// </summary>
      public override void PageActivated()
      {
        base.PageActivated();

        // The clipboard is tried only while the box is empty, so revisiting the page keeps text
        // the user already entered.
        if (string.IsNullOrEmpty(licenseKeyTextBox.Text))
        {
          TryLicenseKeyFromClipboard();
        }
      }


      private void TryLicenseKeyFromClipboard()
      {
        try
        {
          string key = Clipboard.GetText();
          // Unlike the clipboard button, this fills the box only when the clipboard text already
          // parses as a key.
          if (!string.IsNullOrEmpty(key) && CheckLicenseKey(key))
          {
            // Setting Text raises TextChanged, which parses the key again and enables Next.
            licenseKeyTextBox.Text = key;
          }
        }
        catch
        {
        }
      }


      private void licenseKeyTextBox_TextChanged(object sender, EventArgs e)
      {
        bool valid = CheckLicenseKey(licenseKeyTextBox.Text);
        nextButton.Enabled = valid;
      }


      private void nextButton_Click(object sender, EventArgs e)
      {
        LicenseChecker licenseChecker = new LicenseChecker();
        string licensingError;
        // Next is enabled only after a successful parse, so License holds the key parsed from the
        // current text.
        if (!licenseChecker.CheckLicense(Wizard.BootstrapperApplication.License, out licensingError))
        {
          MessageBox.Show(Wizard.MessageBoxOwner, licensingError, Wizard.Caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          return;
        }
        Wizard.NextPage();
      }


      private void prevButton_Click(object sender, EventArgs e)
      {
        Wizard.PreviousPage();
      }


      private void openFileButton_Click(object sender, EventArgs e)
      {
        if (openFileDialog.ShowDialog() == DialogResult.OK)
        {
          LoadLicenseFromFile(openFileDialog.FileName);
        }
      }


      private void LoadLicenseFromFile(string fileName)
      {
        try
        {
          // A byte order mark, when present, decides the encoding; otherwise the system default
          // code page is used.
          using (StreamReader reader = 
            new StreamReader(fileName, Encoding.Default, true))
          {
            licenseKeyTextBox.Text = reader.ReadToEnd();
          }
        }
        catch (Exception ex)
        {
          Wizard.BootstrapperApplication.Engine.Log(LogLevel.Error,
            string.Format("Failed to read the license key file. {0}", ex));
      
          // The full exception goes only to the engine log; the user sees a fixed message.
          MessageBox.Show(Wizard.MessageBoxOwner, 
            Messages.LicenseKeyPage_FailedToReadFile, 
            Messages.Error,
            MessageBoxButtons.OK, 
            MessageBoxIcon.Error);
        }
      }


      private void copyFromClipboardButton_Click(object sender, EventArgs e)
      {
        try
        {
          string key = Clipboard.GetText();
          if (!string.IsNullOrEmpty(key))
          {
            // Any non-empty text is pasted; TextChanged keeps Next disabled if it isn't a valid
            // key.
            licenseKeyTextBox.Text = key;
          }
        }
        catch
        {
        }
      }
    }
  }
