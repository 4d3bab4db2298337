/*
 * Manages the profiling whitelist, stored as numbered subkeys under
 * SOFTWARE\prisaTix\Agent\Whitelist, together with the per-user knownApps values whose names start
 * with "P_". ReadRegEntries loads the stored whitelist. AddAppEntries then appends known
 * applications from every user hive that no whitelist pattern already covers, and both methods
 * pass entries through FilterEntry. Callers edit the resulting ArrayList of AgentEntry and hand it
 * back to StoreEntries, which writes only dirty entries and numbers new ones with FindNextEntry.
 * RemoveAppEntries deletes the given entries from the whitelist and also removes the knownApps
 * values they cover.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace PrisaTix.Tools.AgentConfig
{
    /// <summary>
    /// The AgentViewHandler holds information about which executables are
    /// whitelisted for profiling.
    /// <p/>
    /// The handler reads the whitelist entries and the known application entries
    /// of the users from the registry and writes changes to them to the registry.
    /// This is to control which process will be profiled.
    /// </summary>

    public class AgentViewHandler
    {

        public AgentViewHandler(prisaTix.Command.RegistryHandler.IDtRegistry local_machine)
        {
            this.local_machine = local_machine;
        }

        #region private members
        /// <summary>
        /// Registry root that ReadRegEntries reads through and that every AgentEntry created here
        /// receives; StoreEntries and RemoveAppEntries use the static DtRegistry roots instead.
        /// </summary>
        prisaTix.Command.RegistryHandler.IDtRegistry local_machine;
        /// <summary>
        /// Show entries that belong to prisaTix processes.
        /// </summary>
        bool mShowDtdServerEntries = false;

        bool mStoreChanges = true;
        #endregion

        #region public properties
        /// <summary>
        /// Flag whether changes are to be stored to the registry.
        /// </summary>
        public bool StoreChanges
        {
            get { return mStoreChanges; }
            set { mStoreChanges = value; }
        }

        /// <summary>
        /// Show entries that belong to prisaTix processes.
        /// </summary>
        public bool ShowDtdServerEntries
        {
            get { return mShowDtdServerEntries; }
            set { mShowDtdServerEntries = value; }
        }

        #endregion
        #region whitelist access

        /// <summary>
        /// Returns false, hiding the entry, only when ShowDtdServerEntries is off and the entry is
        /// java.exe under the 32-bit or 64-bit installation path of a configured native agent;
        /// every other entry is kept. Paths are compared as case-insensitive prefixes, so with a
        /// 64-bit agent installed at "C:\Agent" an entry with Path "c:\agent\jre\bin" and Proc
        /// "Java.exe" is hidden.
        /// </summary>
        private bool FilterEntry(prisaTix.Command.AgentSettings settings, AgentEntry entry)
        {
            if (!ShowDtdServerEntries)
            {
                foreach( prisaTix.Command.NativeAgent agent in settings.NativeAgents )
                {
                    if ((agent.is32bit && entry.Path.ToLower().StartsWith(agent.InstallationPath32.ToLower()))
                        || (agent.is64bit && entry.Path.ToLower().StartsWith(agent.InstallationPath64.ToLower())))
                    {
                        if (entry.Proc.ToLower() == "java.exe")
                            return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Read all entries from the registry.
        /// </summary>
        /// <returns></returns>
        public ArrayList ReadRegEntries(prisaTix.Command.AgentSettings settings)
        {
            ArrayList entries = new ArrayList();
            // CreateSubKey opens the key if it exists and creates it otherwise, so the whitelist
            // key exists after the first read; a null result is tried once more before the method
            // throws.
            prisaTix.Command.RegistryHandler.IDtRegistry whitelist = local_machine.CreateSubKey("SOFTWARE\\prisaTix\\Agent\\Whitelist");
            if (whitelist == null)
                whitelist = local_machine.CreateSubKey("SOFTWARE\\prisaTix\\Agent\\Whitelist");
            if (whitelist == null)
                throw new InvalidOperationException("Failed to create/open Registry key for whitelist");
            try
            {
                string[] strSubKeyNames = whitelist.GetSubKeyNames();

                AgentEntry entry;
                // Each subkey of the whitelist key becomes one AgentEntry, and it is kept only if
                // FilterEntry passes it; the finally block closes the key even when reading a
                // subkey throws.
                foreach (string strSubKeyName in strSubKeyNames)
                {
                    entry = new AgentEntry(local_machine);
                    entry.readRegKey(whitelist, strSubKeyName);
                    if (FilterEntry(settings, entry))
                        entries.Add(entry);
                }
            }
            finally {
                whitelist.Close();
            }
            return entries;
        }

        /// <summary>
        /// Works in two phases. First it deletes every P_ value under each user's knownApps key in
        /// the 32-bit user view that one of the given entries covers, using the wildcard rules of
        /// HasWhitelistEntry. Then it deletes the whitelist subkey named by each entry's Setting. A
        /// null list does nothing.
        /// </summary>
        public void RemoveAppEntries(ArrayList entries)
        {
            if (entries == null)
                return;

            prisaTix.Command.RegistryHandler.IDtRegistry lKnownAppsKey;
            string allvalues;
            string[] split;
            string lProcessName;
            string lProcessPath;
            string lProcessCmdLine;

            foreach (string subKeyName in prisaTix.Command.RegistryHandler.DtRegistry.Users32.GetSubKeyNames())
            {
                lKnownAppsKey = prisaTix.Command.RegistryHandler.DtRegistry.Users32.OpenSubKey(subKeyName + "\\SOFTWARE\\prisaTix\\Agent\\knownApps");
                if (lKnownAppsKey != null)
                {
                    try
                    {
                        foreach (string valueName in lKnownAppsKey.GetValueNames())
                        {
                            if (valueName.StartsWith("P_"))
                            {
                                allvalues = (string)lKnownAppsKey.GetValue(valueName);
                                split = SplitUserAppEntry(allvalues);
                                lProcessPath = split[0];
                                lProcessName = split[1];
                                lProcessCmdLine = split[2];
                                if (HasWhitelistEntry(entries, lProcessPath, lProcessName, lProcessCmdLine))
                                {
                                    lKnownAppsKey.DeleteValue(valueName);
                                }
                            }
                        }
                    }
                    finally
                    {
                        lKnownAppsKey.Close();
                    }
                }
            }
            // Only a DtRegistryException from this second phase is caught; it is logged to the
            // event log and the method returns, and knownApps values deleted in the first phase
            // stay deleted.
            try{
                // Only the 32-bit local machine view is opened; if the key is missing nothing is
                // deleted, and entries with a null Setting were never stored, so they are skipped.
                prisaTix.Command.RegistryHandler.IDtRegistry lWhitelistKey = prisaTix.Command.RegistryHandler.DtRegistry.LocalMachine32.OpenSubKey("SOFTWARE\\prisaTix\\Agent\\Whitelist");
                if( lWhitelistKey != null )
                {
                    try
                    {
                        foreach (AgentEntry entry in entries)
                        {
                            if (entry.Setting != null)
                            {
                                lWhitelistKey.DeleteSubKey(entry.Setting);
                            }
                        }
                    }
                    finally
                    {
                        lWhitelistKey.Close();
                    }
                }
            }catch (prisaTix.Command.RegistryHandler.DtRegistryException)
            {
                prisaTix.Command.EventLogWrapper.WriteEntry("SetProfiling", "Whitelist access in registry failed - check permissions?");
                return;
            }
        }

        /// <summary>
        /// Splits a knownApps value into directory, file name and the text after the last ';'. For
        /// "C:\App\bin\app.exe;42" it yields "C:\App\bin", "app.exe" and "42"; without a ';', or
        /// with one only at index 0, the third element is empty. Callers use that third element as
        /// the command line.
        /// </summary>
        private string[] SplitUserAppEntry(string entry)
        {
            string sessionUniqueID = "";
            int sessionUFIndex = entry.LastIndexOf(";");
            //old versions did not have a unique identifier bound to the entry
            if (sessionUFIndex > 0)
            {
                sessionUniqueID = entry.Substring(sessionUFIndex + 1);
                entry = entry.Substring(0, sessionUFIndex);
            }
            string lProcessPath = entry.Substring(0, entry.LastIndexOf("\\"));
            string lProcessName = entry.Substring(entry.LastIndexOf("\\") + 1);
            return new string[] { lProcessPath, lProcessName, sessionUniqueID};
        }

        /// <summary>
        /// Add entries from the AppAccess registry key.
        /// </summary>
        /// <param name="whitelist">List of existing entries to be extended.</param>
        public ArrayList AddAppEntries(prisaTix.Command.AgentSettings settings, ArrayList whitelist)
        {
            // A null list is replaced by a new one, so callers must use the returned list rather
            // than the argument.
            if (whitelist == null)
                whitelist = new ArrayList();
            // Shared by both GetAppEntriesFromKey calls, so a raw value seen in both the 32-bit
            // and 64-bit user views, or under several users, is handled only once.
            ArrayList doubleItemcheck = new ArrayList();

            whitelist = GetAppEntriesFromKey(prisaTix.Command.RegistryHandler.DtRegistry.Users32, doubleItemcheck, settings, whitelist);
            whitelist = GetAppEntriesFromKey(prisaTix.Command.RegistryHandler.DtRegistry.Users64, doubleItemcheck, settings, whitelist);
            return whitelist;
        }
        /// <summary>
        /// For every user subkey that has a knownApps key, each P_ value not seen before (compared
        /// ignoring case) is split into parts. It becomes a new AgentEntry unless the whitelist
        /// already covers it or FilterEntry rejects it. Entries appended here take part in later
        /// HasWhitelistEntry checks, so later values they cover are not added again.
        /// </summary>
        private ArrayList GetAppEntriesFromKey(prisaTix.Command.RegistryHandler.IDtRegistry users_key, ArrayList doubleItemcheck, prisaTix.Command.AgentSettings settings, ArrayList whitelist)
        {
            prisaTix.Command.RegistryHandler.IDtRegistry lKnownAppsKey;
            bool itemfound;
            string allvalues;
            string[] split;
            string lProcessName;
            string lProcessPath;
            string lProcessCmdLine;
            AgentEntry entry;
            foreach (string subKeyName in users_key.GetSubKeyNames())
            {
                lKnownAppsKey = users_key.OpenSubKey(subKeyName + "\\SOFTWARE\\prisaTix\\Agent\\knownApps");
                if (lKnownAppsKey != null)
                {
                    try
                    {
                        foreach (string valueName in lKnownAppsKey.GetValueNames())
                        {
                            if (valueName.StartsWith("P_"))
                            {
                                itemfound = false;
                                allvalues = (string)lKnownAppsKey.GetValue(valueName);
                                foreach (string item in doubleItemcheck)
                                {
                                    if (item.ToLower().Equals(allvalues.ToLower()))
                                    {
                                        itemfound = true;
                                        break;
                                    }
                                }
                                if (!itemfound)
                                {
                                    // The raw value is recorded before splitting, so a repeat is
                                    // skipped even when FilterEntry dropped the first occurrence.
                                    doubleItemcheck.Add(allvalues);
                                    split = SplitUserAppEntry(allvalues);
                                    lProcessPath = split[0];
                                    lProcessName = split[1];
                                    lProcessCmdLine = split[2];
                                    Console.WriteLine("Executable : {1}: {0} = {2} and {3};{4}", new object[] { allvalues, valueName, lProcessPath, lProcessName, lProcessCmdLine });
                                    if (!HasWhitelistEntry(whitelist, lProcessPath, lProcessName, lProcessCmdLine))
                                    {
                                        entry = new AgentEntry(lProcessPath, lProcessName, lProcessCmdLine, local_machine);
                                        if (FilterEntry(settings, entry))
                                            whitelist.Add(entry);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        lKnownAppsKey.Close();
                    }
                }
            }
            return whitelist;
        }
        /// <summary>
        /// Check whether a line in the whitelist makes an entry for the provided parameters redundant.
        /// </summary>
        /// <param name="whitelist">Whitelist content.</param>
        /// <param name="strPath">Process path to be checked.</param>
        /// <param name="strProc">Process name to be checked.</param>
        /// <param name="strCmdLine">Process command line to be checked.</param>
        /// <returns>True if one line in the whitelist makes an entry for the provided parameters redundant.</returns>
        public bool HasWhitelistEntry(ArrayList whitelist, string strPath, string strProc, string strCmdLine)
        {
            bool eq = true;

            foreach (AgentEntry entry in whitelist)
            {
                eq = true;

                // A field equal to "*" matches anything, and any other field must equal the
                // argument ignoring case; all three fields must match for an entry to count.
                // Example: Path "*", Proc "app.exe" and CommandLine "*" cover app.exe in any
                // directory. An empty whitelist returns false.
                if (!entry.Proc.Equals("*") && !entry.Proc.ToLower().Equals(strProc.ToLower()))
                    eq = false;
                if (!entry.Path.Equals("*") && !entry.Path.ToLower().Equals(strPath.ToLower()))
                    eq = false;
                if (!entry.CommandLine.Equals("*") && !entry.CommandLine.ToLower().Equals(strCmdLine.ToLower()))
                    eq = false;

                if (eq)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as any entry is Dirty; an empty list yields false, and a null list
        /// throws.
        /// </summary>
        public bool CheckHasChanged(ArrayList entries)
        {
            if (entries == null)
                throw new ArgumentNullException("entries");
            foreach (AgentEntry entry in entries)
            {
                if (entry.Dirty)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Store list of entries to registry.
        /// </summary>
        /// <param name="entries">List of entries to store.</param>
        public void StoreEntries(ArrayList entries)
        {
            if (entries == null)
                throw new ArgumentNullException("entries");
            // Nothing is opened or written when no entry is dirty.
            if( !CheckHasChanged(entries))
                return;
            // The 32-bit view is tried first, then the 64-bit view. The key is only opened here,
            // never created, so it must already exist.
            prisaTix.Command.RegistryHandler.IDtRegistry whitelist = prisaTix.Command.RegistryHandler.DtRegistry.LocalMachine32.OpenSubKey("SOFTWARE\\prisaTix\\Agent\\Whitelist");
            if (whitelist == null)
            {
               whitelist = prisaTix.Command.RegistryHandler.DtRegistry.LocalMachine64.OpenSubKey("SOFTWARE\\prisaTix\\Agent\\Whitelist");
               if (whitelist == null)
                   throw new InvalidOperationException("Registry key \"SOFTWARE\\prisaTix\\Agent\\Whitelist\" cannot be opened for write");
            }
            try {
                prisaTix.Command.RegistryHandler.IDtRegistry entryKey;
                foreach (AgentEntry entry in entries)
                {
                    if (entry.Dirty)
                    {
                        entryKey = null;
                        // A null Setting marks an entry that is not yet in the registry, and it
                        // gets the next free number before its subkey is created. Because the
                        // number is stored on the entry at once, the next new entry in the same
                        // loop gets a higher number.
                        if (entry.Setting == null)
                        {
                            entry.Setting = FindNextEntry(entries);
                            entryKey = whitelist.CreateSubKey(entry.Setting);
                        }
                        else {
                            entryKey = whitelist.OpenSubKey(entry.Setting);
                        }
                        if (entryKey == null)
                            throw new InvalidOperationException("Registry key \"SOFTWARE\\prisaTix\\Agent\\Whitelist\\" + entry.Setting + "\" cannot be opened for write");
                        entry.storeRegKey(entryKey);
                        entryKey.Close();
                    }
                }
            }finally{
                whitelist.Close();
            }
        }
        /// <summary>
        /// Find string representation of a free entry in the whitelist registry key.
        /// </summary>
        /// <param name="entries">List of entries with settings used so far.
        /// (Just check for greatest number used not for insertions in order to reuse
        /// deleted entries.)</param>
        /// <returns></returns>
        public string FindNextEntry(ArrayList entries)
        {
            // Returns one more than the highest numeric Setting in the list, or "1" if none is
            // set, so numbers below the maximum are not reused. Example: Settings "1", "4" and
            // null give "5". Every non-null Setting must parse as an int, otherwise int.Parse
            // throws.
            int next = 1;

            int entryValue;
            foreach (AgentEntry entry in entries)
            {
                if (entry.Setting != null)
                {
                    entryValue = int.Parse(entry.Setting);
                    if (entryValue >= next)
                        next = entryValue + 1;
                }
            }
            return next.ToString();
        }
        #endregion
    }
}
