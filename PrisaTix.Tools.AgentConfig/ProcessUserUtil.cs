using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace PrisaTix.Tools.AgentConfig
{
    /// <summary>
    /// Fills ProcessInfo objects from Win32_Process management objects and from the modules a
    /// process has loaded.
    /// </summary>
    public static class ProcessUserUtil
    {
        /// <summary>
        /// Put in a field that could not be read; the wizard shows such a field empty.
        /// </summary>
        public const string PROCESSINFO_ERROR_MESSAGE = "<not available>";

        /// <summary>
        /// Name, executable path and command line from Win32_Process; cmdLine holds the arguments
        /// after the executable, e.g. "a b" for "\"C:\My App\x.exe\" a b".
        /// </summary>
        public static void GetProcessBasicInfo(ProcessInfo processInfo, ManagementObject mgmtProc)
        {
            string ReadProperty(string name)
            {
                try
                {
                    string value = (string)mgmtProc[name];
                    return value != null ? value : PROCESSINFO_ERROR_MESSAGE;
                }
                catch (Exception)
                {
                    return PROCESSINFO_ERROR_MESSAGE;
                }
            }

            processInfo.name = ReadProperty("Name");
            processInfo.execPath = ReadProperty("ExecutablePath");
            processInfo.fullCmdLine = ReadProperty("CommandLine");
            if (processInfo.fullCmdLine == PROCESSINFO_ERROR_MESSAGE)
            {
                processInfo.cmdLine = PROCESSINFO_ERROR_MESSAGE;
                return;
            }
            string cmdLine = processInfo.fullCmdLine.TrimStart();
            int end = cmdLine.StartsWith("\"") ? cmdLine.IndexOf('"', 1) : cmdLine.IndexOf(' ');
            processInfo.cmdLine = end < 0 ? String.Empty : cmdLine.Substring(end + 1).Trim();
        }

        /// <summary>
        /// User and domain from Win32_Process.GetOwner.
        /// </summary>
        public static void GetProcessUserInfo(ProcessInfo processInfo, ManagementObject mgmtProc)
        {
            try
            {
                object[] owner = new object[2];
                if (Convert.ToUInt32(mgmtProc.InvokeMethod("GetOwner", owner)) == 0)
                {
                    processInfo.user = (string)owner[0];
                    processInfo.domain = (string)owner[1];
                    return;
                }
            }
            catch (Exception)
            {
                // the process has ended or may not be queried
            }
            processInfo.user = PROCESSINFO_ERROR_MESSAGE;
            processInfo.domain = PROCESSINFO_ERROR_MESSAGE;
        }

        /// <summary>
        /// The modules the process has loaded, keyed by file name without extension in lower case
        /// ("mscorlib.ni" for mscorlib.ni.dll). The kernel lists the mapped files at
        /// /proc/&lt;pid&gt;/maps; reading is tried again up to retries more times. Null when it never
        /// succeeds.
        /// </summary>
        public static Dictionary<string, ProcessInfo.Module> GetProcessModulesWithRetry(Process process, uint retries)
        {
            for (uint attempt = 0; attempt <= retries; attempt++)
            {
                try
                {
                    Dictionary<string, ProcessInfo.Module> modules = new Dictionary<string, ProcessInfo.Module>();
                    foreach (string line in File.ReadAllLines("/proc/" + process.Id + "/maps"))
                    {
                        int path = line.IndexOf('/');
                        if (path < 0)
                            continue;
                        string fileName = line.Substring(path);
                        string name = Path.GetFileName(fileName);
                        string key = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
                        if (!modules.ContainsKey(key))
                            modules.Add(key, new ProcessInfo.Module(name, fileName, null));
                    }
                    return modules;
                }
                catch (Exception)
                {
                    // the process may be starting, ending or not readable: try again
                }
            }
            return null;
        }

        /// <summary>
        /// DotNet when the modules show the .NET Framework runtime (mscoree, clr, mscorwks, or Mono's
        /// mscorlib), DotNetCore when they show CoreCLR (coreclr.dll, libcoreclr.so), else Unknown.
        /// </summary>
        public static ProcessInfo.ProcessType GetDotNetProcessType(ProcessInfo processInfo)
        {
            if (processInfo.cachedModules == null)
                return ProcessInfo.ProcessType.Unknown;
            if (processInfo.ContainsCachedModule("coreclr") || processInfo.ContainsCachedModule("libcoreclr"))
                return ProcessInfo.ProcessType.DotNetCore;
            foreach (string runtime in new string[] { "mscoree", "clr", "mscorwks", "mscorlib", "mscorlib.ni" })
            {
                if (processInfo.ContainsCachedModule(runtime))
                    return ProcessInfo.ProcessType.DotNet;
            }
            return ProcessInfo.ProcessType.Unknown;
        }

        /// <summary>
        /// The version resource of the module's file; null when it cannot be read.
        /// </summary>
        public static FileVersionInfo GetModuleFileVersion(ProcessInfo.Module module)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(module.fileName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
