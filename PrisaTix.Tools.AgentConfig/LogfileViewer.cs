/*
 * Shows a log file in a read-only rich text box and colors its lines by log level. When the dialog
 * is shown, the file is read with shared access and a worker thread gets the box's lines. The
 * worker walks the lines, works out each line's character offset and sets selection and color
 * through ThreadInvokerForGUI. closeWasPressed is shared between the UI thread and that worker.
 * The closing handlers set it so the loop stops. Two buttons close the dialog or open Explorer
 * with the file selected.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using prisaTix.Command;
using System.Diagnostics;

namespace PrisaTix.Tools.AgentConfig
{
	public class LogfileViewer : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button mButOK;
		private System.Windows.Forms.ToolTip toolTip;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogfileViewer));
			this.mButOK = new System.Windows.Forms.Button();
			this.textBox = new System.Windows.Forms.RichTextBox();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.mButOpenFolder = new System.Windows.Forms.Button();
			this.SuspendLayout();

			//
			// mButOK
			//
			this.mButOK.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.mButOK.BackColor = System.Drawing.SystemColors.Control;
			this.mButOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.mButOK.Location = new System.Drawing.Point(661, 492);
			this.mButOK.Name = "mButOK";
			this.mButOK.Size = new System.Drawing.Size(113, 30);
			this.mButOK.TabIndex = 2;
			this.mButOK.Text = "&OK";
			this.mButOK.UseVisualStyleBackColor = false;
			this.mButOK.Click += new System.EventHandler(this.mButOK_Click);

			//
			// textBox
			//
			this.textBox.Anchor = (System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
			this.textBox.BackColor = System.Drawing.SystemColors.Window;
			this.textBox.Font = new System.Drawing.Font("Courier New", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.textBox.Location = new System.Drawing.Point(3, 3);
			this.textBox.Name = "textBox";
			this.textBox.ReadOnly = true;
			this.textBox.Size = new System.Drawing.Size(780, 478);
			this.textBox.TabIndex = 3;
			this.textBox.Text = "";
			this.textBox.WordWrap = false;
			this.textBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.textBox_LinkClicked);

			//
			// mButOpenFolder
			//
			this.mButOpenFolder.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.mButOpenFolder.BackColor = System.Drawing.SystemColors.Control;
			this.mButOpenFolder.Location = new System.Drawing.Point(512, 492);
			this.mButOpenFolder.Name = "mButOpenFolder";
			this.mButOpenFolder.Size = new System.Drawing.Size(143, 30);
			this.mButOpenFolder.TabIndex = 4;
			this.mButOpenFolder.Text = "Open containing &folder";
			this.mButOpenFolder.UseVisualStyleBackColor = false;
			this.mButOpenFolder.Click += new System.EventHandler(this.mButOpenFolder_Click);

			//
			// LogfileViewer
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(786, 534);
			this.Controls.Add(this.mButOpenFolder);
			this.Controls.Add(this.mButOK);
			this.Controls.Add(this.textBox);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "LogfileViewer";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Log File";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LogfileViewer_FormClosing);
			this.Shown += new System.EventHandler(this.LogfileViewer_Shown);
			this.ResumeLayout(false);
		}
        
		private string logfileName = string.Empty;
		private RichTextBox textBox;
		private Button mButOpenFolder;

		public LogfileViewer(string logfileName)
		{
			InitializeComponent();
			this.logfileName = logfileName;
			this.Text = "Log File - " + logfileName;
		}

		private void colorizeLogLevels(object data)
		{
			try
			{
				// Starts empty, so a non-array argument skips the loop and only resets the
				// selection length.
				string[] lines = new string [] {  };
				if (data is string[])
					lines = (string[])data;
				else
					EventLogWrapper.WriteDebugEntry("LogfileViewe#colorizeLogLevels", "No lines to colorize available.");
					
				int start = 0;
				// Stops early once the dialog is closing or the box is disposed.
				for(int i=0; !closeWasPressed && !textBox.IsDisposed && i < lines.Length; i++)
				{
					string line = lines[i];
					ThreadInvokerForGUI.SetSelectionStart(textBox, start);
					ThreadInvokerForGUI.SetSelectionLength(textBox, line.Length);
					// The checks are not exclusive, so the last match wins. A line with both "
					// info " and " error " ends up red.
					if (line.Contains(" info "))
						ThreadInvokerForGUI.SetSelectionColor(textBox, Color.DarkBlue);
					if (line.Contains(" warning "))
						ThreadInvokerForGUI.SetSelectionColor(textBox, Color.DarkOrange);
					if (line.Contains(" error "))
						ThreadInvokerForGUI.SetSelectionColor(textBox, Color.Red);
					// RichTextBox separates lines with a single '\n', so the next line starts one
					// past this one. For lines "ab" and "cde", the second starts at offset 3.
					start += line.Length + 1;
				}
				// Runs after the loop ends or stops early, leaving no highlighted text at the last
				// offset.
				ThreadInvokerForGUI.SetSelectionLength(textBox, 0);
			}
			catch(Exception ex)
			{
				// Errors are logged, not rethrown, because an unhandled exception on this worker
				// thread would end the process.
				EventLogWrapper.WriteEntry("LogfileViewe#colorizeLogLevels", "An error occurred while colorizing the log file text ("+ex.Message+").");
			}
		}

		private void LogfileViewer_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// Closing from the title bar also stops colorizing, not only the OK button.
			closeWasPressed = true;
		}
        
		private void mButOK_Click(object sender, System.EventArgs e)
		{
			closeWasPressed = true;
			this.Close();
		}
		
		/// <summary>
		/// Written on the UI thread by the closing handlers and read by the colorizing loop on the
		/// worker thread.
		/// </summary>
		private bool closeWasPressed = false;
		private void LogfileViewer_Shown(object sender, System.EventArgs e)
		{
			// A missing file leaves the box empty, with no message.
			if (File.Exists(logfileName))
			{
				try
				{	
					// LoadFile replaces the whole content, so this placeholder disappears when
					// loading succeeds. If loading fails it stays, and the error text is appended
					// after it.
					textBox.AppendText("Loading log file...");
					// FileShare.ReadWrite allows opening a log that another process still has open
					// for writing.
					using (FileStream fileStream = new FileStream(logfileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						textBox.LoadFile(fileStream, RichTextBoxStreamType.PlainText);
					}
					// Colorizing runs on a worker thread so the dialog stays responsive. It gets a
					// snapshot of the lines, and each selection change goes through
					// ThreadInvokerForGUI.
					Thread thread = new Thread(new ParameterizedThreadStart(colorizeLogLevels));
					thread.Start(textBox.Lines);
				}
				catch (Exception ex)
				{
					textBox.AppendText("Error: The file could not be loaded.\n" +
									   "Reason:" + ex.Message);
					EventLogWrapper.WriteEntry("LogfileViewer", "Could not load logfile '"  + logfileName + "' (" + ex.Message + ").", 
						EventLogEntryType.Warning);
				}
			}
		}

		private void textBox_LinkClicked(object sender, System.Windows.Forms.LinkClickedEventArgs e)
		{
			// The shell opens the clicked link text with whatever handler is registered for it.
			Process.Start(e.LinkText);
		}

		private void mButOpenFolder_Click(object sender, System.EventArgs e)
		{
			try
			{
				// "/select," makes Explorer open the containing folder with the file highlighted.
				// The quotes keep paths with spaces as one argument.
				System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + logfileName + "\"");
			}
			catch (Exception ex)
			{
			    MessageBox.Show("An exception occurred: " + ex.ToString());
			}
		}
	}
}
