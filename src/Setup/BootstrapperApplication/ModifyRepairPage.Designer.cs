  namespace draraLix.Welding.Setup.BootstrapperApplication
  {
    partial class ModifyRepairPage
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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModifyRepairPage));
        this.uninstallButton = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // uninstallButton
        // 
        resources.ApplyResources(this.uninstallButton, "uninstallButton");
        this.uninstallButton.Name = "uninstallButton";
        this.uninstallButton.UseVisualStyleBackColor = true;
        this.uninstallButton.Click += new System.EventHandler(this.uninstallButton_Click);
        // 
        // ModifyRepairPage
        // 
        resources.ApplyResources(this, "$this");
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.uninstallButton);
        this.Name = "ModifyRepairPage";
        this.Load += new System.EventHandler(this.ModifyRepairPage_Load);
        this.ResumeLayout(false);
      }

      #endregion

      private System.Windows.Forms.Button uninstallButton;
    }
  }
