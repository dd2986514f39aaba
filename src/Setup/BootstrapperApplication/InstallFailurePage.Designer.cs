  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    partial class InstallFailurePage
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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallFailurePage));
        this.closeButton = new System.Windows.Forms.Button();
        this.errorMessageLabel = new System.Windows.Forms.Label();
        this.showLogLink = new System.Windows.Forms.LinkLabel();
        this.SuspendLayout();
        // 
        // closeButton
        // 
        resources.ApplyResources(this.closeButton, "closeButton");
        this.closeButton.Name = "closeButton";
        this.closeButton.UseVisualStyleBackColor = true;
        this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
        // 
        // errorMessageLabel
        // 
        resources.ApplyResources(this.errorMessageLabel, "errorMessageLabel");
        this.errorMessageLabel.MaximumSize = new System.Drawing.Size(560, 240);
        this.errorMessageLabel.Name = "errorMessageLabel";
        // 
        // showLogLink
        // 
        resources.ApplyResources(this.showLogLink, "showLogLink");
        this.showLogLink.Name = "showLogLink";
        this.showLogLink.TabStop = true;
        this.showLogLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.showLogLink_LinkClicked);
        // 
        // InstallFailurePage
        // 
        resources.ApplyResources(this, "$this");
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.showLogLink);
        this.Controls.Add(this.errorMessageLabel);
        this.Controls.Add(this.closeButton);
        this.Name = "InstallFailurePage";
        this.ResumeLayout(false);
        this.PerformLayout();
      }

      #endregion

      private System.Windows.Forms.Button closeButton;
      private System.Windows.Forms.Label errorMessageLabel;
      private System.Windows.Forms.LinkLabel showLogLink;
    }
  }
