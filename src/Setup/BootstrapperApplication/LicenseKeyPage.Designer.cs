  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    partial class LicenseKeyPage
    {
      /// <summary>
      /// Required designer variable.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
      protected override void Dispose(bool disposing)
      {
        if (disposing && (components != null))
        {
          components.Dispose();
        }
        base.Dispose(disposing);
      }

      #region Component Designer generated code

      /// <summary>
      /// Required method for Designer support.
      /// </summary>
      private void InitializeComponent()
      {
        this.components = new System.ComponentModel.Container();
        System.Windows.Forms.Label label1;
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseKeyPage));
        this.nextButton = new System.Windows.Forms.Button();
        this.licenseKeyTextBox = new System.Windows.Forms.RichTextBox();
        this.prevButton = new System.Windows.Forms.Button();
        this.openFileButton = new System.Windows.Forms.Button();
        this.copyFromClipboardButton = new System.Windows.Forms.Button();
        this.toolTip = new System.Windows.Forms.ToolTip(this.components);
        this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
        label1 = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // label1
        // 
        resources.ApplyResources(label1, "label1");
        label1.Name = "label1";
        // 
        // nextButton
        // 
        resources.ApplyResources(this.nextButton, "nextButton");
        this.nextButton.Name = "nextButton";
        this.nextButton.UseVisualStyleBackColor = true;
        this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
        // 
        // licenseKeyTextBox
        // 
        resources.ApplyResources(this.licenseKeyTextBox, "licenseKeyTextBox");
        this.licenseKeyTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.licenseKeyTextBox.Name = "licenseKeyTextBox";
        this.licenseKeyTextBox.TextChanged += new System.EventHandler(this.licenseKeyTextBox_TextChanged);
        // 
        // prevButton
        // 
        resources.ApplyResources(this.prevButton, "prevButton");
        this.prevButton.Name = "prevButton";
        this.prevButton.UseVisualStyleBackColor = true;
        this.prevButton.Click += new System.EventHandler(this.prevButton_Click);
        // 
        // openFileButton
        // 
        resources.ApplyResources(this.openFileButton, "openFileButton");
        this.openFileButton.Name = "openFileButton";
        this.toolTip.SetToolTip(this.openFileButton, resources.GetString("openFileButton.ToolTip"));
        this.openFileButton.UseVisualStyleBackColor = true;
        this.openFileButton.Click += new System.EventHandler(this.openFileButton_Click);
        // 
        // copyFromClipboardButton
        // 
        resources.ApplyResources(this.copyFromClipboardButton, "copyFromClipboardButton");
        this.copyFromClipboardButton.Name = "copyFromClipboardButton";
        this.toolTip.SetToolTip(this.copyFromClipboardButton, resources.GetString("copyFromClipboardButton.ToolTip"));
        this.copyFromClipboardButton.UseVisualStyleBackColor = true;
        this.copyFromClipboardButton.Click += new System.EventHandler(this.copyFromClipboardButton_Click);
        // 
        // openFileDialog
        // 
        resources.ApplyResources(this.openFileDialog, "openFileDialog");
        // 
        // LicenseKeyPage
        // 
        resources.ApplyResources(this, "$this");
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.copyFromClipboardButton);
        this.Controls.Add(this.openFileButton);
        this.Controls.Add(this.prevButton);
        this.Controls.Add(label1);
        this.Controls.Add(this.licenseKeyTextBox);
        this.Controls.Add(this.nextButton);
        this.Name = "LicenseKeyPage";
        this.ResumeLayout(false);
        this.PerformLayout();
      }

      #endregion

      private System.Windows.Forms.Button nextButton;
      private System.Windows.Forms.RichTextBox licenseKeyTextBox;
      private System.Windows.Forms.Button prevButton;
      private System.Windows.Forms.Button openFileButton;
      private System.Windows.Forms.Button copyFromClipboardButton;
      private System.Windows.Forms.ToolTip toolTip;
      private System.Windows.Forms.OpenFileDialog openFileDialog;
    }
  }
