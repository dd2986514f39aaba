/*
 * Summary page filled from the bootstrapper's license each time it is activated, so a license
 * changed on an earlier page is shown when the user comes back. It shows the owner, the edition,
 * an edition-specific limit and, for trial licenses, an expiry notice; Previous and Next defer to
 * the wizard for navigation.
 */
using System;
using draraLix.Welding.Licensing;
using draraLix.Welding.Setup.BootstrapperApplication.Resources;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// Control that shows a summary of the entered license.
    /// </summary>
    public class LicenseSummaryPage : BasePage
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button nextButton;
        private System.Windows.Forms.Button prevButton;
        private System.Windows.Forms.Label ownerLabel;
        private System.Windows.Forms.Label maxUsersLabel;
        private System.Windows.Forms.Label trialWarningLabel;
        private System.Windows.Forms.Label trialExpirationDateLabel;
        private System.Windows.Forms.Label trialExpirationTextLabel;
        private System.Windows.Forms.Label editionLabel;
        private System.Windows.Forms.Label label4;

        public LicenseSummaryPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// int.MaxValue means no limit and shows the unlimited text; other values are formatted
        /// with the current culture, e.g. 25 shows as "25".
        /// </summary>
        private string FormatLicenseRestrictionValue(int value)
        {
            if (int.MaxValue == value)
                return Messages.LicenseSummaryPage_UnlimitedUserCount;
            else
                return value.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        public override void PageActivated()
        {
            base.PageActivated();

            this.ownerLabel.Text = this.Wizard.BootstrapperApplication.License.OwnerName;
            // Wpqr licenses are limited by MaxWpqrs and Construct licenses by MaxPatriotUsers; for
            // any other edition the limit caption and value are blanked.
            if (Edition.Wpqr == this.Wizard.BootstrapperApplication.License.Edition)
            {
                this.label4.Text = Messages.LicenseInfoPage_RestrictionLabelText_Wpqr;
                this.maxUsersLabel.Text = this.FormatLicenseRestrictionValue(this.Wizard.BootstrapperApplication.License.MaxWpqrs);
            }
            else if (Edition.Construct == this.Wizard.BootstrapperApplication.License.Edition)
            {
                this.label4.Text = Messages.LicenseInfoPage_RestrictionLabelText_Users;
                this.maxUsersLabel.Text = this.FormatLicenseRestrictionValue(this.Wizard.BootstrapperApplication.License.MaxPatriotUsers);
            }
            else
            {
                
                this.label4.Text = string.Empty;
                this.maxUsersLabel.Text = string.Empty;
            }

            // A trial shows its expiry date in the culture's short date format and names the
            // edition as Profi rather than Trial; other editions hide the three trial labels and
            // show their own enum name.
            if (Edition.Trial == this.Wizard.BootstrapperApplication.License.Edition)
            {
                this.trialWarningLabel.Visible = true;
                this.trialExpirationTextLabel.Visible = true;
                this.trialExpirationDateLabel.Visible = true;
                this.trialExpirationDateLabel.Text = this.Wizard.BootstrapperApplication.License.ValidTo.ToString("d");
                this.editionLabel.Text = Edition.Profi.ToString();
            }
            else
            {
                this.trialWarningLabel.Visible = false;
                this.trialExpirationTextLabel.Visible = false;
                this.trialExpirationDateLabel.Visible = false;
                this.editionLabel.Text = this.Wizard.BootstrapperApplication.License.Edition.ToString();
            }
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            // The wizard decides the next page: the ready page for a local setup, server setup
            // otherwise.
            this.Wizard.NextPage();
        }

        private void prevButton_Click(object sender, EventArgs e)
        {
            this.Wizard.PreviousPage();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseSummaryPage));
            this.label4 = new System.Windows.Forms.Label();
            this.nextButton = new System.Windows.Forms.Button();
            this.prevButton = new System.Windows.Forms.Button();
            this.ownerLabel = new System.Windows.Forms.Label();
            this.maxUsersLabel = new System.Windows.Forms.Label();
            this.trialWarningLabel = new System.Windows.Forms.Label();
            this.trialExpirationDateLabel = new System.Windows.Forms.Label();
            this.trialExpirationTextLabel = new System.Windows.Forms.Label();
            this.editionLabel = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label2 = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // nextButton
            // 
            resources.ApplyResources(this.nextButton, "nextButton");
            this.nextButton.Name = "nextButton";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new System.EventHandler(this.nextButton_Click);
            // 
            // prevButton
            // 
            resources.ApplyResources(this.prevButton, "prevButton");
            this.prevButton.Name = "prevButton";
            this.prevButton.UseVisualStyleBackColor = true;
            this.prevButton.Click += new System.EventHandler(this.prevButton_Click);
            // 
            // ownerLabel
            // 
            resources.ApplyResources(this.ownerLabel, "ownerLabel");
            this.ownerLabel.Name = "ownerLabel";
            // 
            // maxUsersLabel
            // 
            resources.ApplyResources(this.maxUsersLabel, "maxUsersLabel");
            this.maxUsersLabel.Name = "maxUsersLabel";
            // 
            // trialWarningLabel
            // 
            resources.ApplyResources(this.trialWarningLabel, "trialWarningLabel");
            this.trialWarningLabel.ForeColor = System.Drawing.Color.Red;
            this.trialWarningLabel.Name = "trialWarningLabel";
            // 
            // trialExpirationDateLabel
            // 
            resources.ApplyResources(this.trialExpirationDateLabel, "trialExpirationDateLabel");
            this.trialExpirationDateLabel.Name = "trialExpirationDateLabel";
            // 
            // trialExpirationTextLabel
            // 
            resources.ApplyResources(this.trialExpirationTextLabel, "trialExpirationTextLabel");
            this.trialExpirationTextLabel.Name = "trialExpirationTextLabel";
            // 
            // editionLabel
            // 
            resources.ApplyResources(this.editionLabel, "editionLabel");
            this.editionLabel.Name = "editionLabel";
            // 
            // LicenseSummaryPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.editionLabel);
            this.Controls.Add(label3);
            this.Controls.Add(this.trialExpirationDateLabel);
            this.Controls.Add(this.maxUsersLabel);
            this.Controls.Add(this.trialWarningLabel);
            this.Controls.Add(this.label4);
            this.Controls.Add(label2);
            this.Controls.Add(this.ownerLabel);
            this.Controls.Add(this.prevButton);
            this.Controls.Add(this.trialExpirationTextLabel);
            this.Controls.Add(label1);
            this.Controls.Add(this.nextButton);
            this.Name = "LicenseSummaryPage";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
