/*
 * Shows install progress while the wizard displays this page, updating its labels, progress bar
 * and Cancel button from the bootstrapper's progress, package-begin and cancel events. The
 * subscriptions are added in PageActivated and removed in PageDeactivated, so the handlers only
 * run while the page is current. Engine events may arrive on another thread, so each handler
 * re-invokes itself on the page's thread before touching any control.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using draraLix.Welding.Setup.BootstrapperApplication.Resources;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// Wizard page with a progress bar that is displayed during installation.
    /// </summary>
    public class InstallProgressPage : BasePage
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label progressLabel;
        private System.Windows.Forms.ProgressBar installProgressBar;
        private System.Windows.Forms.Label progressStaticLabel;

        public InstallProgressPage()
        {
            InitializeComponent();
        }

        public override void PageActivated()
        {
            base.PageActivated();

            // Register for events.
            this.BootstrapperApplication.CalculatedProgress += this.BootstrapperApplication_Progress;
            this.BootstrapperApplication.CachePackageBegin += this.BootstrapperApplication_CachePackageBegin;
            this.BootstrapperApplication.ExecutePackageBegin += this.BootstrapperApplication_ExecutePackageBegin;

            // The button is set from the current state before subscribing, so a cancel requested
            // before activation is already reflected; afterwards it follows CanceledChanged.
            this.cancelButton.Enabled = !this.BootstrapperApplication.IsCanceled;
            this.BootstrapperApplication.CanceledChanged += this.BootstrapperApplication_CanceledChanged;
        }

        public override void PageDeactivated()
        {
            base.PageDeactivated();

            // Must mirror every subscription in PageActivated, otherwise a hidden page would keep
            // receiving engine callbacks.
            this.BootstrapperApplication.CalculatedProgress -= this.BootstrapperApplication_Progress;
            this.BootstrapperApplication.CachePackageBegin -= this.BootstrapperApplication_CachePackageBegin;
            this.BootstrapperApplication.ExecutePackageBegin -= this.BootstrapperApplication_ExecutePackageBegin;
            this.BootstrapperApplication.CanceledChanged -= this.BootstrapperApplication_CanceledChanged;
        }

        private void SetProgressLabel(string packageId)
        {
            // The engine calls back on its own thread; controls are changed on the page's.
            if (this.InvokeRequired)
            {
                // Invoke is synchronous, so the engine thread waits here until the label has been
                // updated.
                this.Invoke(new Action(() => this.SetProgressLabel(packageId)));
                return;
            }

            // Stays null, so the label shows the raw package id, when the lookup throws
            // KeyNotFoundException or the package's DisplayName is null; for example an unknown id
            // "PkgA" is shown as "PkgA". An empty DisplayName is shown as empty unless the package
            // is a bundle upgrade.
            string currentPackage = null;

            try
            {
                Package package = this.BootstrapperApplication.Bundle.Packages[packageId];
                if (package != null)
                {
                    currentPackage = package.DisplayName;

                    // Special case rollback of patch packages which don't have display names we can override easily.
                    if (String.IsNullOrEmpty(currentPackage) && PackageType.BundleUpgrade == package.PackageType)
                    {
                        currentPackage = Messages.InstallProgressPage_UpgradePreviousVersion;
                    }
                }
            }
            catch (KeyNotFoundException)
            {
            }

            progressLabel.Text = currentPackage ?? packageId;
            // Made visible on the first package that starts, whether it is being cached or
            // executed.
            this.progressStaticLabel.Visible = true;
            this.installProgressBar.Visible = true;
        }

        private void BootstrapperApplication_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            this.SetProgressLabel(e.PackageId);
        }

        private void BootstrapperApplication_CachePackageBegin(object sender, CachePackageBeginEventArgs e)
        {
            this.SetProgressLabel(e.PackageId);
        }

        private void BootstrapperApplication_Progress(object sender, ProgressEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => this.BootstrapperApplication_Progress(sender, e)));
                return;
            }

            // The engine's overall percentage goes straight into the bar, and the first progress
            // event also makes the bar visible.
            this.installProgressBar.Value = e.OverallPercentage;
            this.installProgressBar.Visible = true;
        }

        private void BootstrapperApplication_CanceledChanged(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => this.BootstrapperApplication_CanceledChanged(sender, e)));
                return;
            }

            this.cancelButton.Enabled = !this.BootstrapperApplication.IsCanceled;
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Closes the form instead of cancelling directly; the form's closing handler decides
            // whether to ask the user and cancel the engine.
            this.Wizard.Close();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallProgressPage));
            this.progressStaticLabel = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.progressLabel = new System.Windows.Forms.Label();
            this.installProgressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // progressStaticLabel
            // 
            resources.ApplyResources(this.progressStaticLabel, "progressStaticLabel");
            this.progressStaticLabel.Name = "progressStaticLabel";
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // progressLabel
            // 
            resources.ApplyResources(this.progressLabel, "progressLabel");
            this.progressLabel.Name = "progressLabel";
            // 
            // installProgressBar
            // 
            resources.ApplyResources(this.installProgressBar, "installProgressBar");
            this.installProgressBar.Name = "installProgressBar";
            // 
            // InstallProgressPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.installProgressBar);
            this.Controls.Add(this.progressLabel);
            this.Controls.Add(this.progressStaticLabel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cancelButton);
            this.Name = "InstallProgressPage";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
