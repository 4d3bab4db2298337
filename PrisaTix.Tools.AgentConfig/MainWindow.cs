/*
 * Loads the agent configurations from the registry, lets the user add, edit, remove and activate
 * them, choose the native agent, set perf counter memory protection and inspect running .NET
 * processes. Each list row carries its AgentEntry in Tag, the same object held in
 * mLstConfigurations.ConfiguredItems, and Edit and Remove find list entries by that reference. Add
 * and Edit change only ConfiguredItems and the rows; the registry receives them when Apply calls
 * StoreEntries. Remove passes the entries to RemoveAppEntries at once. Every change to the rows is
 * followed by MarkRedundantConfigurations so the group colours and tooltips stay current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using prisaTix.Command;
using prisaTix.Command.RegistryHandler;

namespace PrisaTix.Tools.AgentConfig
{
    /// <summary>
    /// The main window: the configured applications, the native agent, the perf counter setting
    /// and the running .NET processes.
    /// </summary>
    public class MainWindow : System.Windows.Forms.Form
    {
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.GroupBox groupConfigurations;
        /// <summary>
        /// Rows hold their AgentEntry in Tag; ConfiguredItems is the list those entries come from.
        /// </summary>
        private SettingsListView mLstConfigurations;
        private System.Windows.Forms.Button mButAdd;
        private System.Windows.Forms.Button mButEdit;
        private System.Windows.Forms.Button mButRemove;
        private System.Windows.Forms.Button mButLogFile;
        private System.Windows.Forms.CheckBox mCbPerfCounterProtection;
        private System.Windows.Forms.GroupBox groupAgent;
        private System.Windows.Forms.ComboBox mCmbAgents;
        private System.Windows.Forms.Button mButActivate;
        private System.Windows.Forms.Button mButRedeploy;
        private System.Windows.Forms.GroupBox groupProcesses;
        /// <summary>
        /// Rows hold their ProcessInfo in Tag; MultiSelect is off, so SelectedItems[0] is the only
        /// selection.
        /// </summary>
        private System.Windows.Forms.ListView mLstProcesses;
        private System.Windows.Forms.ColumnHeader columnProcess;
        private System.Windows.Forms.ColumnHeader columnPid;
        private System.Windows.Forms.ColumnHeader columnProfiling;
        private System.Windows.Forms.ColumnHeader columnAgent;
        private System.Windows.Forms.Button mButRefresh;
        private System.Windows.Forms.Button mButEnvironment;
        private System.Windows.Forms.Button mButApply;
        private System.Windows.Forms.Button mButClose;

        /// <summary>
        /// Works on both the 32-bit and 64-bit local machine views; it handles repair, the native
        /// agent list and profiling activation.
        /// </summary>
        private AgentSettings mSettings;
        /// <summary>
        /// Reads and stores application entries through the 32-bit view only.
        /// </summary>
        private AgentViewHandler mHandler;
        /// <summary>
        /// The protection state last read from or written to the registry; Apply writes only when
        /// the checkbox differs from it.
        /// </summary>
        private bool mPerfCounterProtection;

        public MainWindow()
        {
            InitializeComponent();

            mSettings = new AgentSettings(DtRegistry.LocalMachine32, DtRegistry.LocalMachine64);
            mHandler = new AgentViewHandler(DtRegistry.LocalMachine32);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.groupConfigurations = new System.Windows.Forms.GroupBox();
            this.mLstConfigurations = new SettingsListView();
            this.mButAdd = new System.Windows.Forms.Button();
            this.mButEdit = new System.Windows.Forms.Button();
            this.mButRemove = new System.Windows.Forms.Button();
            this.mButLogFile = new System.Windows.Forms.Button();
            this.mCbPerfCounterProtection = new System.Windows.Forms.CheckBox();
            this.groupAgent = new System.Windows.Forms.GroupBox();
            this.mCmbAgents = new System.Windows.Forms.ComboBox();
            this.mButActivate = new System.Windows.Forms.Button();
            this.mButRedeploy = new System.Windows.Forms.Button();
            this.groupProcesses = new System.Windows.Forms.GroupBox();
            this.mLstProcesses = new System.Windows.Forms.ListView();
            this.columnProcess = new System.Windows.Forms.ColumnHeader();
            this.columnPid = new System.Windows.Forms.ColumnHeader();
            this.columnProfiling = new System.Windows.Forms.ColumnHeader();
            this.columnAgent = new System.Windows.Forms.ColumnHeader();
            this.mButRefresh = new System.Windows.Forms.Button();
            this.mButEnvironment = new System.Windows.Forms.Button();
            this.mButApply = new System.Windows.Forms.Button();
            this.mButClose = new System.Windows.Forms.Button();
            this.groupConfigurations.SuspendLayout();
            this.groupAgent.SuspendLayout();
            this.groupProcesses.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupConfigurations
            // 
            this.groupConfigurations.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupConfigurations.Controls.Add(this.mLstConfigurations);
            this.groupConfigurations.Controls.Add(this.mButAdd);
            this.groupConfigurations.Controls.Add(this.mButEdit);
            this.groupConfigurations.Controls.Add(this.mButRemove);
            this.groupConfigurations.Controls.Add(this.mButLogFile);
            this.groupConfigurations.Controls.Add(this.mCbPerfCounterProtection);
            this.groupConfigurations.Location = new System.Drawing.Point(8, 8);
            this.groupConfigurations.Name = "groupConfigurations";
            this.groupConfigurations.Size = new System.Drawing.Size(776, 250);
            this.groupConfigurations.TabIndex = 0;
            this.groupConfigurations.TabStop = false;
            this.groupConfigurations.Text = "Agent Configurations";
            // 
            // mLstConfigurations
            // 
            this.mLstConfigurations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mLstConfigurations.Location = new System.Drawing.Point(8, 20);
            this.mLstConfigurations.Name = "mLstConfigurations";
            this.mLstConfigurations.ShowItemToolTips = true;
            this.mLstConfigurations.Size = new System.Drawing.Size(660, 194);
            this.mLstConfigurations.TabIndex = 0;
            this.mLstConfigurations.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.mLstConfigurations_ItemChecked);
            this.mLstConfigurations.DoubleClick += new System.EventHandler(this.mButEdit_Click);
            // 
            // mButAdd
            // 
            this.mButAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButAdd.Location = new System.Drawing.Point(676, 20);
            this.mButAdd.Name = "mButAdd";
            this.mButAdd.Size = new System.Drawing.Size(92, 25);
            this.mButAdd.TabIndex = 1;
            this.mButAdd.Text = "&Add...";
            this.mButAdd.Click += new System.EventHandler(this.mButAdd_Click);
            // 
            // mButEdit
            // 
            this.mButEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButEdit.Location = new System.Drawing.Point(676, 51);
            this.mButEdit.Name = "mButEdit";
            this.mButEdit.Size = new System.Drawing.Size(92, 25);
            this.mButEdit.TabIndex = 2;
            this.mButEdit.Text = "&Edit...";
            this.mButEdit.Click += new System.EventHandler(this.mButEdit_Click);
            // 
            // mButRemove
            // 
            this.mButRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButRemove.Location = new System.Drawing.Point(676, 82);
            this.mButRemove.Name = "mButRemove";
            this.mButRemove.Size = new System.Drawing.Size(92, 25);
            this.mButRemove.TabIndex = 3;
            this.mButRemove.Text = "&Remove";
            this.mButRemove.Click += new System.EventHandler(this.mButRemove_Click);
            // 
            // mButLogFile
            // 
            this.mButLogFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButLogFile.Location = new System.Drawing.Point(676, 113);
            this.mButLogFile.Name = "mButLogFile";
            this.mButLogFile.Size = new System.Drawing.Size(92, 25);
            this.mButLogFile.TabIndex = 4;
            this.mButLogFile.Text = "&Log file...";
            this.mButLogFile.Click += new System.EventHandler(this.mButLogFile_Click);
            // 
            // mCbPerfCounterProtection
            // 
            this.mCbPerfCounterProtection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mCbPerfCounterProtection.Location = new System.Drawing.Point(8, 222);
            this.mCbPerfCounterProtection.Name = "mCbPerfCounterProtection";
            this.mCbPerfCounterProtection.Size = new System.Drawing.Size(300, 20);
            this.mCbPerfCounterProtection.TabIndex = 5;
            this.mCbPerfCounterProtection.Text = "Perf counter memory protection";
            // 
            // groupAgent
            // 
            this.groupAgent.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupAgent.Controls.Add(this.mCmbAgents);
            this.groupAgent.Controls.Add(this.mButActivate);
            this.groupAgent.Controls.Add(this.mButRedeploy);
            this.groupAgent.Location = new System.Drawing.Point(8, 264);
            this.groupAgent.Name = "groupAgent";
            this.groupAgent.Size = new System.Drawing.Size(776, 54);
            this.groupAgent.TabIndex = 1;
            this.groupAgent.TabStop = false;
            this.groupAgent.Text = "Native Agent";
            // 
            // mCmbAgents
            // 
            this.mCmbAgents.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mCmbAgents.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.mCmbAgents.Location = new System.Drawing.Point(8, 22);
            this.mCmbAgents.Name = "mCmbAgents";
            this.mCmbAgents.Size = new System.Drawing.Size(562, 21);
            this.mCmbAgents.TabIndex = 0;
            // 
            // mButActivate
            // 
            this.mButActivate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButActivate.Location = new System.Drawing.Point(578, 20);
            this.mButActivate.Name = "mButActivate";
            this.mButActivate.Size = new System.Drawing.Size(92, 25);
            this.mButActivate.TabIndex = 1;
            this.mButActivate.Text = "Ac&tivate";
            this.mButActivate.Click += new System.EventHandler(this.mButActivate_Click);
            // 
            // mButRedeploy
            // 
            this.mButRedeploy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButRedeploy.Location = new System.Drawing.Point(676, 20);
            this.mButRedeploy.Name = "mButRedeploy";
            this.mButRedeploy.Size = new System.Drawing.Size(92, 25);
            this.mButRedeploy.TabIndex = 2;
            this.mButRedeploy.Text = "Re&deploy";
            this.mButRedeploy.Click += new System.EventHandler(this.mButRedeploy_Click);
            // 
            // groupProcesses
            // 
            this.groupProcesses.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupProcesses.Controls.Add(this.mLstProcesses);
            this.groupProcesses.Controls.Add(this.mButRefresh);
            this.groupProcesses.Controls.Add(this.mButEnvironment);
            this.groupProcesses.Location = new System.Drawing.Point(8, 324);
            this.groupProcesses.Name = "groupProcesses";
            this.groupProcesses.Size = new System.Drawing.Size(776, 200);
            this.groupProcesses.TabIndex = 2;
            this.groupProcesses.TabStop = false;
            this.groupProcesses.Text = "Running .NET Processes";
            // 
            // mLstProcesses
            // 
            this.mLstProcesses.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mLstProcesses.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnProcess,
            this.columnPid,
            this.columnProfiling,
            this.columnAgent});
            this.mLstProcesses.FullRowSelect = true;
            this.mLstProcesses.GridLines = true;
            this.mLstProcesses.HideSelection = false;
            this.mLstProcesses.Location = new System.Drawing.Point(8, 20);
            this.mLstProcesses.MultiSelect = false;
            this.mLstProcesses.Name = "mLstProcesses";
            this.mLstProcesses.Size = new System.Drawing.Size(660, 172);
            this.mLstProcesses.TabIndex = 0;
            this.mLstProcesses.View = System.Windows.Forms.View.Details;
            // 
            // columnProcess
            // 
            this.columnProcess.Text = "Process";
            this.columnProcess.Width = 250;
            // 
            // columnPid
            // 
            this.columnPid.Text = "PID";
            this.columnPid.Width = 70;
            // 
            // columnProfiling
            // 
            this.columnProfiling.Text = "Profiling";
            this.columnProfiling.Width = 90;
            // 
            // columnAgent
            // 
            this.columnAgent.Text = "Agent";
            this.columnAgent.Width = 220;
            // 
            // mButRefresh
            // 
            this.mButRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButRefresh.Location = new System.Drawing.Point(676, 20);
            this.mButRefresh.Name = "mButRefresh";
            this.mButRefresh.Size = new System.Drawing.Size(92, 25);
            this.mButRefresh.TabIndex = 1;
            this.mButRefresh.Text = "Re&fresh";
            this.mButRefresh.Click += new System.EventHandler(this.mButRefresh_Click);
            // 
            // mButEnvironment
            // 
            this.mButEnvironment.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.mButEnvironment.Location = new System.Drawing.Point(676, 51);
            this.mButEnvironment.Name = "mButEnvironment";
            this.mButEnvironment.Size = new System.Drawing.Size(92, 25);
            this.mButEnvironment.TabIndex = 2;
            this.mButEnvironment.Text = "E&nvironment...";
            this.mButEnvironment.Click += new System.EventHandler(this.mButEnvironment_Click);
            // 
            // mButApply
            // 
            this.mButApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mButApply.Location = new System.Drawing.Point(594, 532);
            this.mButApply.Name = "mButApply";
            this.mButApply.Size = new System.Drawing.Size(92, 25);
            this.mButApply.TabIndex = 3;
            this.mButApply.Text = "A&pply";
            this.mButApply.Click += new System.EventHandler(this.mButApply_Click);
            // 
            // mButClose
            // 
            this.mButClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mButClose.Location = new System.Drawing.Point(692, 532);
            this.mButClose.Name = "mButClose";
            this.mButClose.Size = new System.Drawing.Size(92, 25);
            this.mButClose.TabIndex = 4;
            this.mButClose.Text = "&Close";
            this.mButClose.Click += new System.EventHandler(this.mButClose_Click);
            // 
            // MainWindow
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(792, 566);
            this.Controls.Add(this.groupConfigurations);
            this.Controls.Add(this.groupAgent);
            this.Controls.Add(this.groupProcesses);
            this.Controls.Add(this.mButApply);
            this.Controls.Add(this.mButClose);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "MainWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Prisatix .NET Agent Configuration";
            this.Load += new System.EventHandler(this.MainWindow_Load);
            this.groupConfigurations.ResumeLayout(false);
            this.groupAgent.ResumeLayout(false);
            this.groupProcesses.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region Event handling
        /// <summary>
        /// Offers the repair the settings need, then fills every part of the window.
        /// </summary>
        private void MainWindow_Load(object sender, System.EventArgs e)
        {
            // NeedsRepair is checked first, so no prompt appears when nothing is broken. The three
            // repairs share one try, so if one throws, the ones after it are skipped. The error is
            // shown and loading continues.
            if (mSettings.NeedsRepair && MessageBox.Show(this, "The Prisatix .NET Agent installation needs to be repaired. Repair it now?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    if (mSettings.InstallationNeedsRepair)
                        mSettings.InstallNativeAgent();
                    if (mSettings.NativeAgentsNeedRepair)
                        mSettings.RepairNativeAgents();
                    if (mSettings.EventLogEntryNeedsRepair)
                        mSettings.RepairEventLogEntry();
                }
                catch (AgentSettingsException ex)
                {
                    MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // The entries read from the registry pass through AddAppEntries, and the result
            // becomes the list's ConfiguredItems, which every other handler indexes into.
            mLstConfigurations.ConfiguredItems = mHandler.AddAppEntries(mSettings, mHandler.ReadRegEntries(mSettings));
            MarkRedundantConfigurations();
            FillAgents();
            // Equals is called on the constant, so a missing or null registry value reads as off
            // instead of throwing. Any value other than HIGH also reads as off.
            mPerfCounterProtection = RegConstants.REGVAL_EXTCOUNTERTESTLEVEL_HIGH.Equals(GeneralHelper.GetRegistryValue(RegKey.PerfCounterMemProtection));
            mCbPerfCounterProtection.Checked = mPerfCounterProtection;
            RefreshProcesses();
        }

        private void mLstConfigurations_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            // Rows without an entry in Tag are ignored.
            if (e.Item.Tag != null)
                mLstConfigurations.setActivation(e.Item, e.Item.Checked);
        }

        private void mButAdd_Click(object sender, System.EventArgs e)
        {
            using (ConfigWizard wizard = new ConfigWizard(DtRegistry.LocalMachine32))
            {
                wizard.MostUsedHostName = GetMostUsedHostName();
                // Subscribed before ShowDialog, so the page is chosen once the wizard is visible.
                // Add starts at page 1, while Edit starts at page 2.
                wizard.Shown += delegate { wizard.ShowConfigWizardPage(ConfigWizard.CONFIG_WIZARD_PAGE_1, true); };
                // OK alone is not enough; a null NewAgentEntry adds nothing.
                if (wizard.ShowDialog(this) == DialogResult.OK && wizard.NewAgentEntry != null)
                {
                    mLstConfigurations.ConfiguredItems.Add(wizard.NewAgentEntry);
                    mLstConfigurations.addItem(wizard.NewAgentEntry, true);
                    MarkRedundantConfigurations();
                }
            }
        }

        /// <summary>
        /// The wizard edits a copy, so Cancel leaves the entry as it was.
        /// </summary>
        private void mButEdit_Click(object sender, System.EventArgs e)
        {
            if (mLstConfigurations.SelectedItems.Count == 0)
                return;
            ListViewItem item = mLstConfigurations.SelectedItems[0];
            // Round-tripping through bytes gives a deep copy, so Cancel leaves the original
            // untouched. AgentEntry must be serializable by ObjectToByteArray.
            AgentEntry copy = (AgentEntry)GeneralHelper.ByteArrayToObject(GeneralHelper.ObjectToByteArray(item.Tag));
            using (ConfigWizard wizard = new ConfigWizard(DtRegistry.LocalMachine32))
            {
                wizard.MostUsedHostName = GetMostUsedHostName();
                wizard.NewAgentEntry = copy;
                wizard.Shown += delegate { wizard.ShowConfigWizardPage(ConfigWizard.CONFIG_WIZARD_PAGE_2, true); };
                if (wizard.ShowDialog(this) == DialogResult.OK)
                {
                    // IndexOf searches for the old reference, so this must run before item.Tag is
                    // replaced. Afterwards the lookup would search for the copy and not find it.
                    mLstConfigurations.ConfiguredItems[mLstConfigurations.ConfiguredItems.IndexOf(item.Tag)] = copy;
                    item.Tag = copy;
                    mLstConfigurations.updateItem(item);
                    MarkRedundantConfigurations();
                }
            }
        }

        private void mButRemove_Click(object sender, System.EventArgs e)
        {
            // The selection is copied to an array first, because removing rows below would change
            // SelectedItems while it is being enumerated.
            ListViewItem[] selected = ThreadInvokerForGUI.GetSelectedItems(mLstConfigurations);
            ArrayList entries = new ArrayList();
            foreach (ListViewItem item in selected)
                entries.Add(item.Tag);
            mHandler.RemoveAppEntries(entries);
            foreach (ListViewItem item in selected)
            {
                mLstConfigurations.ConfiguredItems.Remove(item.Tag);
                mLstConfigurations.Items.Remove(item);
            }
            MarkRedundantConfigurations();
        }

        private void mButLogFile_Click(object sender, System.EventArgs e)
        {
            if (mLstConfigurations.SelectedItems.Count == 0)
                return;
            AgentEntry entry = (AgentEntry)mLstConfigurations.SelectedItems[0].Tag;
            // An entry with no log path does nothing.
            if (!String.IsNullOrEmpty(entry.LogPath))
            {
                using (LogfileViewer viewer = new LogfileViewer(entry.LogPath))
                    viewer.ShowDialog(this);
            }
        }

        private void mButActivate_Click(object sender, System.EventArgs e)
        {
            NativeAgent agent = (NativeAgent)mCmbAgents.SelectedItem;
            // The "none" item from FillAgents has a null guid, so choosing it, like having no
            // selection, disables profiling. The check for other tools runs only when enabling.
            bool enable = agent != null && agent.guid != null;
            mSettings.SetProfiling(enable, agent);
            if (enable)
                CheckEnvironment.CheckOtherToolsInstalled(DtRegistry.LocalMachine32, DtRegistry.LocalMachine64);
        }

        private void mButRedeploy_Click(object sender, System.EventArgs e)
        {
            try
            {
                mSettings.InstallNativeAgent();
            }
            catch (AgentSettingsException ex)
            {
                MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // This check and FillAgents run even when installation failed, so the combo box shows
            // whatever agents are registered afterwards.
            CheckEnvironment.CheckOtherToolsInstalled(DtRegistry.LocalMachine32, DtRegistry.LocalMachine64);
            FillAgents();
        }

        private void mButRefresh_Click(object sender, System.EventArgs e)
        {
            RefreshProcesses();
        }

        private void mButEnvironment_Click(object sender, System.EventArgs e)
        {
            if (mLstProcesses.SelectedItems.Count == 0)
                return;
            ProcessInfo process = (ProcessInfo)mLstProcesses.SelectedItems[0].Tag;
            StringDictionary environment = null;
            try
            {
                // GetProcessById throws ArgumentException for an exited process, and
                // ProcessEnvironment returns null when the environment cannot be read. Either way,
                // no viewer opens.
                environment = ProcessEnvironment.GetEnvironmentVariables(Process.GetProcessById(process.id));
            }
            catch (ArgumentException)
            {
                // the process has ended
            }
            if (environment != null)
            {
                using (EnvironmentViewer viewer = new EnvironmentViewer(process.name, environment))
                    viewer.ShowDialog(this);
            }
        }

        private void mButApply_Click(object sender, System.EventArgs e)
        {
            // Every row is stored on each Apply; the perf counter value is written only when it
            // has changed.
            mHandler.StoreEntries(mLstConfigurations.getListItems());
            if (mCbPerfCounterProtection.Checked != mPerfCounterProtection)
            {
                mPerfCounterProtection = mCbPerfCounterProtection.Checked;
                GeneralHelper.SetRegistryValue(RegKey.PerfCounterMemProtection, mPerfCounterProtection ? RegConstants.REGVAL_EXTCOUNTERTESTLEVEL_HIGH : RegConstants.REGVAL_EXTCOUNTERTESTLEVEL_NONE);
            }
        }

        private void mButClose_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
        #endregion

        /// <summary>
        /// The server host most configurations use; localhost when none names one.
        /// </summary>
        private string GetMostUsedHostName()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            // Entries with an empty ServerHost are skipped, so when no entry names a host the
            // result stays localhost.
            string mostUsed = "localhost";
            int max = 0;
            foreach (AgentEntry entry in mLstConfigurations.ConfiguredItems)
            {
                if (String.IsNullOrEmpty(entry.ServerHost))
                    continue;
                int count;
                counts.TryGetValue(entry.ServerHost, out count);
                counts[entry.ServerHost] = ++count;
                // Strict > means that on a tie the host that reached the count first wins. For
                // example, hosts A, B, B, A give A:1 (max 1, A), B:1 (no change), B:2 (max 2, B),
                // A:2 (not greater), so the result is B.
                if (count > max)
                {
                    max = count;
                    mostUsed = entry.ServerHost;
                }
            }
            return mostUsed;
        }

        /// <summary>
        /// Configurations that match one another form groups of two or more; each grouped row
        /// gets its group's colour and the warning as its tooltip.
        /// </summary>
        private void MarkRedundantConfigurations()
        {
            // The rows are copied into a List so that Exists and FindAll can be used.
            List<ListViewItem> rows = new List<ListViewItem>();
            foreach (ListViewItem item in mLstConfigurations.Items)
                rows.Add(item);

            List<List<ListViewItem>> groups = new List<List<ListViewItem>>();
            foreach (ListViewItem row in rows)
            {
                // A row already in a group is skipped, so each group is added once. For rows r0,
                // r1, r2 where only r0 and r2 match, r0 yields [r0, r2], r1 yields no group, and
                // r2 is skipped.
                if (groups.Exists(group => group.Contains(row)))
                    continue;
                List<ListViewItem> matches = rows.FindAll(other => ((AgentEntry)row.Tag).MatchesConfig((AgentEntry)other.Tag));
                // FindAll runs over all rows, so matches can include the row itself; Count > 1
                // keeps only sets of two or more.
                if (matches.Count > 1)
                    groups.Add(matches);
            }

            // The loop below reads RedundancyGroup and RedundancyWarning from each entry after
            // this call. A negative group leaves the row's colour as it was.
            ThreadInvokerForGUI.MarkRedundantConfigurations(mLstConfigurations, groups, rows);
            foreach (ListViewItem row in rows)
            {
                AgentEntry entry = (AgentEntry)row.Tag;
                if (entry.RedundancyGroup >= 0)
                    row.BackColor = ThreadInvokerForGUI.GetRedundantColor(entry.RedundancyGroup);
                row.ToolTipText = entry.RedundancyWarning;
            }
        }

        /// <summary>
        /// The "none" entry, which disables profiling, and the registered agents, the active one
        /// selected.
        /// </summary>
        private void FillAgents()
        {
            mCmbAgents.Items.Clear();
            // The all-null NativeAgent is the "none" choice; Activate treats its null guid as
            // disabling profiling.
            mCmbAgents.Items.Add(new NativeAgent(null, null, null, null, null, null, null, false, false, null, null));
            foreach (NativeAgent agent in mSettings.NativeAgents)
                mCmbAgents.Items.Add(agent);
            // When no agent is active, the "none" item at index 0 is selected.
            mCmbAgents.SelectedItem = mSettings.ActiveNativeAgent != null ? mSettings.ActiveNativeAgent : mCmbAgents.Items[0];
        }

        /// <summary>
        /// Lists the running .NET processes with their profiling and agent status; the selected
        /// process stays selected.
        /// </summary>
        private void RefreshProcesses()
        {
            // The selected process id is saved before the rows are rebuilt, with -1 when nothing
            // is selected, so the selection can be restored by id.
            int selectedId = mLstProcesses.SelectedItems.Count > 0 ? ((ProcessInfo)mLstProcesses.SelectedItems[0].Tag).id : -1;
            AgentDetector detector = new AgentDetector();
            List<ListViewItem> items = new List<ListViewItem>();
            foreach (ProcessInfo process in ProcessListModel.Instance.GetCurrentProcessList())
            {
                DetectionResult result;
                try
                {
                    result = detector.DetectAgents(process);
                }
                catch (Exception)
                {
                    // Any exception from detection skips only that process; the rest are still
                    // listed.
                    continue;   // the process has ended or cannot be read
                }
                if (result == null)
                    continue;   // not a .NET process

                ListViewItem item = new ListViewItem(process.name);
                item.Tag = process;
                item.SubItems.Add(process.id.ToString());
                // The status is "on" only when profiling is enabled and the profiler is OK.
                item.SubItems.Add(result.IsProfilingEnabled && result.IsProfilerOK ? "on" : "off");
                // An error takes precedence over a loaded agent's version.
                item.SubItems.Add(result.AnyError() ? "error" : result.IsAnyAgentLoaded() ? result.AgentVersion() : "not loaded");
                items.Add(item);
            }
            // The new rows are built first and the list is cleared only here, so the list stays
            // empty for as short a time as possible.
            ThreadInvokerForGUI.ClearListViewItems(mLstProcesses);
            ThreadInvokerForGUI.AddProcessListRows(mLstProcesses, items.ToArray());
            ThreadInvokerForGUI.SelectRowWithProcessIdForMainWindow(mLstProcesses, selectedId);
        }
    }
}
