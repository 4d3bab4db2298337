/*
 * Keeps a shared cache of running processes keyed by process id, built by pairing WMI
 * Win32_Process instances with System.Diagnostics processes, and raises events as entries are
 * added, changed or removed. GetCurrentProcessList does a synchronous pass that only adds new ids,
 * while RefreshCurrentProcesses starts a background thread that also loads modules, process type
 * and user info and reports progress. Both paths enumerate through GetProcessEnumerable and then
 * call RemoveOutdatedProcesses to drop ids that are no longer running. The static cache is guarded
 * by locking on itself, and refreshThread, refreshThreadAbortRequested and refreshThreadEvent let
 * AbortRefreshCurrentProcesses stop the single refresh thread and wait for it. Events fire on
 * whichever thread is doing the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Management;
using prisaTix.Command;
using System.Security.Principal;
using System.Threading;

namespace PrisaTix.Tools.AgentConfig
{
	public class ProcessListModel
	{
		public class IntEventArg : EventArgs
		{
			public int Int { get; set; }
			public IntEventArg(int i) { Int = i; }
		}

		/// <summary>
		/// Sent once after the loop, because the loop's own reports stay below 100: with 4
		/// processes it reports 0, 25, 50 and 75.
		/// </summary>
		private const int refreshProcessesProgressValue = 100;

		#region Singleton pattern
		private static ProcessListModel instance = null;
		public static ProcessListModel Instance
		{
			get
			{
				if(instance == null)
					instance = new ProcessListModel();
				return instance;
			}
		}

		private ProcessListModel() { }
		#endregion

		#region Public events
		public event EventHandler<ProcessInfo> ProcessAdded;
		public event EventHandler<ProcessInfo> ProcessRemoved;
		public event EventHandler RefreshProcessesStarted;
		public event EventHandler RefreshProcessesFinished;
		public event EventHandler<ProcessInfo> ProcessInfoChanged;
		public event EventHandler<IntEventArg> RefreshProcessesProgressChanged;
		#endregion

		#region Private variables for threading and process list
		/// <summary>
		/// Starts signaled, so an abort wait returns at once if no refresh is running. The refresh
		/// thread resets it at start and sets it in its finally block.
		/// </summary>
		private ManualResetEvent refreshThreadEvent = new ManualResetEvent(true);
		private Thread refreshThread = null;
		/// <summary>
		/// Set by AbortRefreshCurrentProcesses, polled by the refresh thread after each process,
		/// and cleared in the thread's finally block.
		/// </summary>
		private bool refreshThreadAbortRequested = false;

		/// <summary>
		/// Static and shared by both refresh paths. Every access locks on the dictionary itself.
		/// </summary>
		private static Dictionary<int, ProcessInfo> processList = new Dictionary<int, ProcessInfo>();
		#endregion
		/// <summary>
		/// Copies the values under the lock, so callers can enumerate the result while the refresh
		/// thread keeps changing the cache.
		/// </summary>
		public IEnumerable<ProcessInfo> GetCachedProcessList()
		{
			ProcessInfo[] p;
			lock (processList)
			{
				p = new ProcessInfo[processList.Count];
				processList.Values.CopyTo(p, 0);
				return p;
			}
		}

		public void ClearCachedProcesses()
		{
			lock (processList)
				processList.Clear();
		}

		public IEnumerable<ProcessInfo> GetCurrentProcessList()
		{
			// Entries already cached are left as they are; only unseen ids are added, and
			// ProcessAdded is raised after the lock is released.
			foreach (KeyValuePair<ProcessInfo, ManagementObject> p in GetProcessEnumerable(GetProcessManagementObjects()))
			{
				ProcessInfo pInfo = p.Key;

				bool fireProcessAdded = false;
				lock (processList)
				{
					if (processList.ContainsKey(pInfo.id) == false)
					{
						processList.Add(pInfo.id, pInfo);
						fireProcessAdded = true;
					}
				}

				if (fireProcessAdded && ProcessAdded != null)
					ProcessAdded(this, pInfo);
			}
			RemoveOutdatedProcesses();
			return GetCachedProcessList();
		}

		// called by: PropertyChangingMessageFilter#CheckOperation
		public void AbortRefreshCurrentProcesses()
		{
			// Read once, because the refresh thread clears the field when it ends. Background is a
			// flag, so a refresh blocked in a call (WaitSleepJoin) is aborted too.
			Thread thread = refreshThread;
			// Acts only if no abort is pending, then blocks until the refresh thread's finally
			// block sets the event. If the thread ends between the check and WaitOne, the event is
			// already set and the wait returns.
			if (thread != null && thread.IsAlive && (thread.ThreadState & System.Threading.ThreadState.Background) != 0 && refreshThreadAbortRequested == false)
			{
				refreshThreadAbortRequested = true;
				refreshThreadEvent.WaitOne();
			}
		}

		public void RefreshCurrentProcesses()
		{
			// Background is a flag, so a refresh blocked in a call (WaitSleepJoin) also counts.
			Thread thread = refreshThread;
			// Allows only one refresh at a time; a call made while one is running is logged and
			// ignored.
			if (thread != null && thread.IsAlive && (thread.ThreadState & System.Threading.ThreadState.Background) != 0)
			{
				EventLogWrapper.WriteDebugEntry("ProcessListModel#RefreshCurrentProcesses", "There is already a running thread for refreshing the process list. No new one will be created for now.", EventLogEntryType.Information);
				return;
			}

			// The field is assigned before Start, and the thread clears it again in its finally
			// block.
			refreshThread = new Thread(() => RefreshProcessesThreadStart());
			refreshThread.IsBackground = true;
			refreshThread.Start();
		}

		private void RefreshProcessesThreadStart()
		{
			try
			{
				// An abort requested before the thread begins ends it without refreshing, and the
				// finally block still resets the state.
				if (refreshThreadAbortRequested)
					return;

				refreshThreadEvent.Reset();

				if (RefreshProcessesStarted != null)
					RefreshProcessesStarted(this, null);

				EventLogWrapper.WriteDebugEntry("ProcessListModel#RefreshCurrentProcesses", "Started to refresh the list of current processes.", EventLogEntryType.Information);

				List<KeyValuePair<ProcessInfo, ManagementObject>> processesToHandover = new List<KeyValuePair<ProcessInfo, ManagementObject>>();
				ManagementObjectCollection mgmtObjects = GetProcessManagementObjects();

				// Progress is computed before current is incremented, so the first report is 0;
				// with total 200 and current 50 it reports 25.
				int total = mgmtObjects.Count;
				int current = 0;

				foreach (KeyValuePair<ProcessInfo, ManagementObject> p in GetProcessEnumerable(mgmtObjects))
				{
					int percentage = (int)(((float)current / (float)total) * 100);
					if (RefreshProcessesProgressChanged != null)
						RefreshProcessesProgressChanged(this, new IntEventArg(percentage));
					current++;

					ProcessInfo pInfo = p.Key;
					ManagementObject mgmtObj = p.Value;

					System.Diagnostics.Process currentProc;
					// Throws if the process exited after the snapshot; such a process is skipped
					// and not handed to the user pass.
					try { currentProc = System.Diagnostics.Process.GetProcessById(pInfo.id); }
					catch (Exception e) {
						EventLogWrapper.WriteDebugEntry("ProcessListModel#RefreshProcessesThreadStart", "The process won't be listed because the following exception occurred:\n" + e.Message, EventLogEntryType.Information);
						continue; 
					}


                    // Modules are reloaded on every refresh, including for entries that were
                    // already cached.
                    pInfo.cachedModules = ProcessUserUtil.GetProcessModulesWithRetry(currentProc, 1);

					// The type is computed only while it is Unknown, so a later refresh keeps the
					// earlier result.
					if (pInfo.type == ProcessInfo.ProcessType.Unknown)
						pInfo.type = ProcessUserUtil.GetDotNetProcessType(pInfo);

					bool fireProcessAdded = false;
					lock (processList)
					{
						if (processList.ContainsKey(pInfo.id))
						{
							processList[pInfo.id] = pInfo;
							fireProcessAdded = false;
						}
						else
						{
							processList.Add(pInfo.id, pInfo);
							fireProcessAdded = true;
						}
					}

					// Once an abort is pending, a new process is still stored but reported as
					// ProcessInfoChanged instead of ProcessAdded. Existing entries always get
					// ProcessInfoChanged.
					if (fireProcessAdded && refreshThreadAbortRequested == false)
					{
						if (ProcessAdded != null)
							ProcessAdded(this, pInfo);
					}
					else
					{
						if (ProcessInfoChanged != null)
							ProcessInfoChanged(this, pInfo);
					}

					processesToHandover.Add(new KeyValuePair<ProcessInfo, ManagementObject>(pInfo, mgmtObj));

					EventLogWrapper.WriteDebugEntry("ProcessListModel#RefreshCurrentProcesses", "Current Process: \"" + currentProc.ProcessName + " (" + currentProc.Id + ")\"", EventLogEntryType.Information);
					// An abort returns here, which skips outdated removal, the user pass and
					// RefreshProcessesFinished.
					if (refreshThreadAbortRequested)
						return;
				}

				if (RefreshProcessesProgressChanged != null)
					RefreshProcessesProgressChanged(this, new IntEventArg(refreshProcessesProgressValue));

				RemoveOutdatedProcesses();

				EventLogWrapper.WriteDebugEntry("ProcessListModel#RefreshCurrentProcesses", "Found " + processesToHandover.Count + " processes before applying any filters.", EventLogEntryType.Information);

				// Second pass fills user info only where user is empty. ProcessInfoChanged is
				// started with BeginInvoke, so the loop does not wait for handlers.
				foreach (KeyValuePair<ProcessInfo, ManagementObject> p in processesToHandover)
				{
					if (p.Key.user == string.Empty)
					{
						ProcessUserUtil.GetProcessUserInfo(p.Key, p.Value);
						if (ProcessInfoChanged != null)
							ProcessInfoChanged.BeginInvoke(this, p.Key, null, null);
					}

					if (refreshThreadAbortRequested)
						return;
				}
				if (RefreshProcessesFinished != null)
					RefreshProcessesFinished(this, null);
			}
			catch (Exception e)
			{
				// A failure still raises RefreshProcessesFinished, so listeners waiting for the
				// end of a refresh are notified.
				EventLogWrapper.WriteEntry("ProcessListModel#RefreshCurrentProcesses", "Refreshing the list of current processes failed:\n" + e.Message, EventLogEntryType.Warning);
				if (RefreshProcessesFinished != null)
					RefreshProcessesFinished(this, null);
			}
			finally
			{
				// Runs on every exit, including early returns. The event is set last, so a
				// released abort waiter sees the flag and field already cleared.
				refreshThreadAbortRequested = false;
				refreshThread = null;
				refreshThreadEvent.Set();
			}
		}

		/// <summary>
		/// Removes all processes from the cached process list that are not in the list of current processes.
		/// </summary>
		private void RemoveOutdatedProcesses()
		{
			lock (processList)
			{
				// cache processes for faster lookup
				Dictionary<int, System.Diagnostics.Process> procDict = new Dictionary<int, System.Diagnostics.Process>();
				// The indexer assignment keeps one entry per id even if an id appears twice.
				foreach (System.Diagnostics.Process j in System.Diagnostics.Process.GetProcesses())
					procDict[j.Id] = j;

				// Keys are copied first, because removing from the dictionary while enumerating
				// its Keys would throw.
				List<int> keys = new List<int>(processList.Keys);
				foreach (int i in keys)
				{
					if (procDict.ContainsKey(i) == false)
					{
						ProcessInfo pInfo = processList[i];
						processList.Remove(i);
						// ProcessRemoved is raised while the cache lock is still held.
						if (ProcessRemoved != null)
							ProcessRemoved(this, pInfo);
					}
				}
			}
		}
		/// <summary>
		/// Returns a ManagementObjectCollection containing the list of Win32_Processes currently running.
		/// </summary>
		/// <returns>All running processes on the device</returns>
		private ManagementObjectCollection GetProcessManagementObjects()
		{
			ManagementClass moClass = new ManagementClass("Win32_Process");
			return moClass.GetInstances();
		}

		/// <summary>
		/// Returns an IEnumerable that enumerates all processes currently described in a ManagementObjectCollection.
		/// It returns a KeyValuepair for each process. The key is a ProcessInfo object for the process, the value 
		/// is the corresponding ManagementObject.
		/// </summary>
		private IEnumerable<KeyValuePair<ProcessInfo, ManagementObject>> GetProcessEnumerable(ManagementObjectCollection mgmtObjects)
		{
			// A process snapshot is taken so that WMI entries whose process is already gone are
			// dropped.
			Process[] pList = Process.GetProcesses();
			Dictionary<int, Process> procDict = new Dictionary<int, Process>();
			foreach (Process p in pList)
				procDict.Add(p.Id, p);

			ManagementObject[] mgmtObjArray = new ManagementObject[mgmtObjects.Count];
			mgmtObjects.CopyTo(mgmtObjArray, 0);

			// Walks the array backwards, so processes are yielded in reverse of the WMI collection
			// order.
			for (int i = mgmtObjArray.Length - 1; i >= 0; i--)
			{
				ManagementObject mgmtProc = mgmtObjArray[i];
				ProcessInfo processInfo;

				try
				{
					int pID;
					// WMI returns ProcessId as a boxed uint, so it is unboxed as uint before being
					// cast to int.
					try { pID = (int)((uint)mgmtProc["ProcessId"]); }
					catch
					{
						EventLogWrapper.WriteDebugEntry("ProcessListModel#GetProcessEnumerator", "Process id could not be retrieved from Management Object. Therefore the process will not be listed.", EventLogEntryType.Information);
						continue;
					}

					if (pID == 0)
						continue;

					Process proc;
					if (procDict.TryGetValue(pID, out proc) == false)
					{
						EventLogWrapper.WriteDebugEntry("ProcessListModel#GetProcessEnumerator", "Process id retrieved from Management Object could not be found in processes. Therefore the process will not be listed.", EventLogEntryType.Information);
						continue;
					}

					// A cached ProcessInfo is reused, so fields set by earlier passes, such as
					// type and user, carry over. Only new ids get basic info from the management
					// object.
					bool cached;
					lock (processList)
						cached = ProcessListModel.processList.TryGetValue(pID, out processInfo);
					if (cached == false)
					{
						processInfo = new ProcessInfo
						{
							id = pID
						};
						ProcessUserUtil.GetProcessBasicInfo(processInfo, mgmtProc);
					}

					// Entries with an empty name are skipped, whether cached or new.
					if (processInfo.name.Length == 0)
					{
						EventLogWrapper.WriteDebugEntry("ProcessListModel#RefreshCurrentProcesses", "Process name was empty (ID: " + pID + "). Therefore the process will not be listed.", EventLogEntryType.Information);
						continue;
					}
				}
				catch (Exception e)
				{
					EventLogWrapper.WriteDebugEntry("ProcessListModel#RefreshCurrentProcesses", "The process won't be listed because the following exception occurred:\n" + e.Message, EventLogEntryType.Information);
					continue;
				}

				// The yield sits outside the try, because C# does not allow yield return inside a
				// try block that has a catch clause.
				yield return new KeyValuePair<ProcessInfo, ManagementObject>(processInfo, mgmtProc);
			}
		}
	}


	public enum DllLoadedStatus
	{
		Loaded,
		NotLoaded,
		Error
	}
}
