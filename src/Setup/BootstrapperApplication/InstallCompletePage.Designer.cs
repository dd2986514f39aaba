  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    partial class InstallCompletePage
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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallCompletePage));
        this.closeButton = new System.Windows.Forms.Button();
        this.messageLabel = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // closeButton
        // 
        resources.ApplyResources(this.closeButton, "closeButton");
        this.closeButton.Name = "closeButton";
        this.closeButton.UseVisualStyleBackColor = true;
        this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
        // 
        // messageLabel
        // 
        resources.ApplyResources(this.messageLabel, "messageLabel");
        this.messageLabel.Name = "messageLabel";
        // 
        // InstallCompletePage
        // 
        resources.ApplyResources(this, "$this");
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.messageLabel);
        this.Controls.Add(this.closeButton);
        this.Name = "InstallCompletePage";
        this.ResumeLayout(false);
        this.PerformLayout();
      }

      #endregion

      private System.Windows.Forms.Button closeButton;
      private System.Windows.Forms.Label messageLabel;
    }
  }
