  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    partial class InstallIntroPage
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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallIntroPage));
        this.licenseTextBox = new System.Windows.Forms.RichTextBox();
        this.installButton = new System.Windows.Forms.Button();
        this.agreeCheckBox = new System.Windows.Forms.CheckBox();
        this.SuspendLayout();
        // 
        // licenseTextBox
        // 
        resources.ApplyResources(this.licenseTextBox, "licenseTextBox");
        this.licenseTextBox.BackColor = System.Drawing.Color.White;
        this.licenseTextBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.licenseTextBox.Name = "licenseTextBox";
        this.licenseTextBox.ReadOnly = true;
        // 
        // installButton
        // 
        resources.ApplyResources(this.installButton, "installButton");
        this.installButton.Name = "installButton";
        this.installButton.UseVisualStyleBackColor = true;
        this.installButton.Click += new System.EventHandler(this.installButton_Click);
        // 
        // agreeCheckBox
        // 
        resources.ApplyResources(this.agreeCheckBox, "agreeCheckBox");
        this.agreeCheckBox.Name = "agreeCheckBox";
        this.agreeCheckBox.UseVisualStyleBackColor = true;
        this.agreeCheckBox.CheckedChanged += new System.EventHandler(this.agreeCheckBox_CheckedChanged);
        // 
        // InstallIntroPage
        // 
        resources.ApplyResources(this, "$this");
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.agreeCheckBox);
        this.Controls.Add(this.installButton);
        this.Controls.Add(this.licenseTextBox);
        this.Name = "InstallIntroPage";
        this.Load += new System.EventHandler(this.InstallIntroPage_Load);
        this.ResumeLayout(false);
        this.PerformLayout();
      }

      #endregion

      private System.Windows.Forms.RichTextBox licenseTextBox;
      private System.Windows.Forms.Button installButton;
      private System.Windows.Forms.CheckBox agreeCheckBox;
    }
  }
