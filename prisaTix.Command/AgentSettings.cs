/*
 * Reads and repairs the machine's registration of native profiler agents through two registry
 * views, a 32-bit one and a 64-bit one that may be null. The constructor stores both views and
 * calls ReadSettings. ReadSettings builds the agent list from COM class registrations, marks the
 * agent named by COR_PROFILER as active, and checks the event log source. Each of these steps sets
 * a flag, and NeedsRepair combines the flags. The repair and install methods write to the registry
 * and then re-read part or all of that state. SetProfiling writes the profiler environment values
 * and keeps each agent's Active flag in step with them.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using prisaTix.Command.RegistryHandler;

namespace prisaTix.Command
{
    public class AgentSettings
    {
        /// <summary>
        /// Machine-wide environment variables live under this key. The COR_* values configure the
        /// .NET Framework profiler and the CORECLR_* values configure the .NET Core profiler.
        /// </summary>
        private const string ENV_REG_KEY = @"System\CurrentControlSet\Control\Session Manager\Environment";
        private const string ENV_REG_COR_PROFILER = "COR_PROFILER";
        private const string ENV_REG_COR_PROFILING = "COR_ENABLE_PROFILING";
        /// <summary>
        /// Written as a string. CheckProfiling only tests that the stored value ends in "1", so
        /// this value passes.
        /// </summary>
        private const string ENV_REG_COR_PROFILING_VAL = "0x01";
        /// <summary>
        /// Only ever deleted, never written, by SetProfilingEnabledInternal.
        /// </summary>
        private const string ENV_REG_COR_PROFILER_PATH = "COR_PROFILER_PATH";
        private const string ENV_REG_CORECLR_PROFILER = "CORECLR_PROFILER";
        private const string ENV_REG_CORECLR_PROFILING = "CORECLR_ENABLE_PROFILING";
        private const string ENV_REG_CORECLR_PROFILER_PATH_32 = "CORECLR_PROFILER_PATH_32";
        private const string ENV_REG_CORECLR_PROFILER_PATH_64 = "CORECLR_PROFILER_PATH_64";

        /// <summary>
        /// Event source "prisaTix Agent" under LOG_MASTER_KEY. RepairEventLogEntry creates it under
        /// that same name.
        /// </summary>
        private const string LOG_REG_KEY = @"SYSTEM\CurrentControlSet\Services\Eventlog\Application\prisaTix Agent";
        private const string LOG_MASTER_KEY = @"SYSTEM\CurrentControlSet\Services\Eventlog\Application";

        /// <summary>
        /// Each agent is a COM class. Its DLL path is the default value of
        /// CLSID\{guid}\InprocServer32 under this key.
        /// </summary>
        private const string CLSID_KEY = @"SOFTWARE\Classes\CLSID";

        private IList<NativeAgent> nativeAgents;
        private NativeAgent activeNativeAgent;
        /// <summary>
        /// Set when a registered agent's DLL cannot be found. Such an agent is left out of
        /// nativeAgents.
        /// </summary>
        private bool nativeAgentSettingsAreErroneous;
        /// <summary>
        /// Set when no supported agent ended up in nativeAgents.
        /// </summary>
        private bool installationNeedsRepair;
        private bool eventLogEntryNeedsRepair;

        private prisaTix.Command.RegistryHandler.IDtRegistry local_machine32;
        /// <summary>
        /// May be null. ReadNativeAgents, RepairNativeAgents and SetProfiling skip the 64-bit view
        /// when it is null.
        /// </summary>
        private prisaTix.Command.RegistryHandler.IDtRegistry local_machine64;

        public AgentSettings(prisaTix.Command.RegistryHandler.IDtRegistry local_machine32, prisaTix.Command.RegistryHandler.IDtRegistry local_machine64)
        {
            this.local_machine32 = local_machine32;
            this.local_machine64 = local_machine64;

            // ReadNativeAgents only ever sets this flag to true, so it has to start out false
            // here.
            installationNeedsRepair = false;
            ReadSettings();
        }

        /// <summary>
        /// The order matters. ReadActiveNativeAgent matches against the list that ReadNativeAgents
        /// has just built.
        /// </summary>
        private void ReadSettings()
        {
            ReadNativeAgents();
            ReadActiveNativeAgent();
            ReadEventLogEntry();
        }

        /// <summary>
        /// Returns the subkey's default (unnamed) value, or null when the subkey is absent. The
        /// subkey is closed in every case. The string cast throws InvalidCastException if the
        /// default value is not a string.
        /// </summary>
        private static string ReadDefaultValueFromSubKey(prisaTix.Command.RegistryHandler.IDtRegistry key, string subkeyname)
        {
            prisaTix.Command.RegistryHandler.IDtRegistry subkey = key.OpenSubKey(subkeyname);
            if (subkey == null)
                return null;
            try
            {
                return (string)subkey.GetValue(null);
            }
            finally
            {
                subkey.Close();
            }
        }

        /// <summary>
        /// Rebuilds nativeAgents from scratch on each call. For each supported GUID it looks up the
        /// InprocServer32 path in both views and reads version data from the DLL. An agent whose
        /// file is missing is skipped, and the erroneous flag is set.
        /// </summary>
        private void ReadNativeAgents()
        {
            nativeAgentSettingsAreErroneous = false;
            nativeAgents = new List<NativeAgent>();

            foreach (string guid in SupportedAgents.GetSupportedAgentGUIDs())
            {
                try
                {
                    string fileVersion = "<unknown>";
                    string specialBuild = "";
                    string cls32bit = "";
                    string cls64bit = "";
                    bool installed = false;
                    bool installed_32bit = false;
                    bool installed_64bit = false;

                    // Null when this GUID has no CLSID registration in the 32-bit view.
                    cls32bit = ReadDefaultValueFromSubKey(local_machine32, @"SOFTWARE\Classes\CLSID\" + guid + @"\InprocServer32");

                    if (cls32bit != null)
                    {
                        // FileVersionInfo.GetVersionInfo throws FileNotFoundException for a
                        // missing file. The catch below turns that into skipping this GUID.
                        FileVersionInfo vinfo = FileVersionInfo.GetVersionInfo(cls32bit);
                        fileVersion = vinfo.FileVersion;
                        specialBuild = vinfo.SpecialBuild;
                        installed_32bit = true;
                        installed = true;
                    }

                    if (local_machine64 != null)
                    {
                        cls64bit = ReadDefaultValueFromSubKey(local_machine64, @"SOFTWARE\Classes\CLSID\" + guid + @"\InprocServer32");
                        if (cls64bit != null)
                        {
                            // fromm v4.0+ if a 32bit and 64bit agent are found it is no longer an error
                            if (cls32bit == null || !cls64bit.Equals(cls32bit))
                            {
                                // When both views hold the same path, the agent counts only as
                                // 32-bit. When the paths differ, the 64-bit DLL's version and
                                // special build overwrite the 32-bit ones.
                                FileVersionInfo vinfo = FileVersionInfo.GetVersionInfo(cls64bit);
                                fileVersion = vinfo.FileVersion;
                                specialBuild = vinfo.SpecialBuild;
                                installed_64bit = true;
                                installed = true;
                            }
                        }
                    }

                    if (installed)
                    {
                        string libDir = null;
                        string libDir64 = null;

                        string agentSubDir32 = null;
                        string agentSubDir64 = null;

                        if (installed_32bit)
                        {
                            // The library root is the part of the path before the agent's relative
                            // lib directory, with trailing backslashes removed. For example,
                            // "C:\A\lib\x.dll" with a mapped dir of "lib\" gives pos 5 and a
                            // libDir of "C:\A".
                            agentSubDir32 = SupportedAgents.MapGUIDToRelativeLibDir(guid, "32");
                            int pos = cls32bit.IndexOf(agentSubDir32);
                            if (pos >= 0)
                            {
                              libDir = TruncateTrailingSlashes(cls32bit.Substring(0, pos));
                            }
                            else
                            {
                                // When the relative dir is not in the path, the library root falls
                                // back to the directory that holds the DLL.
                                libDir = System.IO.Directory.GetParent(cls32bit).FullName;
                            }
                        }

                        if (installed_64bit)
                        {
                            agentSubDir64 = SupportedAgents.MapGUIDToRelativeLibDir(guid, "64");
                            int pos = cls64bit.IndexOf(agentSubDir64);
                            if (pos >= 0)
                            {
                              libDir64 = TruncateTrailingSlashes(cls64bit.Substring(0, pos));
                            }
                            else
                            {
                              libDir64 = System.IO.Directory.GetParent(cls64bit).FullName;
                            }
                        }

                        NativeAgent agent = new NativeAgent(guid, fileVersion, specialBuild,
                                                            libDir, libDir64, agentSubDir32, agentSubDir64,
                                                            installed_32bit, installed_64bit, cls32bit, cls64bit);
                        // Only the bitnesses marked installed are checked. Throwing here lands in
                        // the catch below, so the agent that was just built is never added.
                        if ((installed_32bit && !System.IO.File.Exists(cls32bit)) ||
                            (installed_64bit && !System.IO.File.Exists(cls64bit)))
                        {
                          throw new System.IO.FileNotFoundException();
                        }
                        nativeAgents.Add(agent);
                    }
                }
                catch (FileNotFoundException)
                {
                    // The error does not stop the loop; the next GUID is still read.
                    nativeAgentSettingsAreErroneous = true;
                }
            }

            // An empty list also results when every registered agent had a missing file, so both
            // flags can be set at once.
            if (nativeAgents.Count == 0)
            {
                installationNeedsRepair = true;
            }
        }

        /// <summary>
        /// Uses the 32-bit view only. The value is upper-cased and compared by exact string
        /// equality, so an agent matches only if its guid is stored in upper case. Every other
        /// agent gets Active cleared.
        /// </summary>
        private void ReadActiveNativeAgent()
        {
            activeNativeAgent = null;

            String val = getEnvStringValue(ENV_REG_COR_PROFILER);
            if (val == null)
                return;
            val = val.ToUpper();

            foreach (NativeAgent agent in NativeAgents)
            {
                if (agent.guid == val)
                {
                    agent.Active = true;
                    activeNativeAgent = agent;
                }
                else
                {
                    agent.Active = false;
                }
            }
        }

        /// <summary>
        /// The source is valid only if its key exists, EventMessageFile names an existing file, and
        /// TypesSupported is exactly 7. Any other state, including a value of the wrong type, marks
        /// it for repair.
        /// </summary>
        private void ReadEventLogEntry()
        {
            eventLogEntryNeedsRepair = false;

            prisaTix.Command.RegistryHandler.IDtRegistry logging = local_machine32.OpenSubKey(LOG_REG_KEY);
            if (logging == null)
            {
                eventLogEntryNeedsRepair = true;
                return;
            }

            try
            {
                String file = (String)logging.GetValue("EventMessageFile");
                // A missing value defaults to 0 and fails the check. A DWORD comes back boxed as
                // int, and any other type throws InvalidCastException. The value 7 is the error,
                // warning and information bits together (1 + 2 + 4).
                uint supported = (uint)(int)logging.GetValue("TypesSupported", 0);
                if (file == null || file == "" || !System.IO.File.Exists(file) || supported != 0x7)
                {
                    eventLogEntryNeedsRepair = true;
                    return;
                }
            }
            catch (InvalidCastException)
            {
                eventLogEntryNeedsRepair = true;
                return;
            }
            finally
            {
                logging.Close();
            }
        }

        /// <summary>
        /// True when any of the three checks made by the last reads found a problem.
        /// </summary>
        public bool NeedsRepair
        {
            get { return nativeAgentSettingsAreErroneous || installationNeedsRepair || eventLogEntryNeedsRepair; }
        }

        public bool InstallationNeedsRepair
        {
            get { return installationNeedsRepair; }
        }

        public bool NativeAgentsNeedRepair
        {
            get { return nativeAgentSettingsAreErroneous; }
        }

        public bool EventLogEntryNeedsRepair
        {
            get { return eventLogEntryNeedsRepair; }
        }

        /// <summary>
        /// For each supported GUID whose InprocServer32 path points to a missing file, deletes the
        /// whole CLSID\{guid} tree in that view. A DtRegistryException from the 32-bit view
        /// propagates to the caller. The same error from the 64-bit view is ignored.
        /// </summary>
        public void RepairNativeAgents()
        {
            foreach (string guid in SupportedAgents.GetSupportedAgentGUIDs())
            {
                string cls32bit = ReadDefaultValueFromSubKey(local_machine32, @"SOFTWARE\Classes\CLSID\" + guid + @"\InprocServer32");

                if (cls32bit != null)
                {
                    if (!System.IO.File.Exists(cls32bit))
                    {
                        prisaTix.Command.RegistryHandler.IDtRegistry CLSIDKey = local_machine32.OpenSubKey(CLSID_KEY);
                        try
                        {
                            CLSIDKey.DeleteSubKeyTree(guid);
                        }
                        finally
                        {
                            CLSIDKey.Close();
                        }
                    }
                }

                if (local_machine64 != null)
                {
                    string cls64bit = ReadDefaultValueFromSubKey(local_machine64, @"SOFTWARE\Classes\CLSID\" + guid + @"\InprocServer32");
                    if (cls64bit != null)
                    {
                        if (!System.IO.File.Exists(cls64bit))
                        {
                            try
                            {
                                prisaTix.Command.RegistryHandler.IDtRegistry CLSIDKey = local_machine64.OpenSubKey(CLSID_KEY);
                                try
                                {
                                    CLSIDKey.DeleteSubKeyTree(guid);
                                }
                                finally
                                {
                                    CLSIDKey.Close();
                                }
                            }
                            catch (prisaTix.Command.RegistryHandler.DtRegistryException) { }
                        }
                    }
                }
            }

            // Only the agent list and its two flags are refreshed. ActiveNativeAgent and the event
            // log flag keep their earlier values.
            ReadNativeAgents();
        }

        /// <summary>
        /// Points the event log source at the DLL of the agent with the highest FileVersion,
        /// creating the source key under the Application log if it is absent. Throws
        /// AgentSettingsException when no agent qualifies or a key cannot be opened or created.
        /// </summary>
        public void RepairEventLogEntry()
        {
            ICollection<NativeAgent> agents = NativeAgents;
            // new Version() is 0.0, so an agent wins only with a version above 0.0. Because the
            // comparison is strict, the first of several equal versions is kept.
            Version latestVersion = new Version();
            NativeAgent latestNativeAgent = null;

            foreach (NativeAgent agent in agents)
            {
                Version curVersion = agent.FileVersion;
                if (curVersion > latestVersion)
                {
                    latestNativeAgent = agent;
                    latestVersion = curVersion;
                }
            }

            if (latestNativeAgent == null)
            {
                throw new AgentSettingsException("Could not get latest agent version.");
            }

            // Opened in the 32-bit view only, matching where ReadEventLogEntry looks.
            prisaTix.Command.RegistryHandler.IDtRegistry logging = local_machine32.OpenSubKey(LOG_REG_KEY);

            if (logging == null)
            {
                prisaTix.Command.RegistryHandler.IDtRegistry master = local_machine32.OpenSubKey(LOG_MASTER_KEY);
                if (master == null)
                {
                    throw new AgentSettingsException("Could not open Windows event log registry key.");
                }

                try
                {
                    logging = master.CreateSubKey("prisaTix Agent");
                    if (logging == null)
                    {
                        throw new AgentSettingsException("Could not create key in Windows event log registry key.");
                    }
                }
                finally
                {
                    master.Close();
                }
            }

            try
            {
                // The latest agent's library is the message file; ReadEventLogEntry checks that it
                // exists and that TypesSupported is 7.
                logging.SetValue("EventMessageFile", latestNativeAgent.is32bit ? latestNativeAgent.FileName32 : latestNativeAgent.FileName64);
                logging.SetValue("TypesSupported", 7);
            }
            finally
            {
                logging.Close();
            }

            // The flag is cleared directly instead of re-reading, since both checked values were
            // just written.
            eventLogEntryNeedsRepair = false;
        }

        /// <summary>
        /// Returns the list object itself. ReadNativeAgents replaces it with a new list, so a
        /// reference taken earlier goes stale after a repair or install.
        /// </summary>
        public ICollection<NativeAgent> NativeAgents
        {
            get { return nativeAgents; }
        }

        public NativeAgent ActiveNativeAgent
        {
            get { return activeNativeAgent; }
        }
        
        /// <summary>
        /// Writes the environment values and then updates the Active flags, so at most one agent is
        /// marked active. Registry errors are written to the event log rather than thrown, and
        /// false is returned. If the error comes before the flag update, the active agent stays as
        /// it was.
        /// </summary>
        public bool SetProfiling(bool enable, NativeAgent agent)
        {
            try
            {
                // The 32-bit view is written first. If it throws, the 64-bit view is not touched
                // and the Active flags are unchanged.
                SetProfilingEnabledInternal(local_machine32, enable, agent);
                if (local_machine64 != null)
                    SetProfilingEnabledInternal(local_machine64, enable, agent);
                if (enable)
                {
                    if (activeNativeAgent != null)
                    {
                        activeNativeAgent.Active = false;
                    }
                    activeNativeAgent = agent;
                    activeNativeAgent.Active = true;
                }
                else
                {
                    if (ActiveNativeAgent != null)
                    {
                        ActiveNativeAgent.Active = false;
                    }
                    activeNativeAgent = null;
                }
            }
            catch (prisaTix.Command.RegistryHandler.DtRegistryException e)
            {
                EventLogWrapper.WriteEntry("SetProfiling", e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Enabling writes the same GUID to COR_PROFILER and CORECLR_PROFILER, writes the enable
        /// value for both runtimes and both DLL paths, and removes COR_PROFILER_PATH. Disabling
        /// removes the six values that enabling writes or sets. A null view or a missing
        /// Environment key is skipped silently.
        /// </summary>
        private void SetProfilingEnabledInternal(prisaTix.Command.RegistryHandler.IDtRegistry HKLMKey, bool enable, NativeAgent agent)
        {
            if (HKLMKey == null) return; //return in case of working on 32 bit os

            prisaTix.Command.RegistryHandler.IDtRegistry environment = HKLMKey.OpenSubKey(ENV_REG_KEY);
            if (environment == null) return; // throw in case of 64bit when reading eg. 32bit which no longer works (handled by try/catch)

            try
            {
                if (enable)
                {
                    String guid = agent.guid;
                    environment.SetValue(ENV_REG_COR_PROFILER, guid);
                    environment.SetValue(ENV_REG_COR_PROFILING, ENV_REG_COR_PROFILING_VAL);
                    environment.DeleteValue(ENV_REG_COR_PROFILER_PATH);
                    environment.SetValue(ENV_REG_CORECLR_PROFILER, guid);
                    environment.SetValue(ENV_REG_CORECLR_PROFILING, ENV_REG_COR_PROFILING_VAL);
                    environment.SetValue(ENV_REG_CORECLR_PROFILER_PATH_32, agent.FileName32);
                    environment.SetValue(ENV_REG_CORECLR_PROFILER_PATH_64, agent.FileName64);
                }
                else
                {
                    environment.DeleteValue(ENV_REG_COR_PROFILER);
                    environment.DeleteValue(ENV_REG_COR_PROFILING);
                    environment.DeleteValue(ENV_REG_CORECLR_PROFILER);
                    environment.DeleteValue(ENV_REG_CORECLR_PROFILING);
                    environment.DeleteValue(ENV_REG_CORECLR_PROFILER_PATH_32);
                    environment.DeleteValue(ENV_REG_CORECLR_PROFILER_PATH_64);
                }
            }
            finally
            {
                environment.Close();
            }
        }

        /// <summary>
        /// Reads from the 32-bit view only and closes the key afterward. Returns null when the
        /// Environment key is missing. A value that is not a string throws InvalidCastException.
        /// </summary>
        private String getEnvStringValue(String name)
        {
            prisaTix.Command.RegistryHandler.IDtRegistry environment = local_machine32.OpenSubKey(ENV_REG_KEY);
            if (environment == null)
                return null;
            try
            {
                return (String)environment.GetValue(name);
            }
            finally
            {
                environment.Close();
            }
        }

        /// <summary>
        /// Checks only the stored values, not whether the GUID belongs to a known agent. For
        /// example, COR_PROFILER "{X}" with COR_ENABLE_PROFILING "0x01" or "1" gives true, while
        /// "0x10" or a GUID without braces gives false.
        /// </summary>
        public bool CheckProfiling()
        {
            String val = getEnvStringValue(ENV_REG_COR_PROFILER);
            if (val == null || !val.StartsWith("{") || !val.EndsWith("}"))
                return false;

            val = getEnvStringValue(ENV_REG_COR_PROFILING);
            if (val == null)
                return false;
            if (!val.EndsWith("1"))
                return false;

            return true;
        }
        
        /// <summary>
        /// With create set, it writes CLSID\{newguid} with the default value "Agent" and an
        /// InprocServer32 subkey whose default value is completePath. Without create, it removes
        /// that registration. A null newguid returns false and changes nothing. Otherwise it
        /// returns true after ReadSettings, and any failure is thrown as AgentSettingsException.
        /// </summary>
        public bool InstallNativeAgent(bool is32bit, string completePath, string newguid, bool create)
        {
            prisaTix.Command.RegistryHandler.IDtRegistry local = is32bit ? local_machine32 : local_machine64;

            if (newguid != null)
            {
                prisaTix.Command.RegistryHandler.IDtRegistry CLSIDKey = local.OpenSubKey(CLSID_KEY);
                if (CLSIDKey == null)
                {
                    throw new AgentSettingsException("Could not open CLSID registry key.");
                }
                try
                {
                    if (create)
                    {
                        prisaTix.Command.RegistryHandler.IDtRegistry guidKey = CLSIDKey.CreateSubKey(newguid);
                        if (guidKey == null)
                        {
                            throw new AgentSettingsException("Could not create GUID registry key.");
                        }
                        try
                        {
                            guidKey.SetValue("", "Agent");
                            prisaTix.Command.RegistryHandler.IDtRegistry dllKey = guidKey.CreateSubKey("InprocServer32");
                            if (dllKey == null)
                            {
                                throw new AgentSettingsException("Could not create InprocServer32 registry key.");
                            }
                            try
                            {
                                dllKey.SetValue("", completePath);
                            }
                            finally
                            {
                                dllKey.Close();
                            }
                        }
                        finally
                        {
                            guidKey.Close();
                        }
                    }
                    else
                    {
                        prisaTix.Command.RegistryHandler.IDtRegistry guidKey = CLSIDKey.OpenSubKey(newguid);
                        if (guidKey == null)
                        {
                            throw new AgentSettingsException("Agent with GUID '" + newguid + "' is not installed and can therefore not be removed");
                        }
                        prisaTix.Command.RegistryHandler.IDtRegistry dllKey = guidKey.OpenSubKey("InprocServer32");
                        if (dllKey != null)
                        {
                            // The InprocServer32 handle is closed before its key is deleted.
                            // DeleteSubKeyTree then removes whatever remains under the GUID.
                            dllKey.Close();
                            guidKey.DeleteSubKey("InprocServer32");
                        }
                        guidKey.Close();
                        CLSIDKey.DeleteSubKeyTree(newguid);
                    }
                }
                finally
                {
                    CLSIDKey.Close();
                }

                // Re-reads the agents, the active agent and the event log state so they reflect
                // the change just made.
                ReadSettings();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the supported GUIDs, trying the 32-bit architecture and then the 64-bit one. For
        /// each, it builds the DLL path below the application's base directory and maps that path
        /// to a GUID. The inner call returns true whenever the GUID is not null, so the first
        /// mappable path is registered and ends the search.
        /// </summary>
        public bool InstallNativeAgent()
        {
            string[] guids = SupportedAgents.GetSupportedAgentGUIDs();
            foreach (string guid in guids)
            {
                string[] arches = { "32", "64" };
                foreach (string arch in arches)
                {
                    bool is32bit = (arch=="32");
                    string agentPath = GetAgentPath(guid, arch);
                    string newguid = SupportedAgents.MapNativeAgentToGUID(agentPath);

                    if (newguid != null && InstallNativeAgent(is32bit, agentPath, newguid, true))
                      return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Joins the base directory and the relative lib dir by plain concatenation, then adds the
        /// DLL name with Path.Combine. For example, a base of "C:\App\" with "lib" and "a.dll"
        /// gives "C:\App\lib\a.dll".
        /// </summary>
        private string GetAgentPath(string guid, string arch) {
          //Build the agent path below the current directory
          string currentdir = AppDomain.CurrentDomain.BaseDirectory;
          string subdir = SupportedAgents.MapGUIDToRelativeLibDir(guid, arch);
          string agentdir = currentdir + subdir;
          string agentfile = SupportedAgents.MapGUIDToNativeDll(guid, arch);
          return Path.Combine(agentdir, agentfile);
        }

        /// <summary>
        /// Removes every trailing backslash, one per pass, because LastIndexOf finds the final
        /// character. For example, "C:\A\\" becomes "C:\A" and "\" becomes "". Forward slashes are
        /// left alone, and null is returned unchanged.
        /// </summary>
        public static string TruncateTrailingSlashes(string path)
        {
            if (path == null)
              return path;
            while (path.EndsWith(@"\"))
              path = path.Substring(0, path.LastIndexOf('\\'));
            return path;
        }
    }
}
