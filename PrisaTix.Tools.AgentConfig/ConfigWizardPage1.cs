/*
 * Provides the first page of a configuration wizard. On this page the user picks a target process,
 * either from a live process list or by browsing to an executable, and the choice is stored as a
 * new agent entry on the owning wizard. ShowConfigWizardPage1 subscribes to the shared
 * ProcessListModel events, fills the list from the model's cache and, on first open, starts a
 * background refresh; HideConfigWizardPage1 unsubscribes again. Model events may be raised off the
 * UI thread, so every list and progress-bar update is wrapped in a delegate and passed to
 * DispatchInvoke. The radio buttons, the list selection and the path text decide whether Next is
 * enabled, and btCreate_Click splits the chosen path before moving to page 2.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Security.Principal;
using System.Security;
using System.Management;

namespace PrisaTix.Tools.AgentConfig
{
    public class ConfigWizardPage1 : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Parameterless delegate type for the anonymous UI blocks that the model event handlers
        /// hand to DispatchInvoke.
        /// </summary>
        delegate void MyDelegate();

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox cbShowAllProcesses;
        private System.Windows.Forms.RadioButton rbDotNetProcess;
        private System.Windows.Forms.ListView lvProcesses;
        private System.Windows.Forms.TextBox tbExecutable;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btSelect;
        private System.Windows.Forms.RadioButton rbBrowseFileSystem;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.PictureBox headerPicBox;
        private System.Windows.Forms.Button btCreate;
        private System.Windows.Forms.Button button1;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Owning wizard. It supplies NewAgentEntry and Local_Machine, receives the new entry built
        /// in btCreate_Click, and performs the page switch.
        /// </summary>
        private ConfigWizard configWizard;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.Label alertIcon;
        private System.Windows.Forms.Label labDescription;
        private System.Windows.Forms.Label labShowAllProcessesHint;
        private System.Windows.Forms.Button butRefreshProcesses;
        private System.Windows.Forms.ToolTip refreshProcessesToolTip;
		private System.Windows.Forms.ProgressBar pbRefreshProcesses;
        /// <summary>
        /// Restored into labDescription whenever a selection or path is valid again, replacing the
        /// warning texts set by the handlers.
        /// </summary>
        private string DEFAULT_LABDESCRIPTION_TEXT = "Select the process for the Prisatix .NET Agent configuration.";

        public ConfigWizardPage1(ConfigWizard configWizard)
        {
            this.configWizard = configWizard;

            // ShowItemToolTips is set after InitializeComponent because lvProcesses only exists
            // once the designer code has created it.
            InitializeComponent();
            
            this.lvProcesses.ShowItemToolTips = true;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer-built layout. rbDotNetProcess starts checked while tbExecutable, label2 and
        /// btSelect start disabled, so the page opens in list mode. The progress bar and the hint
        /// label start hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigWizardPage1));
			this.panel1 = new System.Windows.Forms.Panel();
			this.pbRefreshProcesses = new System.Windows.Forms.ProgressBar();
			this.butRefreshProcesses = new System.Windows.Forms.Button();
			this.labShowAllProcessesHint = new System.Windows.Forms.Label();
			this.cbShowAllProcesses = new System.Windows.Forms.CheckBox();
			this.rbDotNetProcess = new System.Windows.Forms.RadioButton();
			this.lvProcesses = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.tbExecutable = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.btSelect = new System.Windows.Forms.Button();
			this.rbBrowseFileSystem = new System.Windows.Forms.RadioButton();
			this.labDescription = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.headerPicBox = new System.Windows.Forms.PictureBox();
			this.btCreate = new System.Windows.Forms.Button();
			this.button1 = new System.Windows.Forms.Button();
			this.btCancel = new System.Windows.Forms.Button();
			this.alertIcon = new System.Windows.Forms.Label();
			this.refreshProcessesToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.headerPicBox)).BeginInit();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.pbRefreshProcesses);
			this.panel1.Controls.Add(this.butRefreshProcesses);
			this.panel1.Controls.Add(this.labShowAllProcessesHint);
			this.panel1.Controls.Add(this.cbShowAllProcesses);
			this.panel1.Controls.Add(this.rbDotNetProcess);
			this.panel1.Controls.Add(this.lvProcesses);
			this.panel1.Controls.Add(this.tbExecutable);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.btSelect);
			this.panel1.Controls.Add(this.rbBrowseFileSystem);
			this.panel1.Location = new System.Drawing.Point(-1, 66);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(717, 449);
			this.panel1.TabIndex = 45;
			// 
			// pbRefreshProcesses
			// 
			this.pbRefreshProcesses.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.pbRefreshProcesses.Location = new System.Drawing.Point(538, 334);
			this.pbRefreshProcesses.Name = "pbRefreshProcesses";
			this.pbRefreshProcesses.Size = new System.Drawing.Size(129, 22);
			this.pbRefreshProcesses.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this.pbRefreshProcesses.TabIndex = 9;
			this.pbRefreshProcesses.Visible = false;
			// 
			// butRefreshProcesses
			// 
			this.butRefreshProcesses.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.butRefreshProcesses.Image = ((System.Drawing.Image)(resources.GetObject("butRefreshProcesses.Image")));
			this.butRefreshProcesses.Location = new System.Drawing.Point(674, 332);
			this.butRefreshProcesses.Name = "butRefreshProcesses";
			this.butRefreshProcesses.Size = new System.Drawing.Size(25, 25);
			this.butRefreshProcesses.TabIndex = 8;
			this.butRefreshProcesses.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.refreshProcessesToolTip.SetToolTip(this.butRefreshProcesses, "Refresh the list of current processes");
			this.butRefreshProcesses.Click += new System.EventHandler(this.butRefreshProcesses_Click);
			// 
			// labShowAllProcessesHint
			// 
			this.labShowAllProcessesHint.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.labShowAllProcessesHint.Location = new System.Drawing.Point(204, 338);
			this.labShowAllProcessesHint.Name = "labShowAllProcessesHint";
			this.labShowAllProcessesHint.Size = new System.Drawing.Size(224, 16);
			this.labShowAllProcessesHint.TabIndex = 6;
			this.labShowAllProcessesHint.Text = "(agent status might be unavailable)";
			this.labShowAllProcessesHint.Visible = false;
			// 
			// cbShowAllProcesses
			// 
			this.cbShowAllProcesses.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbShowAllProcesses.Location = new System.Drawing.Point(48, 337);
			this.cbShowAllProcesses.Name = "cbShowAllProcesses";
			this.cbShowAllProcesses.Size = new System.Drawing.Size(168, 16);
			this.cbShowAllProcesses.TabIndex = 2;
			this.cbShowAllProcesses.Text = "Include non-.NET Processes";
			this.cbShowAllProcesses.CheckedChanged += new System.EventHandler(this.cbShowAllProcesses_CheckedChanged);
			// 
			// rbDotNetProcess
			// 
			this.rbDotNetProcess.Checked = true;
			this.rbDotNetProcess.Location = new System.Drawing.Point(16, 22);
			this.rbDotNetProcess.Name = "rbDotNetProcess";
			this.rbDotNetProcess.Size = new System.Drawing.Size(672, 24);
			this.rbDotNetProcess.TabIndex = 0;
			this.rbDotNetProcess.TabStop = true;
			this.rbDotNetProcess.Text = "Pick currently running .NET process";
			this.rbDotNetProcess.CheckedChanged += new System.EventHandler(this.rbDotNetProcess_CheckedChanged);
			// 
			// lvProcesses
			// 
			this.lvProcesses.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
			this.lvProcesses.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
			this.lvProcesses.FullRowSelect = true;
			this.lvProcesses.GridLines = true;
			this.lvProcesses.HideSelection = false;
			this.lvProcesses.Location = new System.Drawing.Point(48, 54);
			this.lvProcesses.MultiSelect = false;
			this.lvProcesses.Name = "lvProcesses";
			this.lvProcesses.Size = new System.Drawing.Size(651, 275);
			this.lvProcesses.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.lvProcesses.TabIndex = 1;
			this.lvProcesses.UseCompatibleStateImageBehavior = false;
			this.lvProcesses.View = System.Windows.Forms.View.Details;
			this.lvProcesses.SelectedIndexChanged += new System.EventHandler(this.lvProcesses_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Process";
			this.columnHeader1.Width = 150;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Command line";
			this.columnHeader2.Width = 300;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "User";
			this.columnHeader3.Width = 136;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "PID";
			this.columnHeader4.Width = 50;
			// 
			// tbExecutable
			// 
			this.tbExecutable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
							| System.Windows.Forms.AnchorStyles.Right)));
			this.tbExecutable.Enabled = false;
			this.tbExecutable.Location = new System.Drawing.Point(136, 401);
			this.tbExecutable.Name = "tbExecutable";
			this.tbExecutable.Size = new System.Drawing.Size(523, 20);
			this.tbExecutable.TabIndex = 4;
			this.tbExecutable.TextChanged += new System.EventHandler(this.tbExecutable_TextChanged);
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label2.Enabled = false;
			this.label2.Location = new System.Drawing.Point(48, 401);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 13);
			this.label2.TabIndex = 2;
			this.label2.Text = "Process:";
			// 
			// btSelect
			// 
			this.btSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btSelect.Enabled = false;
			this.btSelect.Location = new System.Drawing.Point(667, 401);
			this.btSelect.Name = "btSelect";
			this.btSelect.Size = new System.Drawing.Size(32, 21);
			this.btSelect.TabIndex = 5;
			this.btSelect.Text = "...";
			this.btSelect.Click += new System.EventHandler(this.btSelect_Click);
			// 
			// rbBrowseFileSystem
			// 
			this.rbBrowseFileSystem.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.rbBrowseFileSystem.Location = new System.Drawing.Point(16, 369);
			this.rbBrowseFileSystem.Name = "rbBrowseFileSystem";
			this.rbBrowseFileSystem.Size = new System.Drawing.Size(664, 24);
			this.rbBrowseFileSystem.TabIndex = 3;
			this.rbBrowseFileSystem.Text = "Browse file system";
			// 
			// labDescription
			// 
			this.labDescription.BackColor = System.Drawing.Color.White;
			this.labDescription.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labDescription.Location = new System.Drawing.Point(48, 35);
			this.labDescription.Name = "labDescription";
			this.labDescription.Size = new System.Drawing.Size(568, 21);
			this.labDescription.TabIndex = 43;
			this.labDescription.Text = "Select the process for the Prisatix .NET Agent configuration.";
			// 
			// label5
			// 
			this.label5.BackColor = System.Drawing.Color.White;
			this.label5.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label5.Location = new System.Drawing.Point(18, 17);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(224, 18);
			this.label5.TabIndex = 40;
			this.label5.Text = "Select Process";
			// 
			// label6
			// 
			this.label6.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
							| System.Windows.Forms.AnchorStyles.Right)));
			this.label6.BackColor = System.Drawing.Color.White;
			this.label6.Location = new System.Drawing.Point(-4, 0);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(651, 66);
			this.label6.TabIndex = 42;
			// 
			// headerPicBox
			// 
			this.headerPicBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.headerPicBox.Image = ((System.Drawing.Image)(resources.GetObject("headerPicBox.Image")));
			this.headerPicBox.Location = new System.Drawing.Point(647, 0);
			this.headerPicBox.Name = "headerPicBox";
			this.headerPicBox.Size = new System.Drawing.Size(72, 72);
			this.headerPicBox.TabIndex = 41;
			this.headerPicBox.TabStop = false;
			// 
			// btCreate
			// 
			this.btCreate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btCreate.Location = new System.Drawing.Point(539, 528);
			this.btCreate.Name = "btCreate";
			this.btCreate.Size = new System.Drawing.Size(77, 25);
			this.btCreate.TabIndex = 7;
			this.btCreate.Text = "&Next >";
			this.btCreate.Click += new System.EventHandler(this.btCreate_Click);
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.Enabled = false;
			this.button1.Location = new System.Drawing.Point(451, 528);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(77, 25);
			this.button1.TabIndex = 6;
			this.button1.Text = "< &Back";
			// 
			// btCancel
			// 
			this.btCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btCancel.Location = new System.Drawing.Point(627, 528);
			this.btCancel.Name = "btCancel";
			this.btCancel.Size = new System.Drawing.Size(77, 25);
			this.btCancel.TabIndex = 8;
			this.btCancel.Text = "&Cancel";
			// 
			// alertIcon
			// 
			this.alertIcon.BackColor = System.Drawing.Color.White;
			this.alertIcon.Image = ((System.Drawing.Image)(resources.GetObject("alertIcon.Image")));
			this.alertIcon.Location = new System.Drawing.Point(31, 34);
			this.alertIcon.Name = "alertIcon";
			this.alertIcon.Size = new System.Drawing.Size(16, 16);
			this.alertIcon.TabIndex = 47;
			this.alertIcon.Visible = false;
			// 
			// ConfigWizardPage1
			// 
			this.Controls.Add(this.alertIcon);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.labDescription);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.headerPicBox);
			this.Controls.Add(this.btCreate);
			this.Controls.Add(this.btCancel);
			this.Controls.Add(this.button1);
			this.MinimumSize = new System.Drawing.Size(680, 358);
			this.Name = "ConfigWizardPage1";
			this.Size = new System.Drawing.Size(715, 564);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.headerPicBox)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// wasDialogJustOpened chooses between starting a fresh background refresh and restoring
        /// the selection the user made before returning from a later page. The page is ignored once
        /// disposed, and Next always starts disabled until a handler re-enables it.
        /// </summary>
        public void ShowConfigWizardPage1(bool wasDialogJustOpened)
        {
            if (!this.IsDisposed)
            {
                this.Visible = true;

                if (btCreate != null && !btCreate.IsDisposed)
                {
                    btCreate.Enabled = false;
                }

                if (lvProcesses != null && !lvProcesses.IsDisposed)
                {
                    // Subscriptions are added on every show and removed in HideConfigWizardPage1,
                    // so the two calls have to stay paired to avoid duplicate handlers.
                    AddProcessListModelEvents();

                    // The cached list is shown at once, so the page is not empty while a refresh
                    // runs in the background.
                    BuildProcessListFromCache();

                    if (wasDialogJustOpened)
                    {
                        // process list is refreshed in background
                        ProcessListModel.Instance.RefreshCurrentProcesses();
                    }
                    else
                    {
                        // Records whether a list row ends up selected. If none is, the page falls
                        // back to browse mode with the stored path.
                        bool someProcessInListIsSelected = false;

                        if (lvProcesses.Items != null && lvProcesses.Items.Count > 0)
                        {
                            if (lvProcesses.SelectedItems != null && lvProcesses.SelectedItems.Count > 0)
                            {
                                // keep current selection
                                someProcessInListIsSelected = true;
                            }
                            else
                            {
                                foreach (ListViewItem lvi in lvProcesses.Items)
                                {
                                    ProcessInfo pi = (ProcessInfo)lvi.Tag;

                                    // A row matches only when both its full executable path
                                    // (folder + "\\" + file name) and its command-line column
                                    // equal the stored entry. For example, Path "C:\App" with Proc
                                    // "a.exe" matches an execPath of "C:\App\a.exe" only if the
                                    // command lines are also equal.
                                    if (pi != null && pi.execPath != null && pi.execPath.Equals(configWizard.NewAgentEntry.Path + "\\" + configWizard.NewAgentEntry.Proc) && lvi.SubItems[1].Text.Equals(configWizard.NewAgentEntry.CommandLine))
                                    {
                                        // select process that user has just worked with
                                        lvi.Selected = true;
                                        someProcessInListIsSelected = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (!someProcessInListIsSelected)
                        {
                            // display the information that the user has explicitly chosen on the next page
                            if (rbBrowseFileSystem != null)
                            {
                                // Both radio buttons sit in panel1, so checking this one clears
                                // rbDotNetProcess and raises its CheckedChanged, which switches
                                // the page to browse mode.
                                rbBrowseFileSystem.Checked = true;
                            }
                            if (tbExecutable != null)
                            {
                                // Writing the text raises tbExecutable_TextChanged, which checks
                                // the rebuilt path and updates Next and the warning icon.
                                tbExecutable.Text = configWizard.NewAgentEntry.Path + "\\" + configWizard.NewAgentEntry.Proc;
                            }
                        }
                    }
                }

                // Called directly so that the enabled states, colours and Next button match the
                // current radio choice even when no CheckedChanged event fired during this call.
                rbDotNetProcess_CheckedChanged(null, null);
            }
        }

        /// <summary>
        /// Events are removed before the page is hidden, so background refresh results no longer
        /// reach this control's list. They are removed even if the control is already disposed.
        /// </summary>
        public void HideConfigWizardPage1()
        {
            RemoveProcessListModelEvents();

            if (!this.IsDisposed)
            {
                this.Visible = false;
            }
        }

        /// <summary>
        /// Next is enabled only when the list is active, a row is selected, and a file exists at
        /// the directory of the row's execPath combined with its process name. Any other outcome
        /// shows the access warning and the alert icon.
        /// </summary>
        private void lvProcesses_SelectedIndexChanged(object sender, System.EventArgs e)
        {
			if (lvProcesses.Enabled && lvProcesses.SelectedItems != null && lvProcesses.SelectedItems.Count > 0)
            {
                bool buttonEnabled = false;
                try
                {
                    ProcessInfo p = (ProcessInfo)lvProcesses.SelectedItems[0].Tag;
                    // For example, an execPath of "C:\App\a.exe" and a name of "a.exe" check
                    // "C:\App\a.exe". An exception thrown here leaves buttonEnabled false.
                    bool executableExists = File.Exists(Path.GetDirectoryName(p.execPath) + "\\" + p.name);

                    // The conditions here repeat those of the enclosing if, so within this branch
                    // the result equals executableExists.
                    buttonEnabled = (!lvProcesses.Enabled
						|| lvProcesses.SelectedItems == null
						|| lvProcesses.SelectedItems.Count <= 0) ? false : executableExists;
                }
                catch (Exception)
                {
                    // seems that we have no read access to the remote filesystem..
                    // in this case it seems not possible to get more information about process
                }

                if (buttonEnabled)
                {
                    this.labDescription.Text = DEFAULT_LABDESCRIPTION_TEXT;
                }
                else
                {
                    this.labDescription.Text = "Could not get path of executable. Perhaps you don't have enough rights to access the process details.";
                }

                btCreate.Enabled = buttonEnabled;
                this.alertIcon.Visible = !buttonEnabled;
            }
            else
            {
                // When the list is disabled or has no selection, Next stays off but no warning is
                // shown.
                this.btCreate.Enabled = false;
                this.alertIcon.Visible = false;
                this.labDescription.Text = DEFAULT_LABDESCRIPTION_TEXT;
            }
        }

        /// <summary>
        /// Splits at the last backslash into folder and file name. For example, "C:\App\a.exe"
        /// becomes { "C:\App", "a.exe" }. Null input or a path without a backslash yields null.
        /// </summary>
        private string[] splitProcessPath(string processPath)
        {
            if (processPath != null)
            {
                int index = processPath.LastIndexOf("\\");
                if (index >= 0 && index < processPath.Length)
                {
                    string path = processPath.Substring(0, index);
                    string proc = processPath.Substring(index + 1, processPath.Length - index - 1);
                    return new string[] { path, proc };
                }
            }
            return null;
        }

        /// <summary>
        /// The path is valid if the box is empty, names an existing file, or is a "&lt;any&gt;"
        /// wildcard: "&lt;any&gt;" followed by a backslash and at least one more character. So
        /// "&lt;any&gt;\a" passes while "&lt;any&gt;\" does not.
        /// </summary>
        private void tbExecutable_TextChanged(object sender, System.EventArgs e)
        {
            bool buttonEnabled = tbExecutable.Text.Length == 0 || File.Exists(tbExecutable.Text) || 
                 (tbExecutable.Text.StartsWith("<any>") && tbExecutable.Text.Length > "<any>".Length + 1 && tbExecutable.Text["<any>".Length] == '\\');
            // A path containing "garvelia" anywhere, in a folder or a file name, blocks Next even
            // when the file exists. The match is case-sensitive.
            bool prisatixCommandLinePathSelected = tbExecutable.Text.IndexOf("garvelia") >= 0;
            // Set only when the path is valid and allowed; only then are the default text and a
            // hidden icon restored here.
            bool showOriginalDescription = false;
            if (!buttonEnabled)
            {
                this.labDescription.Text = "File not found.";                
            }
            else 
            {
                if (prisatixCommandLinePathSelected)
                {
                    this.labDescription.Text = ".Net Agent Configuration Tool cannot be injected.";
                }
                else 
                {
                    showOriginalDescription = true;
                }
            }

            if (showOriginalDescription)
            {
                this.labDescription.Text = DEFAULT_LABDESCRIPTION_TEXT;
                alertIcon.Visible = false;
            }

            // Next also requires non-empty text and an enabled textbox. An empty box therefore
            // counts as valid for the message but still keeps Next off.
            btCreate.Enabled = tbExecutable.Text.Length > 0 && tbExecutable.Enabled
                && buttonEnabled != false 
                && !prisatixCommandLinePathSelected;
            // The alert icon shows only for non-empty text that failed a check. An empty box shows
            // no icon.
            alertIcon.Visible = tbExecutable.Text.Length > 0 && !btCreate.Enabled; 
        }

        /// <summary>
        /// The checkbox changes the filter in IsProcessDisplayable, so the list is rebuilt. Any
        /// refresh in progress is aborted first, the cache is redisplayed with the new filter, and
        /// then a new background refresh starts.
        /// </summary>
        private void cbShowAllProcesses_CheckedChanged(object sender, System.EventArgs e)
        {
            labShowAllProcessesHint.Visible = cbShowAllProcesses.Checked;
            // Places the hint directly to the right of the checkbox, whatever the checkbox's
            // width.
            labShowAllProcessesHint.Left = cbShowAllProcesses.Left + cbShowAllProcesses.Width;

            // Next is disabled because the rebuild may drop the selected row.
            btCreate.Enabled = false;

            // refresh process list
            ProcessListModel.Instance.AbortRefreshCurrentProcesses();
            BuildProcessListFromCache();
            ProcessListModel.Instance.RefreshCurrentProcesses();
        }

        /// <summary>
        /// Switches between list mode and browse mode. It enables one group of inputs and disables
        /// the other, then re-runs the matching validation handler so that Next and the messages
        /// reflect the newly active input.
        /// </summary>
        private void rbDotNetProcess_CheckedChanged(object sender, System.EventArgs e)
        {
            lvProcesses.Enabled = rbDotNetProcess.Checked;
            cbShowAllProcesses.Enabled = rbDotNetProcess.Checked;
            labShowAllProcessesHint.Enabled = rbDotNetProcess.Checked;
            tbExecutable.Enabled = !rbDotNetProcess.Checked;
            label2.Enabled = !rbDotNetProcess.Checked;
            btSelect.Enabled = !rbDotNetProcess.Checked;
            if (rbDotNetProcess.Checked)
            {
                // The list takes the textbox's background colour while active and the button's
                // colour while inactive, which shows visually which input is in use.
                lvProcesses.BackColor = this.tbExecutable.BackColor;
                lvProcesses.HideSelection = false;
                if (lvProcesses.SelectedItems != null && lvProcesses.SelectedItems.Count > 0)
                {                    
                    // Focus is moved to the list and the first selected row is re-marked as
                    // selected and focused, so the existing selection stays highlighted when list
                    // mode is chosen again.
                    lvProcesses.Focus();
                    ListViewItem firstSelectedItem = lvProcesses.SelectedItems[0];
                    firstSelectedItem.Selected = true;
                    firstSelectedItem.Focused = true;
                    lvProcesses.Focus();
                        
                }
                lvProcesses_SelectedIndexChanged(null, null);
            }
            else
            {
                lvProcesses.BackColor = this.btCreate.BackColor;
                alertIcon.Visible = false;
                labDescription.Text = DEFAULT_LABDESCRIPTION_TEXT;
                tbExecutable_TextChanged(null,null);
            }
        }

        private void btSelect_Click(object sender, System.EventArgs e)
        {
            // The chosen file is rebuilt as folder + "\\" + file name. Checking rbBrowseFileSystem
            // then switches the page into browse mode.
            OpenFileDialog fdlg = new OpenFileDialog();

            fdlg.Title = "Select process executable";
            fdlg.Filter = "exe files (*.exe)|*.exe|All files (*.*)|*.*";
            fdlg.FilterIndex = 0;
                
            if( fdlg.ShowDialog() == DialogResult.OK )
            {
                // Setting the text raises tbExecutable_TextChanged, which validates the chosen
                // file.
                this.tbExecutable.Text = Path.GetDirectoryName(fdlg.FileName) + "\\" + Path.GetFileName(fdlg.FileName);
                rbBrowseFileSystem.Checked = true;
            }
            // The dialog is disposed on both OK and cancel.
            fdlg.Dispose();
        }

        /// <summary>
        /// Collects a path and command line from the active input, splits the path, stores a new
        /// active, dirty AgentEntry with a null setting on the wizard, and opens page 2. Any
        /// exception is reported in a message box and the page stays open.
        /// </summary>
        private void btCreate_Click(object sender, System.EventArgs e)
        {
            try
            {
                string path = String.Empty;
                string proc = String.Empty;
                string cmdLn = String.Empty;

                if (rbDotNetProcess.Checked)
                {
					if(lvProcesses.SelectedItems != null && lvProcesses.SelectedItems.Count > 0)
                    {
                        ListViewItem selItemProc = lvProcesses.SelectedItems[0];
                        if (selItemProc.Tag != null)
                        {
                            ProcessInfo p = (ProcessInfo)lvProcesses.SelectedItems[0].Tag;
                            path = p.execPath;
                            // proc is replaced below by the file-name part of the path, so the row
                            // text does not reach the entry.
                            proc = selItemProc.Text;
                            cmdLn = p.cmdLine;
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, "No process selected!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        btCreate.Enabled = false;
                        return;
                    }
                }
                else
                {
                    path = tbExecutable.Text;
                    proc = tbExecutable.Text;
                    if (configWizard.NewAgentEntry != null)
                    {
                        // In browse mode there is no command-line column, so the command line kept
                        // on the wizard's existing entry is reused.
                        cmdLn = configWizard.NewAgentEntry.CommandLine;
                    }
                }
                
				// Both '\\' and '/' count as separators. For example, "C:\App\a.exe" becomes path
				// "C:\App" and proc "a.exe", and "<any>\a.exe" becomes path "<any>" and proc
				// "a.exe".
				int separator = path.LastIndexOfAny(new char[]{'\\', '/'});
				if(separator < 0)
				{
					// A path with no separator, such as "a.exe", is treated as a bare file name
					// and gets "<any>" as its folder.
					proc = path;
					path = "<any>";
				}
				else
				{
					proc = path.Substring(separator + 1, path.Length - separator - 1);
					path = path.Substring(0, separator);
				}

                configWizard.NewAgentEntry = new AgentEntry(path, proc, cmdLn, configWizard.Local_Machine);
                configWizard.NewAgentEntry.Active = true;
                configWizard.NewAgentEntry.Setting = null;
                configWizard.NewAgentEntry.Dirty = true;

                configWizard.ShowConfigWizardPage(ConfigWizard.CONFIG_WIZARD_PAGE_2, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error while retrieving detailed process information:\n" + ex.Message, "Create Process Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Any running refresh is aborted first, so a new refresh starts from the beginning.
        /// </summary>
        private void butRefreshProcesses_Click(object sender, EventArgs e)
        {
            ProcessListModel.Instance.AbortRefreshCurrentProcesses();

            // process list is refreshed in background
            ProcessListModel.Instance.RefreshCurrentProcesses();
        }

        #region eventhandling stuff for process list refreshing

        /// <summary>
        /// Resets the bar to 0 and shows it when a refresh begins.
        /// </summary>
        private void HandleRefreshProcessesStarted(object o, object voidd)
        {
            MyDelegate del =
                delegate()
                {
                    pbRefreshProcesses.Value = 0;
                    pbRefreshProcesses.Visible = true;
                };

            DispatchInvoke(del);
        }

        private void HandleRefreshProcessesProgressChanged(object src, ProcessListModel.IntEventArg progress)
        {
            MyDelegate del =
                delegate()
                {
                    // A progress value of 100 also hides the bar, so it disappears even if the
                    // finished event arrives later.
                    pbRefreshProcesses.Value = progress.Int;
                    if (progress.Int == 100)
                    {
                        pbRefreshProcesses.Visible = false;
                    }
                };

            DispatchInvoke(del);
        }

        private void HandleRefreshProcessesFinished(object src, object voidd)
        {
            MyDelegate del =
                delegate()
                {
                    pbRefreshProcesses.Visible = false;
                    // The end of a refresh also re-enables the back button of page 2 on the
                    // wizard.
                    configWizard.EnableBackButtonOfPage2(true);
                };

            DispatchInvoke(del);
        }

        /// <summary>
        /// The filter runs on the raising thread before dispatch, so rows that will not be shown
        /// never reach the UI queue.
        /// </summary>
        private void HandleProcessAdded(object src, ProcessInfo process)
        {
            if (IsProcessDisplayable(process))
            {
                MyDelegate del =
                    delegate()
                    {
                        ListViewItem lvi = this.CreateProcessListViewItem(process);

                        lock (lvProcesses)
                        {
                            this.lvProcesses.Items.Add(lvi);
                        }
                    };

                DispatchInvoke(del);
            }
        }

        /// <summary>
        /// Clear the list view with the process list and view the cached process list.
        /// </summary>
        private void BuildProcessListFromCache()
        {
            // Rebuilds the whole list while keeping the selected process. The PID text in column 3
            // of the selected row is saved, all displayable cached processes are turned into rows,
            // the list is cleared and refilled, and the row with the saved PID is selected again
            // if it is still present.
            MyDelegate del =
                delegate()
                {
                    string prevSelectedProcessId = null;
                    ListViewItem[] prevSelectedItems;
                    lock (lvProcesses)
                    {
                        // The selection is copied before Clear empties the SelectedItems
                        // collection.
                        prevSelectedItems = new ListViewItem[lvProcesses.SelectedItems.Count];
                        lvProcesses.SelectedItems.CopyTo(prevSelectedItems, 0);
                    }

                    if (prevSelectedItems != null
                        && prevSelectedItems.Length > 0
                        && prevSelectedItems[0] != null
                        && prevSelectedItems[0].SubItems != null
                        && prevSelectedItems[0].SubItems.Count > 3
                        && prevSelectedItems[0].SubItems[3] != null)
                    {
                        // Column 3 holds the PID text written by CreateProcessListViewItem, in the
                        // order name, command line, user, PID.
                        prevSelectedProcessId = prevSelectedItems[0].SubItems[3].Text;
                    }

                    List<ListViewItem> lvItems = new List<ListViewItem>();
                    IEnumerable<ProcessInfo> cachedList = ProcessListModel.Instance.GetCachedProcessList();
                    foreach (ProcessInfo p in cachedList)
                    {
                        if (IsProcessDisplayable(p))
                        {
                            ListViewItem lvi = this.CreateProcessListViewItem(p);
                            lvItems.Add(lvi);
                        }
                    }

                    lock (lvProcesses.Items)
                    {
                        lvProcesses.Items.Clear();
                        lvProcesses.Items.AddRange(lvItems.ToArray());
                        ThreadInvokerForGUI.SelectRowWithProcessId(this.lvProcesses, prevSelectedProcessId);
                    }
                };
            DispatchInvoke(del);
        }

        /// <summary>
        /// Looks up the row for the process and removes it. A process without a row gives a
        /// negative index and is ignored.
        /// </summary>
        private void HandleProcessRemoved(object src, ProcessInfo process)
        {
            MyDelegate del =
                delegate()
                {
                    int index;
                    lock (lvProcesses.Items)
                    {
                        index = ThreadInvokerForGUI.GetProcessListViewIndex(lvProcesses, process);
                        if (index >= 0)
                        {
                            lvProcesses.Items.RemoveAt(index);
                        }
                    }
                };

            DispatchInvoke(del);
        }

        /// <summary>
        /// A process that no longer passes the filter, for example a non-.NET process after the
        /// checkbox has been cleared, is treated as removed.
        /// </summary>
        private void HandleProcessInfoChanged(object src, ProcessInfo process)
        {
            if (!IsProcessDisplayable(process))
            {
                this.HandleProcessRemoved(this, process);
                return;
            }

            MyDelegate del =
                delegate()
                {
                    lock (lvProcesses.Items)
                    {
                        int index = ThreadInvokerForGUI.GetProcessListViewIndex(lvProcesses, process);
                        if (index >= 0)
                        {
                            ListViewItem listViewItem = lvProcesses.Items[index];
                            ListViewItem lviNew = this.CreateProcessListViewItem(process);
                            // Only sub-items whose text differs are written, so unchanged cells
                            // are left as they are. A row with fewer sub-items gets the missing
                            // ones set through SetSubItemValue.
                            for (int i = 0; i < lviNew.SubItems.Count; i++)
                            {
                                if (listViewItem.SubItems.Count <= i || listViewItem.SubItems[i].Text != lviNew.SubItems[i].Text)
                                {
                                    ThreadInvokerForGUI.SetSubItemValue(listViewItem, i, lviNew.SubItems[i].Text);
                                }
                            }
                        }
                        else
                        {
                            // An unknown process is added instead. This call runs on the UI
                            // thread, so DispatchInvoke runs the add synchronously inside this
                            // lock.
                            this.HandleProcessAdded(this, process);
                        }
                    }
                };

            DispatchInvoke(del);
        }

        /// <summary>
        /// Off the UI thread, the block is queued with BeginInvoke and runs later, without waiting.
        /// On the UI thread, it runs at once and synchronously.
        /// </summary>
        private void DispatchInvoke(Delegate uiLogic)
        {
            if (InvokeRequired)
            {
                this.BeginInvoke(uiLogic);
            }
            else
            {
                uiLogic.DynamicInvoke(new object[0]);
            }
        }
        /// <summary>
        /// Hides processes with a null or empty name, the "System" process and the excluded tool
        /// names. Unless the checkbox is checked, it also hides every process that IsDotNetProcess
        /// reports as non-.NET.
        /// </summary>
        private bool IsProcessDisplayable(ProcessInfo process)
        {
			if(process.name == null || process.name.Length == 0
					|| process.name.Equals("System")	// normally not interesting, because no agent can be injected
					|| (process.name.IndexOf("garvelia.") > -1) // garvelia itself should not be displayed
                    || (process.name.IndexOf("garvelia64.") > -1) // garvelia itself should not be displayed
                )
            {
                return false;
            }

            if (!cbShowAllProcesses.Checked && !process.IsDotNetProcess())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The sub-item order must match the column headers, and code elsewhere relies on index 1
        /// for the command line and index 3 for the PID. Tag keeps the ProcessInfo for the
        /// selection and Next handlers.
        /// </summary>
        private ListViewItem CreateProcessListViewItem(ProcessInfo process)
        {
            return new ListViewItem(process.name)
            {
                SubItems =
                {
                    process.cmdLine,
                    process.user,
                    process.id.ToString(),
                },
                Tag = process
            };
        }

        private void AddProcessListModelEvents()
        {
            ProcessListModel.Instance.RefreshProcessesStarted += new EventHandler(HandleRefreshProcessesStarted);
            ProcessListModel.Instance.RefreshProcessesProgressChanged += new EventHandler<ProcessListModel.IntEventArg>(HandleRefreshProcessesProgressChanged);
            ProcessListModel.Instance.RefreshProcessesFinished += new EventHandler(HandleRefreshProcessesFinished);
            ProcessListModel.Instance.ProcessAdded += new EventHandler<ProcessInfo>(HandleProcessAdded);
            ProcessListModel.Instance.ProcessRemoved += new EventHandler<ProcessInfo>(HandleProcessRemoved);
            ProcessListModel.Instance.ProcessInfoChanged += new EventHandler<ProcessInfo>(HandleProcessInfoChanged);
        }

        private void RemoveProcessListModelEvents()
        {
            // Removing with new delegate instances works because delegates with the same target
            // and method compare equal.
            ProcessListModel.Instance.RefreshProcessesStarted -= new EventHandler(HandleRefreshProcessesStarted);
            ProcessListModel.Instance.RefreshProcessesProgressChanged -= new EventHandler<ProcessListModel.IntEventArg>(HandleRefreshProcessesProgressChanged);
            ProcessListModel.Instance.RefreshProcessesFinished -= new EventHandler(HandleRefreshProcessesFinished);
            ProcessListModel.Instance.ProcessAdded -= new EventHandler<ProcessInfo>(HandleProcessAdded);
            ProcessListModel.Instance.ProcessRemoved -= new EventHandler<ProcessInfo>(HandleProcessRemoved);
            ProcessListModel.Instance.ProcessInfoChanged -= new EventHandler<ProcessInfo>(HandleProcessInfoChanged);
        }
        #endregion
    }
}
