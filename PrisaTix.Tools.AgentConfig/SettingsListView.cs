/*
 * Shows agent entries as a checkable, sortable details list, keeping each entry object in its
 * row's Tag. resetItems and addItem build rows, and updateItem copies an entry's fields into the
 * columns, colours the row and re-sorts. Each header click installs a comparer built from the
 * previous one, so repeated clicks on one column toggle the order.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using PrisaTix.Tools.AgentConfig;

namespace PrisaTix.Tools.AgentConfig
{
	/// <summary>
	/// List of the configured agents
	/// </summary>
	public class SettingsListView : System.Windows.Forms.ListView
	{
		#region sub-classes
		/// <summary>
		/// Orders rows by the text in one column index, where index 0 is the row's own Text.
		/// </summary>
		private class ListViewItemSort : System.Collections.IComparer
		{
			int col;
			SortOrder sorting;

			public ListViewItemSort()
			{
				col = 0;
				sorting = SortOrder.Descending;
			}
			/// <summary>
			/// Clicking the same column again flips between Ascending and Descending; a new column,
			/// or no previous comparer of this type, starts at Descending.
			/// </summary>
			public ListViewItemSort(int column, IComparer oldComparer)
			{
				ListViewItemSort oldSort = oldComparer as ListViewItemSort;

				if (oldSort != null)
				{
					if (column == oldSort.col)
					{
						sorting = (oldSort.sorting == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
					}
					else
					{
						sorting = SortOrder.Descending;
					}
				}
				else
				{
					sorting = SortOrder.Descending;
				}

				col = column;
			}

			#region IComparer interface implementation
			public int Compare(object x, object y)
			{
				ListViewItem itemx = (ListViewItem)x;
				ListViewItem itemy = (ListViewItem)y;

				// Rows with too few subitems compare as empty text instead of throwing.
				string itemxColText = (itemx.SubItems!=null && itemx.SubItems.Count>col) ? itemx.SubItems[col].Text : "";
				string itemyColText = (itemy.SubItems!=null && itemy.SubItems.Count>col) ? itemy.SubItems[col].Text : "";

				int returnVal = string.Compare(itemxColText, itemyColText);

				// Determine whether the sort order is descending.
				if  (sorting != SortOrder.Descending)
					return -returnVal;
				else
					return returnVal;
			}
			#endregion
		}
		#endregion


		private ColumnHeader mHdrAgent = new ColumnHeader();

		private ColumnHeader mHdrPath = new ColumnHeader();

		private ColumnHeader mHdrProc = new ColumnHeader();
		private ColumnHeader mHdrCmdLine = new ColumnHeader();

		private ColumnHeader mHdrAppType = new ColumnHeader();

		/// <summary>
		/// Source for resetItems; rows added only through addItem are not put here and vanish on
		/// the next reset.
		/// </summary>
		private ArrayList mLstConfiguredAgents;

		public SettingsListView()
		{
			mLstConfiguredAgents = new ArrayList();
			InitializeControl();
			initializeHeaders();
			InitializeEventHandlers();
			initializeSort();
		}

		private void initializeSort()
		{
			this.ListViewItemSorter = new ListViewItemSort();
		}

		private void OnColumnClick (object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			// The current sorter is passed in so the new one can toggle the order when the same
			// column is clicked twice.
			this.ListViewItemSorter = new ListViewItemSort(e.Column, this.ListViewItemSorter);
			this.Sort();
		}

		

		private void InitializeEventHandlers()
		{
			this.ColumnClick += new ColumnClickEventHandler(this.OnColumnClick);
		}

		

		/// <summary>
		/// This method sets the display properties of the list view
		/// </summary>
		private void InitializeControl()
		{
			this.CheckBoxes = true;
			this.View = System.Windows.Forms.View.Details;
			this.FullRowSelect = true;
			this.MultiSelect = true;
			this.GridLines = true;
		}


		/// <summary>
		/// This method creates all column headers for the agents ListView
		/// </summary>
		private void initializeHeaders()
		{
			// Agent Name
			this.mHdrAgent.Text = "Agent";
			this.mHdrAgent.Width = 150;
			this.Columns.Add(this.mHdrAgent);

			// Proc
			this.mHdrProc.Text = "Process";
			this.mHdrProc.Width = 150;
			this.Columns.Add(this.mHdrProc);

			// Cmd Line
			this.mHdrCmdLine.Text = "Command Line";
			this.mHdrCmdLine.Width = 130;
			this.Columns.Add(this.mHdrCmdLine);

			// Path
			this.mHdrPath.Text = "Path";
			this.mHdrPath.Width = 220;
			this.Columns.Add(this.mHdrPath);		
			
			// App Type
			this.mHdrAppType.Text = "Application Type";
			this.mHdrAppType.Width = 100;
			this.Columns.Add(this.mHdrAppType);
		}	

		public void resetItems()
		{
			Items.Clear();
			foreach (AgentEntry entry in mLstConfiguredAgents)
			{
				addItem(entry,false);
			}
		}

		public ListViewItem addItem(AgentEntry entry,bool doSelect)
		{
			ListViewItem item = new ListViewItem();
			item.Tag = entry;
			// The row is added before updateItem so that its Sort includes the row; resetItems
			// therefore sorts once per entry.
			this.Items.Add(item);
			item.Selected = doSelect;
			updateItem(item);

			return item;
		}

		public void updateItem(ListViewItem item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (item.Tag == null)
			{
				throw new ArgumentNullException("item.Tag");
			}
			AgentEntry entry = (AgentEntry)item.Tag;
			
			item.SubItems.Clear();

			item.Text = entry.AgentName;
			item.Checked = entry.Active;
			// With Text in column 0, these four fill columns 1 to 4 and must stay in the header
			// order Process, Command Line, Path, Application Type.
			item.SubItems.AddRange( new string[] { entry.Proc,entry.CommandLine,entry.Path,entry.AppType} );

			SetConfigurationItemColor(item, entry);

			Sort();
		}

		internal static void SetConfigurationItemColor(ListViewItem item, AgentEntry entry)
		{
			// Exact, case-sensitive matches on the two worker-process types get a NavajoWhite
			// background; any other type is reset to white.
			if (entry.AppType.Equals("ASP.NET Worker Process") || entry.AppType.Equals("IIS Worker Process"))
				item.BackColor = Color.NavajoWhite;
			else
				item.BackColor = Color.White;
		}

		public void setActivation(ListViewItem item, bool active)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			if (item.Tag == null)
				throw new ArgumentNullException("item.Tag");

			AgentEntry entry = (AgentEntry)item.Tag;
			// Only a real change marks the entry Dirty; the row's check box and columns are left
			// as they are.
			if (entry.Active != active)
			{
				entry.Active = active;
				entry.Dirty = true;
			}
		}

		public ArrayList getListItems()
		{
			// Entries come back in the current displayed order, not the order of ConfiguredItems.
			ArrayList result = new ArrayList(this.Items.Count);
			foreach (ListViewItem item in this.Items)
			{
				if (item.Tag == null)
				{
					throw new InvalidOperationException(@"Tag of item """ + item.Text + @""" was null");
				}

				result.Add(item.Tag);
			}

			return result;
		}

		public ArrayList ConfiguredItems
		{
			get { return mLstConfiguredAgents; }
			// Replacing the list rebuilds every row; the getter hands out the same list, so edits
			// to it show only after resetItems.
			set { mLstConfiguredAgents = value; resetItems(); }
		}
	}
}
