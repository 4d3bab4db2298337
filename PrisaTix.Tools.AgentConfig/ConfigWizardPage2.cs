/*
 * Edits the settings of one AgentEntry on a wizard page. The constructor or
 * UpdateProcessPropertyTextBoxes binds the entry, and PopulateFields copies its values into the
 * boxes. StoreEntries writes changed values back and sets Dirty; it runs when the page is hidden
 * and when Finish is clicked. Edits in the log file, server and port boxes run ValidateSettings,
 * which colors bad fields red, writes the header message and enables or disables Finish. Log
 * levels are converted between the combo names and the agent's LOG_ names by two matching
 * translation methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PrisaTix.Tools.AgentConfig
{
	/// <summary>
	/// Second wizard page. It edits one AgentEntry and marks the entry Dirty whenever a stored
	/// value changes.
	/// </summary>
	public class ConfigWizardPage2 : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button mButCancel;
		private System.Windows.Forms.Button btBack;
		private System.Windows.Forms.Button mButOK;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.PictureBox headerPicBox;
		private System.Windows.Forms.Label HintTextValue;
		private System.Windows.Forms.SaveFileDialog mDlgFileOpen;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox mTxtServerName;
		private System.Windows.Forms.TextBox mTxtServerPort;
		private System.Windows.Forms.GroupBox groupBox4;
		private System.Windows.Forms.Label mLabName;
		private System.Windows.Forms.TextBox mTxtAgentName;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label mLabProc;
		private System.Windows.Forms.Label mLabPath;
		private System.Windows.Forms.TextBox mTxtProc;
		private System.Windows.Forms.ComboBox mLstPath;
		private System.Windows.Forms.TextBox mTxtCommandLine;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label mLabLogFile;
		private System.Windows.Forms.Label mLabFileLevel;
		private System.Windows.Forms.ComboBox mBoxConsoleLevel;
		private System.Windows.Forms.Label mLabConsoleLevel;
		private System.Windows.Forms.Button mButtonBrowse;
		private System.Windows.Forms.ComboBox mBoxFileLevel;
		private System.Windows.Forms.TextBox mTxtLogfile;

		/// <summary>
		/// The entry being edited. PopulateFields reads it and StoreEntries writes it, and
		/// UpdateProcessPropertyTextBoxes swaps it for another one.
		/// </summary>
		private AgentEntry mAgentEntry;
		private System.Windows.Forms.Label alertIcon;
		private System.Windows.Forms.Label statusHeader;

		#region VARIABLES
		/// <summary>
		/// The owning wizard. It supplies MostUsedHostName when the page is shown again, and it
		/// handles the Back navigation. The constructor does not check it for null.
		/// </summary>
		private ConfigWizard configWizard;
		/// <summary>
		/// The HINT_ texts go into HintTextValue as focus moves from box to box. The INVALID_ texts
		/// below go into statusHeader from ValidateSettings.
		/// </summary>
		private String HINT_GLOBALSETTING = "Configure the Prisatix .NET Agent. Click Back to change the process.";
		private String HINT_EXECUTABLE = "Name of the Executable for the .NET process.";
		private String HINT_AGENTNAME = "Define the name of the Prisatix .NET Agent.";
		private String HINT_PATH = "Specify the working directory of the Executable. Note: when set to <any>, all Executables with this name are handled, regardless of their working directory.";
		private String HINT_DSERVER = "Configure the host or IP address of the Prisatix Server (default value: localhost).";
		private String HINT_DPORT = "Configure the port of the Prisatix Server (default value: 9998).";
		private String HINT_LOGFILE = "Configure the path and the filename for writing the logfiles. Note: Read and write permissions for the containing directory are necessary.";
		private String HINT_LOGLEVEL = "Configure the log level for the log file (default level: Info).";
		private String HINT_CLOGLEVEL = "Configure the log level for writing to the console (default level: Info).";
		private String HINT_CMDLINE = "Specify a partial command line. Note: when set, only those processes are handled that contain the specified value in the command line.";
		private String INVALID_ADDRESS = "Invalid address!";
		private String INVALID_LOGFILE = "Invalid log file path!";
		private String INVALID_PORT = "The value for 'Port' must be an integer!";


		#endregion

		public ConfigWizardPage2(ConfigWizard configWizard,AgentEntry entry)
		{
			// Every field is read from and written to this entry, so a null entry would fail later
			// inside PopulateFields.
			if (entry == null)
			{
				throw new ArgumentNullException("entry");
			}

			this.configWizard = configWizard;

			mAgentEntry = entry;

			// The controls must exist before the hint text is set and the fields are filled.
			InitializeComponent();

			// PopulateFields runs after the designer defaults "localhost" and "9998" are set, so
			// those defaults remain when the entry has no host or port. The text assignments it
			// makes fire TextChanged, which runs ValidateSettings, so the Finish state matches the
			// loaded entry.
			this.HintTextValue.Text = this.HINT_GLOBALSETTING;
			PopulateFields();
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}


		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigWizardPage2));
			this.label5 = new System.Windows.Forms.Label();
			this.mButCancel = new System.Windows.Forms.Button();
			this.btBack = new System.Windows.Forms.Button();
			this.mButOK = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.headerPicBox = new System.Windows.Forms.PictureBox();
			this.HintTextValue = new System.Windows.Forms.Label();
			this.mDlgFileOpen = new System.Windows.Forms.SaveFileDialog();
			this.panel1 = new System.Windows.Forms.Panel();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label6 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.mTxtServerName = new System.Windows.Forms.TextBox();
			this.mTxtServerPort = new System.Windows.Forms.TextBox();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.mLabName = new System.Windows.Forms.Label();
			this.mTxtAgentName = new System.Windows.Forms.TextBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.mLabProc = new System.Windows.Forms.Label();
			this.mLabPath = new System.Windows.Forms.Label();
			this.mTxtProc = new System.Windows.Forms.TextBox();
			this.mLstPath = new System.Windows.Forms.ComboBox();
			this.mTxtCommandLine = new System.Windows.Forms.TextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.mLabLogFile = new System.Windows.Forms.Label();
			this.mLabFileLevel = new System.Windows.Forms.Label();
			this.mBoxConsoleLevel = new System.Windows.Forms.ComboBox();
			this.mLabConsoleLevel = new System.Windows.Forms.Label();
			this.mButtonBrowse = new System.Windows.Forms.Button();
			this.mBoxFileLevel = new System.Windows.Forms.ComboBox();
			this.mTxtLogfile = new System.Windows.Forms.TextBox();
			this.statusHeader = new System.Windows.Forms.Label();
			this.alertIcon = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.headerPicBox)).BeginInit();
			this.panel1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			//
			// label5
			//
			this.label5.BackColor = System.Drawing.Color.White;
			this.label5.Font = new System.Drawing.Font("Tahoma", 9.0F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label5.Location = new System.Drawing.Point(18, 17);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(201, 18);
			this.label5.TabIndex = 36;
			this.label5.Text = "Edit .NET Agent Settings";
			//
			// mButCancel
			//
			this.mButCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.mButCancel.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.mButCancel.Location = new System.Drawing.Point(616, 461);
			this.mButCancel.Name = "mButCancel";
			this.mButCancel.Size = new System.Drawing.Size(75, 25);
			this.mButCancel.TabIndex = 6;
			this.mButCancel.Text = "&Cancel";
			this.mButCancel.Click += new System.EventHandler(this.mButCancel_Click);
			//
			// btBack
			//
			this.btBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btBack.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.btBack.Location = new System.Drawing.Point(440, 461);
			this.btBack.Name = "btBack";
			this.btBack.Size = new System.Drawing.Size(75, 25);
			this.btBack.TabIndex = 4;
			this.btBack.Text = "< &Back";
			this.btBack.Click += new System.EventHandler(this.btBack_Click);
			//
			// mButOK
			//
			this.mButOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mButOK.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.mButOK.Location = new System.Drawing.Point(528, 461);
			this.mButOK.Name = "mButOK";
			this.mButOK.Size = new System.Drawing.Size(75, 25);
			this.mButOK.TabIndex = 5;
			this.mButOK.Text = "&Finish";
			this.mButOK.Click += new System.EventHandler(this.OnOKClicked);
			//
			// label4
			//
			this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.label4.BackColor = System.Drawing.Color.White;
			this.label4.Location = new System.Drawing.Point(-5, 0);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(642, 66);
			this.label4.TabIndex = 38;
			//
			// headerPicBox
			//
			this.headerPicBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.headerPicBox.Image = ((System.Drawing.Image)(resources.GetObject("headerPicBox.Image")));
			this.headerPicBox.Location = new System.Drawing.Point(632, 0);
			this.headerPicBox.Name = "headerPicBox";
			this.headerPicBox.Size = new System.Drawing.Size(72, 66);
			this.headerPicBox.TabIndex = 37;
			this.headerPicBox.TabStop = false;
			//
			// HintTextValue
			//
			this.HintTextValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.HintTextValue.Location = new System.Drawing.Point(11, 464);
			this.HintTextValue.Name = "HintTextValue";
			this.HintTextValue.Size = new System.Drawing.Size(400, 32);
			this.HintTextValue.TabIndex = 32;
			//
			// panel1
			//
			this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.groupBox2);
			this.panel1.Controls.Add(this.groupBox4);
			this.panel1.Controls.Add(this.groupBox3);
			this.panel1.Controls.Add(this.groupBox1);
			this.panel1.Location = new System.Drawing.Point(-1, 66);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(705, 382);
			this.panel1.TabIndex = 39;
			//
			// groupBox2
			//
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.label6);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.mTxtServerName);
			this.groupBox2.Controls.Add(this.mTxtServerPort);
			this.groupBox2.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.groupBox2.Location = new System.Drawing.Point(12, 184);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(680, 74);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Prisatix Server/Collector Configuration";
			//
			// label6
			//
			this.label6.Location = new System.Drawing.Point(16, 46);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(88, 16);
			this.label6.TabIndex = 14;
			this.label6.Text = "Port:";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// label1
			//
			this.label1.Location = new System.Drawing.Point(16, 22);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(88, 16);
			this.label1.TabIndex = 10;
			this.label1.Text = "Address:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mTxtServerName
			//
			this.mTxtServerName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mTxtServerName.Location = new System.Drawing.Point(120, 19);
			this.mTxtServerName.Name = "mTxtServerName";
			this.mTxtServerName.Size = new System.Drawing.Size(545, 21);
			this.mTxtServerName.TabIndex = 0;
			this.mTxtServerName.Text = "localhost";
			this.mTxtServerName.TextChanged += new System.EventHandler(this.mTxtServerName_TextChanged);
			this.mTxtServerName.Enter += new System.EventHandler(this.mTxtServerName_Enter);
			this.mTxtServerName.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// mTxtServerPort
			//
			this.mTxtServerPort.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mTxtServerPort.Location = new System.Drawing.Point(120, 43);
			this.mTxtServerPort.Name = "mTxtServerPort";
			this.mTxtServerPort.Size = new System.Drawing.Size(545, 21);
			this.mTxtServerPort.TabIndex = 1;
			this.mTxtServerPort.Text = "9998";
			this.mTxtServerPort.TextChanged += new System.EventHandler(this.mTxtServerPort_TextChanged);
			this.mTxtServerPort.Enter += new System.EventHandler(this.mTxtServerPort_Enter);
			this.mTxtServerPort.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// groupBox4
			//
			this.groupBox4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox4.Controls.Add(this.mLabName);
			this.groupBox4.Controls.Add(this.mTxtAgentName);
			this.groupBox4.Location = new System.Drawing.Point(12, 16);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(680, 56);
			this.groupBox4.TabIndex = 0;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Agent Configuration";
			//
			// mLabName
			//
			this.mLabName.Location = new System.Drawing.Point(16, 24);
			this.mLabName.Name = "mLabName";
			this.mLabName.Size = new System.Drawing.Size(73, 16);
			this.mLabName.TabIndex = 4;
			this.mLabName.Text = "Agent Name:";
			this.mLabName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mTxtAgentName
			//
			this.mTxtAgentName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.mTxtAgentName.Location = new System.Drawing.Point(120, 24);
			this.mTxtAgentName.Name = "mTxtAgentName";
			this.mTxtAgentName.Size = new System.Drawing.Size(545, 20);
			this.mTxtAgentName.TabIndex = 0;
			this.mTxtAgentName.Enter += new System.EventHandler(this.mTxtAgentName_Enter);
			this.mTxtAgentName.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// groupBox3
			//
			this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox3.Controls.Add(this.label3);
			this.groupBox3.Controls.Add(this.mLabProc);
			this.groupBox3.Controls.Add(this.mLabPath);
			this.groupBox3.Controls.Add(this.mTxtProc);
			this.groupBox3.Controls.Add(this.mLstPath);
			this.groupBox3.Controls.Add(this.mTxtCommandLine);
			this.groupBox3.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.groupBox3.Location = new System.Drawing.Point(12, 78);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(680, 100);
			this.groupBox3.TabIndex = 1;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Process Configuration";
			//
			// label3
			//
			this.label3.Location = new System.Drawing.Point(16, 46);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(88, 16);
			this.label3.TabIndex = 8;
			this.label3.Text = "Command Line:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mLabProc
			//
			this.mLabProc.Location = new System.Drawing.Point(16, 23);
			this.mLabProc.Name = "mLabProc";
			this.mLabProc.Size = new System.Drawing.Size(80, 16);
			this.mLabProc.TabIndex = 2;
			this.mLabProc.Text = "Process Name:";
			this.mLabProc.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mLabPath
			//
			this.mLabPath.Location = new System.Drawing.Point(16, 69);
			this.mLabPath.Name = "mLabPath";
			this.mLabPath.Size = new System.Drawing.Size(80, 16);
			this.mLabPath.TabIndex = 6;
			this.mLabPath.Text = "Path:";
			this.mLabPath.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mTxtProc
			//
			this.mTxtProc.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mTxtProc.Enabled = false;
			this.mTxtProc.Location = new System.Drawing.Point(120, 19);
			this.mTxtProc.Name = "mTxtProc";
			this.mTxtProc.Size = new System.Drawing.Size(544, 21);
			this.mTxtProc.TabIndex = 3;
			this.mTxtProc.TabStop = false;
			//
			// mLstPath
			//
			this.mLstPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mLstPath.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.mLstPath.Location = new System.Drawing.Point(120, 67);
			this.mLstPath.Name = "mLstPath";
			this.mLstPath.Size = new System.Drawing.Size(545, 21);
			this.mLstPath.TabIndex = 2;
			this.mLstPath.Enter += new System.EventHandler(this.mLstPath_Enter);
			this.mLstPath.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// mTxtCommandLine
			//
			this.mTxtCommandLine.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mTxtCommandLine.Location = new System.Drawing.Point(120, 43);
			this.mTxtCommandLine.Name = "mTxtCommandLine";
			this.mTxtCommandLine.Size = new System.Drawing.Size(545, 21);
			this.mTxtCommandLine.TabIndex = 1;
			this.mTxtCommandLine.Enter += new System.EventHandler(this.mTxtCommandLine_Enter);
			this.mTxtCommandLine.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// groupBox1
			//
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.mLabLogFile);
			this.groupBox1.Controls.Add(this.mLabFileLevel);
			this.groupBox1.Controls.Add(this.mBoxConsoleLevel);
			this.groupBox1.Controls.Add(this.mLabConsoleLevel);
			this.groupBox1.Controls.Add(this.mButtonBrowse);
			this.groupBox1.Controls.Add(this.mBoxFileLevel);
			this.groupBox1.Controls.Add(this.mTxtLogfile);
			this.groupBox1.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.groupBox1.Location = new System.Drawing.Point(12, 264);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(680, 98);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Logging";
			//
			// mLabLogFile
			//
			this.mLabLogFile.Location = new System.Drawing.Point(16, 21);
			this.mLabLogFile.Name = "mLabLogFile";
			this.mLabLogFile.Size = new System.Drawing.Size(72, 16);
			this.mLabLogFile.TabIndex = 14;
			this.mLabLogFile.Text = "Log File:";
			this.mLabLogFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mLabFileLevel
			//
			this.mLabFileLevel.Location = new System.Drawing.Point(16, 45);
			this.mLabFileLevel.Name = "mLabFileLevel";
			this.mLabFileLevel.Size = new System.Drawing.Size(88, 16);
			this.mLabFileLevel.TabIndex = 17;
			this.mLabFileLevel.Text = "File Log Level:";
			this.mLabFileLevel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mBoxConsoleLevel
			//
			this.mBoxConsoleLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.mBoxConsoleLevel.Items.AddRange(new object[] {
			"Off",
			"Severe",
			"Warning",
			"Info",
			"Fine",
			"Finer",
			"Finest"});
			this.mBoxConsoleLevel.Location = new System.Drawing.Point(120, 66);
			this.mBoxConsoleLevel.Name = "mBoxConsoleLevel";
			this.mBoxConsoleLevel.Size = new System.Drawing.Size(112, 21);
			this.mBoxConsoleLevel.TabIndex = 3;
			this.mBoxConsoleLevel.Enter += new System.EventHandler(this.mBoxConsoleLevel_Enter);
			this.mBoxConsoleLevel.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// mLabConsoleLevel
			//
			this.mLabConsoleLevel.Location = new System.Drawing.Point(16, 69);
			this.mLabConsoleLevel.Name = "mLabConsoleLevel";
			this.mLabConsoleLevel.Size = new System.Drawing.Size(104, 16);
			this.mLabConsoleLevel.TabIndex = 19;
			this.mLabConsoleLevel.Text = "Console Log Level:";
			this.mLabConsoleLevel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// mButtonBrowse
			//
			this.mButtonBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.mButtonBrowse.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.mButtonBrowse.Location = new System.Drawing.Point(640, 17);
			this.mButtonBrowse.Name = "mButtonBrowse";
			this.mButtonBrowse.Size = new System.Drawing.Size(25, 21);
			this.mButtonBrowse.TabIndex = 1;
			this.mButtonBrowse.Text = "...";
			this.mButtonBrowse.Click += new System.EventHandler(this.OnBrowseClicked);
			//
			// mBoxFileLevel
			//
			this.mBoxFileLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.mBoxFileLevel.Items.AddRange(new object[] {
			"Off",
			"Severe",
			"Warning",
			"Info",
			"Fine",
			"Finer",
			"Finest"});
			this.mBoxFileLevel.Location = new System.Drawing.Point(120, 42);
			this.mBoxFileLevel.Name = "mBoxFileLevel";
			this.mBoxFileLevel.Size = new System.Drawing.Size(112, 21);
			this.mBoxFileLevel.TabIndex = 2;
			this.mBoxFileLevel.SelectedIndexChanged += new System.EventHandler(this.mBoxFileLevel_SelectedIndexChanged);
			this.mBoxFileLevel.Enter += new System.EventHandler(this.mBoxFileLevel_Enter);
			this.mBoxFileLevel.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// mTxtLogfile
			//
			this.mTxtLogfile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.mTxtLogfile.Location = new System.Drawing.Point(120, 18);
			this.mTxtLogfile.Name = "mTxtLogfile";
			this.mTxtLogfile.Size = new System.Drawing.Size(516, 21);
			this.mTxtLogfile.TabIndex = 0;
			this.mTxtLogfile.TextChanged += new System.EventHandler(this.mTxtLogfile_TextChanged);
			this.mTxtLogfile.Enter += new System.EventHandler(this.mTxtLogFile_Enter);
			this.mTxtLogfile.Validating += new System.ComponentModel.CancelEventHandler(this.OnTextValidating);
			//
			// statusHeader
			//
			this.statusHeader.BackColor = System.Drawing.Color.White;
			this.statusHeader.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.statusHeader.Location = new System.Drawing.Point(48, 35);
			this.statusHeader.Name = "statusHeader";
			this.statusHeader.Size = new System.Drawing.Size(520, 19);
			this.statusHeader.TabIndex = 44;
			this.statusHeader.Text = "Edit .NET Agent settings.";
			//
			// alertIcon
			//
			this.alertIcon.BackColor = System.Drawing.Color.White;
			this.alertIcon.Image = ((System.Drawing.Image)(resources.GetObject("alertIcon.Image")));
			this.alertIcon.Location = new System.Drawing.Point(28, 34);
			this.alertIcon.Name = "alertIcon";
			this.alertIcon.Size = new System.Drawing.Size(16, 16);
			this.alertIcon.TabIndex = 45;
			this.alertIcon.Visible = false;
			//
			// ConfigWizardPage2
			//
			this.Controls.Add(this.alertIcon);
			this.Controls.Add(this.statusHeader);
			this.Controls.Add(this.mButCancel);
			this.Controls.Add(this.btBack);
			this.Controls.Add(this.mButOK);
			this.Controls.Add(this.headerPicBox);
			this.Controls.Add(this.HintTextValue);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.MinimumSize = new System.Drawing.Size(680, 480);
			this.Name = "ConfigWizardPage2";
			this.Size = new System.Drawing.Size(704, 497);
			((System.ComponentModel.ISupportInitialize)(this.headerPicBox)).EndInit();
			this.panel1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox4.ResumeLayout(false);
			this.groupBox4.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion


		/// <summary>
		/// When the page is shown again rather than freshly opened, the server box is overwritten
		/// with the wizard's most used host name. Any address typed earlier on this page is
		/// replaced.
		/// </summary>
		public void ShowConfigWizardPage2(bool wasDialogJustOpened)
		{
			// Calls on a disposed page do nothing, so the wizard can call this without checking
			// the page's state.
			if (!this.IsDisposed)
			{
				this.Visible = true;

				if (wasDialogJustOpened)
				{
					this.HintTextValue.Text = this.HINT_GLOBALSETTING;
				}else{
					// This assignment fires TextChanged, so the replaced host is validated at
					// once.
					mTxtServerName.Text = configWizard.MostUsedHostName;
				}

				// Selecting the whole name means the first keystroke replaces it rather than
				// appending to it.
				mTxtAgentName.SelectAll();
				mTxtAgentName.Focus();
			}

		}

		/// <summary>
		/// Hiding always stores the box contents into the entry first, so navigating away keeps the
		/// edits.
		/// </summary>
		public void HideConfigWizardPage2()
		{
			if (!this.IsDisposed)
			{
				// StoreEntries runs before the page is hidden. It can show the log file message
				// box while the page is still visible.
				this.StoreEntries();

				this.Visible = false;
			}

		}


		/// <summary>
		/// The page is rebound to the new entry and every box is reloaded from it. Edits not yet
		/// stored into the old entry are discarded.
		/// </summary>
		public void UpdateProcessPropertyTextBoxes(AgentEntry NewAgentEntry)
		{
			// No null check is made here. A null entry throws in PopulateFields when it reads
			// AgentName.
			mAgentEntry = NewAgentEntry;

			PopulateFields();
		}

		/// <summary>
		/// Goes through ThreadInvokerForGUI, so it can be set from a thread other than the UI
		/// thread.
		/// </summary>
		public bool EnableBackButton
		{
			set
			{
				// The call is skipped if the button has not been created.
				if (btBack != null)
				{
					ThreadInvokerForGUI.EnableDisableControl(this.btBack, value);
				}
			}  
		}


		#region private methods
		/// <summary>
		/// Copies each entry value into its control. Host, port and the two levels are skipped when
		/// the entry lacks them, so those controls keep their previous text.
		/// </summary>
		private void PopulateFields()
		{
			// AgentName, Proc and CommandLine must not be null here, since StartsWith is called on
			// each. A value that starts with the process-info error message is shown as an empty
			// box rather than as the message.
			if (mAgentEntry.AgentName.StartsWith(ProcessUserUtil.PROCESSINFO_ERROR_MESSAGE))
			{
				mTxtAgentName.Text = String.Empty;
			}
			else
			{
				mTxtAgentName.Text = mAgentEntry.AgentName;	
			}


			if (mAgentEntry.Proc.StartsWith(ProcessUserUtil.PROCESSINFO_ERROR_MESSAGE))
			{
				mTxtProc.Text = "";
			}
			else{
				mTxtProc.Text = mAgentEntry.Proc;
			}

			if (mAgentEntry.CommandLine.StartsWith(ProcessUserUtil.PROCESSINFO_ERROR_MESSAGE))
			{
				mTxtCommandLine.Text = String.Empty;
			}
			else{
				mTxtCommandLine.Text = mAgentEntry.CommandLine;
			}
			
			// The list is rebuilt on every call, so "<any>" is always present exactly once. A
			// concrete path is inserted in front of it at index 0 and selected. If Path is null,
			// nothing is selected.
			mLstPath.Items.Clear();
			mLstPath.Items.Add("<any>");

			if (mAgentEntry.Path != null)
			{
				// Example: Path "<any>" selects the single item. Path "C:\app" gives the items
				// "C:\app" and "<any>", with "C:\app" selected.
				if (mAgentEntry.Path.CompareTo("<any>") == 0)
				{
					mLstPath.SelectedIndex = 0;	
				}
				else
				{
					mLstPath.Items.Insert(0, mAgentEntry.Path);
					mLstPath.SelectedIndex = 0;
				}
			}

			if (mAgentEntry.ServerHost != null)
				mTxtServerName.Text = mAgentEntry.ServerHost;
			// A port of zero or less leaves whatever the box already holds, which is "9998" on a
			// fresh page.
			if (mAgentEntry.ServerPort > 0)
				mTxtServerPort.Text = mAgentEntry.ServerPort.ToString();

			// On a DropDownList combo, setting Text selects the matching item. For example,
			// "LOG_FINER" becomes "Finer" and selects that item. A null level leaves the current
			// selection, which on a fresh page is none.
			String found = TranslateLogLevelToDisplay(mAgentEntry.LogLevelConsole);
			if (found != null)
				mBoxConsoleLevel.Text = found;
			found = TranslateLogLevelToDisplay( mAgentEntry.LogLevelFile);
			if (found != null)
				mBoxFileLevel.Text = found;
			// Unlike host and port, a null log path clears the box instead of keeping its earlier
			// text.
			found = mAgentEntry.LogPath;
			if (found != null)
				mTxtLogfile.Text = found;
			else
				mTxtLogfile.Text = "";
		}

		/// <summary>
		/// stores Values of textboxes.
		/// </summary>
		private void StoreEntries()
		{

			// An empty agent name box never overwrites the stored name, so clearing the box keeps
			// the previous name.
			if (!mAgentEntry.AgentName.Equals(mTxtAgentName.Text) && mTxtAgentName.Text.Length > 0)
			{
				mAgentEntry.AgentName = mTxtAgentName.Text;
				mAgentEntry.Dirty = true;
			}

			// The Proc box is disabled, so it differs from the entry only when PopulateFields
			// blanked an error-message value. In that case Proc is stored as "" and the entry is
			// marked dirty.
			if (!mAgentEntry.Proc.Equals(mTxtProc.Text))
			{
				mAgentEntry.Proc = mTxtProc.Text;
				mAgentEntry.Dirty = true;
			}

			if (mLstPath.Text.Equals("<any>"))
			{
				mLstPath.Text = "<any>";
			}

			// With nothing selected, Text is empty. A null Path then becomes "" and marks the
			// entry dirty, because "".Equals(null) is false.
			if (!mLstPath.Text.Equals(mAgentEntry.Path))
			{
				mAgentEntry.Path = mLstPath.Text;
				mAgentEntry.Dirty = true;
			}

			// CommandLine must be non-null here as well, since Equals is called on it.
			if (!mAgentEntry.CommandLine.Equals(mTxtCommandLine.Text))
			{
				mAgentEntry.CommandLine = mTxtCommandLine.Text;
				mAgentEntry.Dirty = true;
			}

			// A null host is first turned into "" so Equals can be called. An empty box then
			// leaves the entry clean.
			if (mAgentEntry.ServerHost == null)
				mAgentEntry.ServerHost = "";

			if (!mAgentEntry.ServerHost.Equals( mTxtServerName.Text))
			{
				mAgentEntry.ServerHost = mTxtServerName.Text;
				mAgentEntry.Dirty = true;
			}

			// A port that is empty or does not parse as an Int32 is stored as 0. The entry is
			// marked dirty if it held a different port.
			String newString;
			// Examples: "9998" stores 9998. "abc" makes TryParse set 0. An empty box skips parsing
			// and also gives 0.
			int newPort = 0;
			if (mTxtServerPort.Text.Length > 0) {
				Int32.TryParse(mTxtServerPort.Text, out newPort);
			}
			if (newPort != mAgentEntry.ServerPort)
			{
				mAgentEntry.ServerPort = newPort;
				mAgentEntry.Dirty = true;
			}

			// SessionType and User are always written as empty strings. An entry that held a
			// non-empty value is marked dirty even if the user changed nothing on the page.
			newString = "";
			if (mAgentEntry.SessionType == null)
				mAgentEntry.SessionType = "";
			if (newString.Equals("<any>"))
				newString = "";
			if (!mAgentEntry.SessionType.Equals(newString))
			{
				mAgentEntry.SessionType = newString;
				mAgentEntry.Dirty = true;
			}


			newString = "";
			if (mAgentEntry.User == null)
				mAgentEntry.User = "";
			if (!mAgentEntry.User.Equals(newString))
			{
				mAgentEntry.User = newString;
				mAgentEntry.Dirty = true;
			}

			if (mAgentEntry.ServerHost == null)
				mAgentEntry.ServerHost = "";

			// Text that matches no display level, such as an empty combo with nothing selected, is
			// stored as "LOG_INFO".
			newString = TranslateLogLevelToAgent(mBoxConsoleLevel.Text);
			// Example: the combo text "Warning" stores "LOG_WARNING". A null LogLevelConsole
			// always differs from the result, so it is replaced and the entry is marked dirty.
			if (!newString.Equals(mAgentEntry.LogLevelConsole))
			{
				mAgentEntry.LogLevelConsole = newString;
				mAgentEntry.Dirty = true;
			}
     
            newString = TranslateLogLevelToAgent(mBoxFileLevel.Text);
			if (!newString.Equals(mAgentEntry.LogLevelFile))
			{
				mAgentEntry.LogLevelFile = newString;
				mAgentEntry.Dirty = true;
			}
     
            // The permission note appears only when the log path actually changed and is
            // non-empty. Re-storing the same path stays silent.
            newString = mTxtLogfile.Text;
			// newString.Equals(null) is false, so a null LogPath is always replaced. An empty box
			// stores "" and marks the entry dirty without showing the message.
			if (!newString.Equals(mAgentEntry.LogPath))
			{
				mAgentEntry.LogPath = newString;
				mAgentEntry.Dirty = true;
				if (newString.Length > 0)
				{
					 // The box is modal and owned by this page. StoreEntries does not return until
					 // the user confirms it.
					 MessageBox.Show(this, "Note that the User that runs the Process has to have write Privileges for Logfile " + newString + ".", "Logfile", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);	
				}				
			}
		}

		/// <summary>
		/// The display names are all different, so at most one check matches and the order of the
		/// checks does not matter. Examples: "Finest" gives "LOG_FINEST", and "" gives "LOG_INFO".
		/// </summary>
		private static String TranslateLogLevelToAgent(string lvlDisplayString)
		{
			if (lvlDisplayString == null)
				return null;

			// The mapping must stay in step with TranslateLogLevelToDisplay and with the combo
			// items, or a round trip changes the level. Null input maps to null; any other unknown
			// text maps to "LOG_INFO".
			String found = "LOG_INFO";//Default
			if (lvlDisplayString.Equals("Off"))
				found = "LOG_NONE";

			if (lvlDisplayString.Equals("Severe"))
				found = "LOG_SEVERE";

			if (lvlDisplayString.Equals("Warning"))
				found = "LOG_WARNING";

			if (lvlDisplayString.Equals("Info"))
				found = "LOG_INFO";

			if (lvlDisplayString.Equals("Fine"))
				found = "LOG_FINE";

			if (lvlDisplayString.Equals("Finer"))
				found = "LOG_FINER";

			if (lvlDisplayString.Equals("Finest"))
				found = "LOG_FINEST";

			return found;
		}

		/// <summary>
		/// Despite the parameter name, the input is an agent level such as "LOG_NONE", which gives
		/// "Off". The checks are independent and at most one matches.
		/// </summary>
		private static String TranslateLogLevelToDisplay(string lvlDisplayString)
		{
			if (lvlDisplayString == null)
				return null;

			// Null input maps to null, so the combo keeps its current text. Any other unknown
			// agent level maps to "Info".
			String found = "Info";//Default
			if (lvlDisplayString.Equals("LOG_NONE"))
				found = "Off";

			if (lvlDisplayString.Equals("LOG_SEVERE"))
				found = "Severe";

			if (lvlDisplayString.Equals("LOG_WARNING"))
				found = "Warning";

			if (lvlDisplayString.Equals("LOG_INFO"))
				found = "Info";

			if (lvlDisplayString.Equals("LOG_FINE"))
				found = "Fine";

			if (lvlDisplayString.Equals("LOG_FINER"))
				found = "Finer";

			if (lvlDisplayString.Equals("LOG_FINEST"))
				found = "Finest";

			return found;
		}
		#endregion


		#region event handlers
		private void OnOKClicked(object sender, EventArgs e)
		{
			// The Finish button's click saves the edits into the bound entry. This can show the
			// log file message box.
			this.StoreEntries();
		}

		private void OnCancelClicked(object sender, EventArgs e)
		{
			configWizard.CloseConfigWizard(this, null);
		}

		private void OnBrowseClicked(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_LOGFILE;
			System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.Cancel;
			try
			{
				// If the text is an existing directory, the dialog opens there with no file name.
				// Otherwise the text is proposed as the file name.
				if (mTxtLogfile.Text.Length > 0)
				{
					String lpPath = mTxtLogfile.Text;
					// GetFullPath resolves a relative text against the current directory. For
					// malformed text it throws, which lands in the catch below.
					String fullFilePath = System.IO.Path.GetFullPath(lpPath);

                    mDlgFileOpen.InitialDirectory = fullFilePath;
                    if (!System.IO.Directory.Exists(lpPath))
                    {
                        mDlgFileOpen.FileName = lpPath;
                    }
                    else
                    {
                        mDlgFileOpen.FileName = "";
                    }
				}
				
				result = mDlgFileOpen.ShowDialog(this);
			}
			catch (Exception)
			{
				// The dialog is opened again with no preset directory or file name, so a bad text
				// in the box cannot stop browsing.
				mDlgFileOpen.FileName = "";
				mDlgFileOpen.InitialDirectory = "";
				result = mDlgFileOpen.ShowDialog(this);
            }

			// Only OK copies the chosen name. That assignment fires TextChanged, so the new path
			// is validated immediately.
			if (result.Equals(System.Windows.Forms.DialogResult.OK))
			{
				mTxtLogfile.Text = mDlgFileOpen.FileName;
			}

		}

		private void mTxtProc_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_EXECUTABLE;
		}

		private void mTxtAgentName_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_AGENTNAME;
		}

		private void mLstPath_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_PATH;
		}

		private void mTxtServerPort_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_DPORT;
		}

		private void mBoxFileLevel_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_LOGLEVEL;
		}

		private void mBoxConsoleLevel_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_CLOGLEVEL;
		}

		private void mTxtServerName_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_DSERVER;
		}

		private void mTxtLogFile_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_LOGFILE;
		}

		private void mBoxFileLevel_SelectedIndexChanged(object sender, EventArgs e)
		{

		}

		private void mTxtCommandLine_Enter(object sender, EventArgs e)
		{
			this.HintTextValue.Text = HINT_CMDLINE;
		}

		private void mLabFileLevel_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Trims leading and trailing spaces on leaving a box, so stored values never carry them.
		/// Other sender types are ignored.
		/// </summary>
		private void OnTextValidating(object sender, CancelEventArgs e)
		{
			// The same handler is wired to both text boxes and combos. Each type is trimmed
			// through its own Text property.
			TextBox tb = sender as TextBox;
			if (tb != null)
			{
				tb.Text = tb.Text.Trim();
				return;
			}

			ComboBox cb = sender as ComboBox;
			if (cb != null)
			{
				cb.Text = cb.Text.Trim();
				return;
			}
		}

		private void btBack_Click(object sender, EventArgs e)
		{
			// Navigation is left to the owning wizard, which is asked to show page 1.
			configWizard.ShowConfigWizardPage(ConfigWizard.CONFIG_WIZARD_PAGE_1, false);
		}

		private void mButCancel_Click(object sender, EventArgs e)
		{

		}
		#endregion

		/// <summary>
		/// The log file, server and port boxes are the only ones wired to ValidateSettings. The
		/// name, command line, path and level controls never affect the Finish button.
		/// </summary>
		private void mTxtLogfile_TextChanged(object sender, EventArgs e)
		{
			ValidateSettings();
		}

		private void mTxtServerName_TextChanged(object sender, EventArgs e)
		{
			ValidateSettings();
		}

		private void mTxtServerPort_TextChanged(object sender, EventArgs e)
		{
			ValidateSettings();
		}

		/// <summary>
		/// This runs on every keystroke in the log file, server and port boxes. Several checks can
		/// fail at once; each writes statusHeader, so the last failing check decides the message
		/// shown.
		/// </summary>
		private void ValidateSettings() {
			// isValid collects the results of all three fields, so a failure in one field is not
			// undone by a later field that passes.
			bool isValid = true;

			if(mTxtLogfile.Text.Length > 0){
				// Any of these characters anywhere in the text fails the path.
				Char[] invalidChars = new Char[] {'"', '<', '>', '|', '?', '*'};

				foreach(Char ch in invalidChars) {
					if(mTxtLogfile.Text.IndexOf(ch) > -1) {
						isValid = false;
						break;
					}
				}

				// Test for max 2 ':'
				if(mTxtLogfile.Text.Split(':').Length > 2) {
					isValid = false;
				}

				// The path must be absolute. "C:\logs\agent.log" and "\logs\agent.log" match. The
				// relative path "logs\agent.log" does not.
				isValid = isValid && IsValidPath(mTxtLogfile.Text);

				// Does it end with '\\'
				isValid = isValid && !mTxtLogfile.Text.EndsWith("\\");

				if (!isValid) {
					this.statusHeader.Text = this.INVALID_LOGFILE;
					this.mTxtLogfile.ForeColor = Color.Red;
				} else {
					// The command line box's color is used as the normal text color when a red
					// field becomes valid again.
					this.mTxtLogfile.ForeColor = mTxtCommandLine.ForeColor;
				}
			}

			// no validation of IP address, only a ':' in the address is rejected
			if (this.mTxtServerName.Text.IndexOf(":") > -1) {
				this.statusHeader.Text = this.INVALID_ADDRESS;
				this.mTxtServerName.ForeColor = Color.Red;
				isValid = false;
			} else {
				this.mTxtServerName.ForeColor = mTxtCommandLine.ForeColor;
			}

			try {
				// An empty box or a negative number throws here and marks the port invalid.
				UInt32.Parse(mTxtServerPort.Text);
				// The default number style allows surrounding whitespace and a leading "+", so "
				// +5 " also passes this check.
				this.mTxtServerPort.ForeColor = mTxtCommandLine.ForeColor;
			} catch {
				this.statusHeader.Text = this.INVALID_PORT;
				this.mTxtServerPort.ForeColor = Color.Red;
				isValid = false;
			}

			// Finish stays disabled while any field is invalid, so OnOKClicked only stores input
			// that passed these checks.
			this.mButOK.Enabled = isValid;
			// The icon sits next to statusHeader and is shown only while some check fails.
			this.alertIcon.Visible = !isValid;

			// The header text is reset only when every check passes. A failure message stays until
			// all three fields are valid.
			if (isValid) {
				this.statusHeader.Text = "Edit .NET Agent settings.";
			}
		}

		/// <summary>
		/// The first character must be a drive letter, including ä, ö or ü, followed by a colon, or
		/// else a backslash. Every later segment starts after a single backslash and excludes / : *
		/// ? &lt; &gt; " |.
		/// </summary>
		public static bool IsValidPath(string path) {
        	// A new Regex is built on every call. Examples: "C:\logs\agent.log" matches, "C:"
        	// fails because a backslash must follow, and "\\server\share" fails because each
        	// backslash must be followed by another character.
        	System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^(([a-zA-Zäöü]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$");
        	return r.IsMatch(path);
	    }
	}
}
