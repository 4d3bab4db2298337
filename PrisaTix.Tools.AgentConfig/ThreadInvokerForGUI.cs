/*
 * Static helpers that let background threads read and change WinForms controls. Most methods
 * follow one pattern: if the control reports InvokeRequired, the method passes itself and its
 * arguments to the control's UI thread and returns; when that queued call runs, InvokeRequired is
 * false, so it takes the direct branch and touches the control. Setters use BeginInvoke, so the
 * caller does not wait. Getters use Invoke, which blocks until the UI thread has produced the
 * value. Access to list view items is wrapped in the shared listItemsLock, and one method also
 * computes redundancy warnings for configuration entries.
 */
namespace PrisaTix.Tools.AgentConfig {
	using System;
	using System.Windows.Forms;
	using System.Collections.Generic;
	using System.Text;
	using System.Drawing;
	
	public class ThreadInvokerForGUI {
		/// <summary>
		/// Private delegate types that match the public method signatures, so a method can hand a
		/// reference to itself to Invoke or BeginInvoke along with its arguments.
		/// </summary>
		private delegate void SetCursorInvoker(Control control, Cursor cursor);
		private delegate void EnableDisableControlInvoker(Control control, bool enable);
		private delegate void ShowHideControlInvoker(Control control, bool visible);
		private delegate void SetLabelTextInvoker(Label label, string str);
		private delegate void SetLabelImageIndexInvoker(Label label, int imageIndex);
		private delegate void SetCheckboxTextInvoker(CheckBox checkbox, string str);
		private delegate void SetProgressBarValueInvoker(ProgressBar progressBar, int val);
		private delegate void SetTooltipTextInvoker(ToolTip toolTip, Control control, string caption);
		private delegate void ClearListViewItemsInvoker(ListView listView);
		private delegate void AddProcessListRowInvoker(ListView listView, ListViewItem listViewItem);
		private delegate void AddProcessListRowsInvoker(ListView listView, ListViewItem[] listViewItems);
		private delegate int GetProcessListViewIndexInvoker(ListView listView, ProcessInfo info);
		private delegate ListViewItem GetProcessListViewItemAtInvoker(ListView listView, int index);
		private delegate void RemoveListRowInvoker(ListView listView, int rowIndex);
		private delegate void SelectRowWithProcessIdInvoker(ListView listView, string processId);
		private delegate void SelectRowWithProcessIdForMainWindowInvoker(ListView listView, int processId);
		private delegate void SetSubItemValueInvoker(ListViewItem listViewItem, int subItemIdx, string val);
		private delegate int GetListViewColumnWidthInvoker(ListView listView, int column);
		private delegate void SetListViewColumnWidthInvoker(ListView listView, int column, int width);
		private delegate ListViewItem[] GetListViewItemsInvoker(ListView listView);
		private delegate ListViewItem[] GetCheckedItemsInvoker(ListView listView);
		private delegate ListViewItem[] GetSelectedItemsInvoker(ListView listView);
		private delegate object GetComboBoxSelectedItemInvoker(ComboBox comboBox);
		private delegate int GetComboBoxSelectedIndexInvoker(ComboBox comboBox);
		private delegate void SetRadioButtonTextInvoker(RadioButton radioButton, string str);
		private delegate void CheckRadioButtonInvoker(RadioButton radioButton, bool check);
		private delegate void SetSelectionStartInvoker(RichTextBox richTextBox, int selectionStart);
		private delegate void SetSelectionLengthInvoker(RichTextBox richTextBox, int selectionLength);
		private delegate void SetSelectionColorInvoker(RichTextBox richTextBox, Color selectionColor);

		/// <summary>
		/// Shared lock around list view item access. It is public so other code can lock on the
		/// same object; inside this class it is only taken on the UI-thread branch.
		/// </summary>
		public static object listItemsLock = new object();
		
		public static void SetCursor(Control control, Cursor cursor){
			// A null or disposed control is ignored silently. The check runs again when the queued
			// call re-enters on the UI thread.
			if (control == null || control.IsDisposed) {
				return;
			}
			
			if (control.InvokeRequired){
				// BeginInvoke only queues the call, so the cursor changes after this method has
				// returned.
				control.BeginInvoke(new SetCursorInvoker(SetCursor), new object[] { control, cursor });
			} else {
				control.Cursor = cursor;
			}
		}	
		public static void EnableDisableControl(Control control, bool enable) {
			if (control == null || control.IsDisposed) {
				return;
			}
			
			if (control.InvokeRequired){
				control.BeginInvoke(new EnableDisableControlInvoker(EnableDisableControl), new object[] { control, enable });
			} else {
				control.Enabled = enable;
			}
		}
		public static void ShowHideControl(Control control, bool visible) {
			if (control == null || control.IsDisposed) {
				return;
			}
			
			if (control.InvokeRequired){
				control.BeginInvoke(new ShowHideControlInvoker(ShowHideControl), new object[] { control, visible });
			} else {
				control.Visible = visible;
			}
		}
		public static void SetLabelText(Label label, string str){
			if (label == null || label.IsDisposed) {
				return;
			}
			if (label.InvokeRequired){
				// Arguments after the delegate go into BeginInvoke's params array in the order the
				// delegate declares them.
				label.BeginInvoke(new SetLabelTextInvoker(SetLabelText), label, str);
			} else {
				label.Text = str;
			}
		}
		public static void SetLabelImageIndex(Label label, int imageIndex){
			if (label == null || label.IsDisposed) {
				return;
			}
			if (label.InvokeRequired){
				label.BeginInvoke(new SetLabelImageIndexInvoker(SetLabelImageIndex), label, imageIndex);
			} else {
				label.ImageIndex = imageIndex;
			}
		}
		public static void SetCheckboxText(CheckBox checkbox, string str){
			if (checkbox == null || checkbox.IsDisposed) {
				return;
			}
			if (checkbox.InvokeRequired){
				checkbox.BeginInvoke(new SetCheckboxTextInvoker(SetCheckboxText), checkbox, str);
			} else {
				checkbox.Text = str;
			}
		}
		public static void SetProgressBarValue(ProgressBar progressBar, int val){
			if (progressBar == null || progressBar.IsDisposed) {
				return;
			}
			if (progressBar.InvokeRequired){
				progressBar.BeginInvoke(new SetProgressBarValueInvoker(SetProgressBarValue), progressBar, val);
			} else {
				progressBar.Value = val;
			}
		}
		public static void SetTooltipText(ToolTip toolTip, Control control, string caption){
			if (control == null || control.IsDisposed) {
				return;
			}
			if (control.InvokeRequired){
				// InvokeRequired is decided by the control the tooltip belongs to, not by the
				// ToolTip component.
				control.BeginInvoke(new SetTooltipTextInvoker(SetTooltipText), toolTip, control, caption );
			} else {
				toolTip.SetToolTip(control, caption);
			}
		}
		public static void ClearListViewItems(ListView listView) {
			// A null Items collection is also treated as nothing to do.
			if (listView == null || listView.IsDisposed || listView.Items == null) {
				return;
			}
			if (listView.InvokeRequired){
				listView.BeginInvoke(new ClearListViewItemsInvoker(ClearListViewItems), listView);
			} else {
				lock (listItemsLock)
				{  
    					listView.Items.Clear();
				}
			}
		}
		public static void AddProcessListRow(ListView listView, ListViewItem listViewItem) {
			if (listView == null || listView.IsDisposed || listView.Items == null) {
				return;
			}
			if (listView.InvokeRequired){
				listView.BeginInvoke(new AddProcessListRowInvoker(AddProcessListRow), listView, listViewItem);
			} else {
				lock (listItemsLock)
				{  
					listView.Items.Add(listViewItem);
				}
			}
		}
		
		public static void AddProcessListRows(ListView listView, ListViewItem[] listViewItems) {
			if (listView == null || listView.IsDisposed || listView.Items == null) {
				return;
			}
			if (listView.InvokeRequired){
				listView.BeginInvoke(new AddProcessListRowsInvoker(AddProcessListRows), listView, listViewItems);
			} else {
				lock (listItemsLock)
				{  
					listView.Items.AddRange(listViewItems);
				}
			}
		}
		
		/// <summary>
		/// Finds the row whose fourth column (SubItems[3]) holds the process id as text. For
		/// example, id 1234 matches a cell reading "1234". Returns -1 when no row matches. There is
		/// no null or disposed check here, and Invoke blocks until the UI thread has scanned the
		/// rows and returned the boxed index.
		/// </summary>
		public static int GetProcessListViewIndex(ListView listView, ProcessInfo process) {
			if (listView.InvokeRequired){
				return (int)listView.Invoke(new GetProcessListViewIndexInvoker(GetProcessListViewIndex), listView, process);
			} else {
				lock (listItemsLock)
				{  
					for (int i=0;i<listView.Items.Count;i++) {
						// Rows with fewer than four sub-items are skipped, so short rows never
						// raise an index error.
						if (listView.Items[i].SubItems != null &&listView.Items[i].SubItems.Count>3 && listView.Items[i].SubItems[3] != null && listView.Items[i].SubItems[3].Text == process.id.ToString()) {
							return i;
						}
					}
				}
			}
			return -1;
		}
		
		
		/// <summary>
		/// The index is not range-checked. An out-of-range value throws from the Items indexer, and
		/// Invoke rethrows that exception on the calling thread.
		/// </summary>
		public static ListViewItem GetProcessListViewItemAt(ListView listView, int index) {
			if (listView.InvokeRequired){
				return (ListViewItem)listView.Invoke(new GetProcessListViewItemAtInvoker(GetProcessListViewItemAt), listView, index);
			} else {
				lock (listItemsLock)
				{  
					return (listView.Items[index]);
				}
			}
		}
		
		/// <summary>
		/// Because the removal is queued, rowIndex is applied to the row positions as they stand
		/// when the UI thread runs the call.
		/// </summary>
		public static void RemoveListRow(ListView listView, int rowIndex) {
			if (listView == null || listView.IsDisposed || listView.Items == null) {
				return;
			}
			if (listView.InvokeRequired){
				listView.BeginInvoke(new RemoveListRowInvoker(RemoveListRow), listView, rowIndex);
			} else {
				lock (listItemsLock)
				{  
					listView.Items.RemoveAt(rowIndex);
				}
			}
		}
		/// <summary>
		/// Selects the first row whose fourth column equals processId exactly, then stops. Other
		/// selected rows stay selected. A null id does nothing.
		/// </summary>
		public static void SelectRowWithProcessId(ListView listView, string processId) {
			if (listView == null || listView.IsDisposed || listView.Items == null) {
				return;
			}
			if (processId != null) {
				if (listView.InvokeRequired){
					listView.BeginInvoke(new SelectRowWithProcessIdInvoker(SelectRowWithProcessId), listView, processId);
				} else {
					lock (listItemsLock)
					{  
						foreach (ListViewItem item in listView.Items) {
							if (item.SubItems[3].Text.Equals(processId)) {
								item.Selected=true;
								// SelectedIndices lists rows in ascending order, so the row
								// scrolled into view is the lowest selected row. That is the
								// matched row only when it is the sole selection.
								if (listView.SelectedIndices[0]>-1) {
									listView.EnsureVisible(listView.SelectedIndices[0]);
								}
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Same selection logic, but it matches rows by the ProcessInfo stored in Tag rather than
		/// by column text. Negative ids are ignored.
		/// </summary>
		public static void SelectRowWithProcessIdForMainWindow(ListView listView, int processId) {
			if (listView == null || listView.IsDisposed || listView.Items == null) {
				return;
			}
			if (processId > -1) {
				if (listView.InvokeRequired){
					listView.BeginInvoke(new SelectRowWithProcessIdForMainWindowInvoker(SelectRowWithProcessIdForMainWindow), listView, processId);
				} else {
					lock (listItemsLock)
					{  
						foreach (ListViewItem item in listView.Items) {
							if  (item.Tag != null && item.Tag is ProcessInfo && ((ProcessInfo)item.Tag).id == processId) {
								item.Selected=true;
								if (listView.SelectedIndices[0]>-1) {
									listView.EnsureVisible(listView.SelectedIndices[0]);
								}
								break;
							}
						}
					}
				}
			}
		}
		
		public static void SetSubItemValue(ListViewItem listViewItem, int subItemIdx, string val) {
			// Writes only when the sub-item index already exists and val is non-null. For example,
			// an item with 4 sub-items accepts indexes 0 to 3, and anything else is dropped
			// without error.
			if (listViewItem != null && listViewItem.ListView !=null &&  !listViewItem.ListView.IsDisposed && listViewItem.SubItems.Count>subItemIdx && val != null) {
				if (listViewItem.ListView.InvokeRequired){
					listViewItem.ListView.BeginInvoke(new SetSubItemValueInvoker(SetSubItemValue), listViewItem, subItemIdx, val);
				} else {
					for (int i=listViewItem.SubItems.Count;i<=subItemIdx;i++) {
						listViewItem.SubItems.Add(string.Empty);
					}
					listViewItem.SubItems[subItemIdx].Text=val;
				}
			}
		}
		/// <summary>
		/// Returns int.MinValue for a null or disposed list, a value that cannot be a real column
		/// width. An invalid column index throws from the Columns indexer.
		/// </summary>
		public static int GetListViewColumnWidth(ListView listView, int column) {
			if (listView != null && !listView.IsDisposed) {
				if (listView.InvokeRequired){
					return (int)listView.Invoke(new GetListViewColumnWidthInvoker(GetListViewColumnWidth), listView, column);
				} else {
					lock (listItemsLock)
					{  
						return listView.Columns[column].Width;
					}
				}
			} else {
				return int.MinValue;
			}
		}
		
		public static void SetListViewColumnWidth(ListView listView, int column, int width) {
			if (listView != null && !listView.IsDisposed) {
				if (listView.InvokeRequired){
					listView.BeginInvoke(new SetListViewColumnWidthInvoker(SetListViewColumnWidth), listView, column, width);
				} else {
					listView.Columns[column].Width=width;
				}
			}
		}

		/// <summary>
		/// Copies the items into a new array under the lock, so the caller gets a fixed snapshot of
		/// the same item objects. Returns null when the list is unusable.
		/// </summary>
		public static ListViewItem[] GetListViewItems(ListView listView) {
			if (listView != null && !listView.IsDisposed) {
				if (listView.InvokeRequired){
					return (ListViewItem[])listView.Invoke(new GetListViewItemsInvoker(GetListViewItems), listView);
				} else {
					if (listView.Items != null) {
						lock (listItemsLock)
						{  
							ListViewItem[] items = new ListViewItem[listView.Items.Count];
							listView.Items.CopyTo(items, 0);
							return items;
						}
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Same snapshot approach as GetListViewItems, applied to the checked items.
		/// </summary>
		public static ListViewItem[] GetCheckedItems(ListView listView) {
			if (listView != null && !listView.IsDisposed) {
				if (listView.InvokeRequired){
					return (ListViewItem[])listView.Invoke(new GetCheckedItemsInvoker(GetCheckedItems), listView);
				} else {
					if (listView.CheckedItems != null) {
						lock (listItemsLock)
						{  
							ListViewItem[] items = new ListViewItem[listView.CheckedItems.Count];
							listView.CheckedItems.CopyTo(items, 0);
							return items;
						}
					}
				}
			}
			return null;
		}


		/// <summary>
		/// Invoke makes the caller wait until every entry is updated. The first pass resets every
		/// configuration's color, warning and group to -1. This clears stale marks from entries
		/// that are no longer redundant before the groups are applied. Every Tag is cast to
		/// AgentEntry, so a row with another Tag type throws.
		/// </summary>
		internal static void MarkRedundantConfigurations(ListView listView, List<List<ListViewItem>> groups, IEnumerable<ListViewItem> configurations){
			if (listView == null || listView.IsDisposed) {
				return;
			}
			
			if(listView.InvokeRequired){
				// MethodInvoker with an anonymous delegate captures the three arguments, so no
				// dedicated delegate type is needed.
				listView.Invoke(new MethodInvoker(
					delegate{
						MarkRedundantConfigurations(listView, groups, configurations);
					}
				));
			} else {
				foreach(ListViewItem item in configurations){
					SettingsListView.SetConfigurationItemColor(item, item.Tag as AgentEntry);

					((AgentEntry)item.Tag).RedundancyWarning = null;
					((AgentEntry)item.Tag).RedundancyGroup = -1;
				}
				
				// Each entry in group i gets the shared message and group number i. An entry
				// listed in several groups keeps the values from the last one.
				for(int i = 0; i < groups.Count; i++){
					string infoMessage = GetInfoMessage(groups[i]);
					foreach(ListViewItem configurationItem in groups[i]){
						((AgentEntry)configurationItem.Tag).RedundancyWarning = infoMessage;
						((AgentEntry)configurationItem.Tag).RedundancyGroup = i;
					}
				}
				
				// Repaints every row so the new warning state shows. This is skipped when the list
				// is empty, because the end index would be -1.
				if(listView.Items.Count > 0){
					listView.RedrawItems(0, listView.Items.Count - 1, false);
				}
			}
		}
		
		/// <summary>
		/// Builds the shade for group i recursively. Group 0 is red lightened by 0.5, and each
		/// higher index lightens the previous shade by 0.8. For example, i = 2 gives
		/// Light(Light(Light(Red, 0.5), 0.8), 0.8). Only a non-negative i reaches the base case.
		/// </summary>
		internal static Color GetRedundantColor(int i){
			if (i == 0){
				return ControlPaint.Light(Color.Red, 0.5f);
			} 
			return ControlPaint.Light(GetRedundantColor(i-1), 0.8F);
		}

		/// <summary>
		/// The message lists a header, one bullet per configuration using its Tag's ToString, a
		/// blank line, and a closing advice paragraph.
		/// </summary>
		private static string GetInfoMessage(List<ListViewItem> redundantConfigurations){
			StringBuilder info = new StringBuilder();
			info.Append("The following configurations might match for the same process:\n");
			foreach(ListViewItem item in redundantConfigurations){
				info.AppendLine(" • " + item.Tag.ToString());
			}
			info.AppendLine();
			info.AppendLine("Please make sure your configurations don't match for the same processes, even if they are disabled. Otherwise it is undefined which configuration is used by the agent.");
			return info.ToString();
		}
		
		public static ListViewItem[] GetSelectedItems(ListView listView) {
			if (listView != null && !listView.IsDisposed) {
				if (listView.InvokeRequired){
					return (ListViewItem[])listView.Invoke(new GetSelectedItemsInvoker(GetSelectedItems), listView);
				} else {
					if (listView.SelectedItems != null) {
						lock (listItemsLock)
						{  
							ListViewItem[] items = new ListViewItem[listView.SelectedItems.Count];
							listView.SelectedItems.CopyTo(items, 0);
							return items;
						}
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Invoke already returns object, so the selected item needs no cast. Null means the combo
		/// box was unusable or had no selection.
		/// </summary>
		public static object GetComboBoxSelectedItem(ComboBox comboBox) {
			if (comboBox != null && !comboBox.IsDisposed) {
				if (comboBox.InvokeRequired){
					return (comboBox.Invoke(new GetComboBoxSelectedItemInvoker(GetComboBoxSelectedItem), comboBox));
				} else {
					return comboBox.SelectedItem;
				}
			} else {
				return null;
			}
		}
		/// <summary>
		/// Returns -1 for a null or disposed combo box, the same value SelectedIndex uses when
		/// nothing is selected.
		/// </summary>
		public static int GetComboBoxSelectedIndex(ComboBox comboBox) {
			if (comboBox != null && !comboBox.IsDisposed) {
				if (comboBox.InvokeRequired){
					return (int)(comboBox.Invoke(new GetComboBoxSelectedIndexInvoker(GetComboBoxSelectedIndex), comboBox));
				} else {
					return comboBox.SelectedIndex;
				}
			} else {
				return -1;
			}
		}
		public static void SetRadioButtonText(RadioButton radioButton, string str){
			if (radioButton == null || radioButton.IsDisposed) {
				return;
			}
			if (radioButton.InvokeRequired){
				radioButton.BeginInvoke(new SetRadioButtonTextInvoker(SetRadioButtonText), radioButton, str);
			} else {
				radioButton.Text = str;
			}
		}
		/// <summary>
		/// Sets the checked state with a blocking Invoke.
		/// </summary>
		public static void CheckRadioButton(RadioButton radioButton, bool check){
			if (radioButton == null || radioButton.IsDisposed) {
				return;
			}
			// Runs on every entry. A call from a worker thread therefore sleeps 100 ms on that
			// thread and another 100 ms on the UI thread when it re-enters.
			System.Threading.Thread.Sleep(100);
			if (radioButton.InvokeRequired){
				radioButton.Invoke(new CheckRadioButtonInvoker(CheckRadioButton), radioButton, check);
			} else {
				radioButton.Checked = check;
			}
		}
		/// <summary>
		/// The three RichTextBox setters each queue a separate call. Calls queued from one thread
		/// run on the UI thread in the order they were posted, so calling start, then length, then
		/// color colors the intended range.
		/// </summary>
		public static void SetSelectionStart(RichTextBox richTextBox, int selectionStart){
			if (richTextBox == null || richTextBox.IsDisposed) {
				return;
			}
			if (richTextBox.InvokeRequired){
				richTextBox.BeginInvoke(new SetSelectionStartInvoker(SetSelectionStart), richTextBox, selectionStart);
			} else {
				richTextBox.SelectionStart = selectionStart;
			}
		}
		/// <summary>
		/// Queued like SetSelectionStart. The length counts from the start already set, so it
		/// should be sent after the start.
		/// </summary>
		public static void SetSelectionLength(RichTextBox richTextBox, int selectionLength){
			if (richTextBox == null || richTextBox.IsDisposed) {
				return;
			}
			if (richTextBox.InvokeRequired){
				richTextBox.BeginInvoke(new SetSelectionLengthInvoker(SetSelectionLength), richTextBox, selectionLength);
			} else {
				richTextBox.SelectionLength = selectionLength;
			}
		}
		/// <summary>
		/// Applies the color to whatever selection is current when the queued call runs.
		/// </summary>
		public static void SetSelectionColor(RichTextBox richTextBox, Color selectionColor){
			if (richTextBox == null || richTextBox.IsDisposed) {
				return;
			}
			if (richTextBox.InvokeRequired){
				richTextBox.BeginInvoke(new SetSelectionColorInvoker(SetSelectionColor), richTextBox, selectionColor);
			} else {
				richTextBox.SelectionColor = selectionColor;
			}
		}
	}
}
