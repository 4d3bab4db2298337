/*
 * Carries what is known about one process as event data: its id, name, command lines, executable
 * path, user, SID, domain, log file and runtime type, plus a cache of its loaded modules keyed by
 * name. Module version info is looked up lazily through ProcessUserUtil and kept once found.
 * cachedModules has no initializer, so it must be assigned before TryGetCachedModule or
 * ContainsCachedModule is called.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace PrisaTix.Tools.AgentConfig
{
    public class ProcessInfo : EventArgs
    {
        public enum ProcessType { DotNet, DotNetCore, Unknown };

        public int id = -1;
        public string name = String.Empty;
        public string cmdLine = String.Empty;
        public string execPath = String.Empty;
        public string fullCmdLine = String.Empty;
        public string user = String.Empty;
        public string processSID = String.Empty;
        public string domain = String.Empty;
        public string logfile = String.Empty;
        public ProcessType type = ProcessType.Unknown;

        public Dictionary<string, Module> cachedModules;

        public class Module
        {
            public string name;
            public string fileName;

            private FileVersionInfo version;

            public Module(string name, string fileName, FileVersionInfo version)
            {
                this.name = name;
                this.fileName = fileName;
                this.version = version;
            }

            public FileVersionInfo GetFileVersionInfo()
            {
                // A null version is looked up on the first call and stored; if that lookup also
                // returns null, the next call tries again.
                if (version == null)
                {
                    version = ProcessUserUtil.GetModuleFileVersion(this);
                }
                return version;
            }
        }

        public bool IsDotNetProcess()
        {
            // Both .NET Framework and .NET Core processes count; Unknown does not.
            return type == ProcessType.DotNet || type == ProcessType.DotNetCore;
        }

        public bool TryGetCachedModule(string moduleName, out Module module)
        {
            module = null;
            return cachedModules.TryGetValue(moduleName, out module);
        }

        public bool ContainsCachedModule(string moduleName)
        {
            return cachedModules.ContainsKey(moduleName);
        }
    }
}
