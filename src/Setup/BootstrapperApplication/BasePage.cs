/*
 * Base control for the wizard pages: the wizard form assigns Wizard after creating each page,
 * calls PageActivated and PageDeactivated as it swaps pages into its panel, and copies the page's
 * Text into its header label.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace draraLix.Welding.Setup.BootstrapperApplication
{
    /// <summary>
    /// Base page that exposes a couple convenient properties.
    /// </summary>
    public class BasePage : UserControl
    {
        private System.ComponentModel.IContainer components;

        internal IInstallWizard Wizard { get; set; }

        /// <summary>
        /// Reads through Wizard, so it fails with a null reference until the wizard has assigned
        /// itself to the page.
        /// </summary>
        protected WeldingBootstrapperApplication BootstrapperApplication 
        { 
            get { return this.Wizard.BootstrapperApplication; }
        }

        public BasePage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Made visible and serialized in the designer so each page can store its own title, which
        /// SetPage shows in the form's header label.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                base.Text = value;
            }
        }

        public virtual void PageActivated()
        {
        }

        public virtual void PageDeactivated()
        {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BasePage));
            this.SuspendLayout();
            // 
            // BasePage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Name = "BasePage";
            this.ResumeLayout(false);
        }
    }
}
