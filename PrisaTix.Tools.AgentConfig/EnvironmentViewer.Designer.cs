using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Specialized;
namespace PrisaTix.Tools.AgentConfig
{
    public class EnvironmentViewer : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button mButOK;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.ColumnHeader tableColumnVariable;
        private System.Windows.Forms.ColumnHeader tableColumnValue;
        private System.Windows.Forms.ListView environmentTable;

        public EnvironmentViewer(string processName, StringDictionary environmentVariables)
          : base()
        {
            InitializeComponent();
            this.Text = "Environment of " + processName;
            
            foreach (string key in environmentVariables.Keys)
            { 
                ListViewItem table_item = new ListViewItem(key.ToUpper());
                table_item.SubItems.Add(environmentVariables[key]);
                table_item.ToolTipText = key + " = '" + environmentVariables[key] + "'";
                environmentTable.Items.Add(table_item);
            }
        }

        private void mButOK_Click(object sender, System.EventArgs e)
        {
            Close();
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EnvironmentViewer));
            this.mButOK = new System.Windows.Forms.Button();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.tableColumnVariable = new System.Windows.Forms.ColumnHeader();
            this.tableColumnValue = new System.Windows.Forms.ColumnHeader();
            this.environmentTable = new System.Windows.Forms.ListView();
            this.SuspendLayout();
            // 
            // mButOK
            // 
            this.mButOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mButOK.BackColor = System.Drawing.SystemColors.Control;
            this.mButOK.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mButOK.Location = new System.Drawing.Point(661, 492);
            this.mButOK.Name = "mButOK";
            this.mButOK.Size = new System.Drawing.Size(113, 30);
            this.mButOK.TabIndex = 2;
            this.mButOK.Text = "&OK";
            this.mButOK.UseVisualStyleBackColor = false;
            this.mButOK.Click += new System.EventHandler(this.mButOK_Click);
            // 
            // tableColumnVariable
            // 
            this.tableColumnVariable.Text = "Variable";
            this.tableColumnVariable.Width = 250;
            // 
            // tableColumnValue
            // 
            this.tableColumnValue.Text = "Value";
            this.tableColumnValue.Width = 482;
            // 
            // environmentTable
            // 
            this.environmentTable.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.environmentTable.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.tableColumnVariable,
            this.tableColumnValue});
            this.environmentTable.FullRowSelect = true;
            this.environmentTable.GridLines = true;
            this.environmentTable.Location = new System.Drawing.Point(3, 3);
            this.environmentTable.Name = "environmentTable";
            this.environmentTable.ShowItemToolTips = true;
            this.environmentTable.Size = new System.Drawing.Size(780, 478);
            this.environmentTable.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.environmentTable.TabIndex = 8;
            this.environmentTable.UseCompatibleStateImageBehavior = false;
            this.environmentTable.View = System.Windows.Forms.View.Details;
            // 
            // EnvironmentViewer
            // 
            this.AcceptButton = this.mButOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.mButOK;
            this.ClientSize = new System.Drawing.Size(786, 534);
            this.Controls.Add(this.mButOK);
            this.Controls.Add(this.environmentTable);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "EnvironmentViewer";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Environment";
            this.ResumeLayout(false);
        }
    }
}
