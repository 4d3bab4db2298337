using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using prisaTix.Command;
using prisaTix.Command.RegistryHandler;

namespace PrisaTix.Tools.AgentConfig
{
    /// <summary>
    /// The agent configuration wizard.
    /// </summary>
    public class ConfigWizard : System.Windows.Forms.Form
    {
        /// <summary>
        /// Values passed to ShowConfigWizardPage to pick a step; any other value matches no case
        /// and shows nothing.
        /// </summary>
        public const short CONFIG_WIZARD_PAGE_1 = 0;
        public const short CONFIG_WIZARD_PAGE_2 = 1;

        public const string ANY_PATH = "<any>";

        private System.ComponentModel.Container components;
        private AgentEntry _newAgentEntry;
        private string mostUsedHostName = "localhost";

        private ConfigWizardPage1 configWizardPage1;
        private ConfigWizardPage2 configWizardPage2;
        
        IDtRegistry local_machine;

        #region Properties
        /// <summary>
        /// Read by page 2 when it is created or refreshed, so it must be set before switching to
        /// the second step.
        /// </summary>
        public AgentEntry NewAgentEntry
        {
            get { return _newAgentEntry; }
            set { _newAgentEntry = value; }
        }

        public string MostUsedHostName
        {
            get { return mostUsedHostName; }
            set { mostUsedHostName = value; }
        }

        public IDtRegistry Local_Machine
        {
            get { return local_machine; }
        }
        #endregion

        /// <summary>
        /// Creates a new Config Wizard 
        /// </summary>
        public ConfigWizard(IDtRegistry local_machine)
        {
            InitializeComponent();
            // Stored after InitializeComponent but before page 1 is built, so the page can reach
            // Local_Machine from its constructor.
            this.local_machine = local_machine;

            // create the first page
            configWizardPage1 = new ConfigWizardPage1(this);
            configWizardPage1.Dock = DockStyle.Fill;
            this.Controls.Add(configWizardPage1);
        }
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only on an explicit dispose: the finalizer must not call into child controls.
                configWizardPage1.HideConfigWizardPage1();
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigWizard));
            this.SuspendLayout();
            // 
            // ConfigWizard
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(704, 502);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(700, 540);
            this.Name = "ConfigWizard";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Create .NET Agent Configuration";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.ConfigWizard_Closing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ConfigWizard_KeyDown);
            this.ResumeLayout(false);

        }

        #region Event handling
        public void CloseConfigWizard(object sender, System.EventArgs e)
        {
            configWizardPage1.HideConfigWizardPage1();
        }

        /// <summary>
        /// Displays the chosen page
        /// </summary>
        /// <param name="wizardPage">The wizard page that shall be displayed</param>
        /// <param name="wasDialogJustOpened">true if the dialog has just been opened, otherwise false</param>
        public void ShowConfigWizardPage(short wizardPage, bool wasDialogJustOpened)
        {
            switch(wizardPage)
            {
                case CONFIG_WIZARD_PAGE_1:
                    // hide page 2 if it has already been created
                    if (configWizardPage2 != null)
                        configWizardPage2.HideConfigWizardPage2();
                    configWizardPage1.ShowConfigWizardPage1(wasDialogJustOpened);
                    break;
                case CONFIG_WIZARD_PAGE_2:

                    // Page 2 is built lazily on first use and then reused; later visits only
                    // refresh its text boxes from NewAgentEntry.
                    if (configWizardPage2 == null) {                                
                        configWizardPage2 = new ConfigWizardPage2(this, NewAgentEntry);
                        configWizardPage2.Dock = DockStyle.Fill;
                        this.Controls.Add(configWizardPage2);
                    } else {
                        configWizardPage2.UpdateProcessPropertyTextBoxes(NewAgentEntry);
                    }

                    // Opening straight on step 2 means an existing entry is being edited, so there
                    // is no first step to go back to.
                    if (wasDialogJustOpened) {
                        // disable back button when the dialog opens directly on the second step
                        this.EnableBackButtonOfPage2(false);
                        this.Text = "Edit .NET Agent Configuration";
                    }

                    // Page 1 is hidden before page 2 is shown because both are docked to fill the
                    // same form.
                    configWizardPage1.HideConfigWizardPage1();
                    configWizardPage2.ShowConfigWizardPage2(wasDialogJustOpened);
                    break;
            }
        }

        public void EnableBackButtonOfPage2(bool enable)
        {
            // Does nothing until page 2 exists; before the first switch to step 2 the call has no
            // effect.
            if (configWizardPage2 != null)
                configWizardPage2.EnableBackButton = enable;
        }

        private void ConfigWizard_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // close opened sub dialogs
            CloseConfigWizard(null, null);
        }

        /// <summary>
        /// Main dialog key event handler to process ESC
        /// </summary>
        private void ConfigWizard_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // KeyPreview is set on the form, so Escape reaches this handler even when a child
            // control has focus.
            if (e.KeyCode.Equals(Keys.Escape))
            {
                // close opened sub dialogs
                CloseConfigWizard(null, null);
                // close the main dialog
                this.Close();
            }
        }
        #endregion
    }
}
