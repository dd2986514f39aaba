/*
 * Last page before installing: Previous and Next hand navigation back to the wizard, and Next from
 * this page makes the wizard plan the install.
 */
using System;
using draraLix.Security.Uac;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// Message saying that the installer is ready to install.
    /// </summary>
    public class InstallReadyPage : BasePage
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button nextButton;
        private System.Windows.Forms.Button prevButton;

        public InstallReadyPage()
        {
            this.InitializeComponent();
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            this.Wizard.NextPage();
        }

        private void prevButton_Click(object sender, EventArgs e)
        {
            this.Wizard.PreviousPage();
        }

        private void InstallReadyPage_Load(object sender, EventArgs e)
        {
            // Done on Load, once the button exists, so the Next button that starts the install
            // plan can carry the elevation shield when UacHelper finds elevation is needed.
            UacHelper.SetShieldIconIfElevationNeeded(nextButton);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallReadyPage));
            this.prevButton = new System.Windows.Forms.Button();
            this.nextButton = new System.Windows.Forms.Button();
            System.Windows.Forms.Label label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // prevButton
            // 
            resources.ApplyResources(this.prevButton, "prevButton");
            this.prevButton.Name = "prevButton";
            this.prevButton.UseVisualStyleBackColor = true;
            this.prevButton.Click += new System.EventHandler(this.prevButton_Click);
            // 
            // nextButton
            // 
            resources.ApplyResources(this.nextButton, "nextButton");
            this.nextButton.Name = "nextButton";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
            // 
            // InstallReadyPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(label2);
            this.Controls.Add(this.prevButton);
            this.Controls.Add(this.nextButton);
            this.Name = "InstallReadyPage";
            this.Load += new System.EventHandler(this.InstallReadyPage_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
