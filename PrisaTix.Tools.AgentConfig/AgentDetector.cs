/*
 * Inspects a running process, found by its id, and reports which agent modules it has loaded,
 * their product versions, and whether its profiling environment variables are set. DetectAgents
 * does the work. It fills the module cache and the .NET process type on the ProcessInfo it
 * receives, so later calls with the same object reuse them, and then builds a DetectionResult.
 * CheckProfilingVars and SafeGetProductVersion are its helpers. A process whose type is neither
 * DotNet nor DotNetCore gets null instead of a result.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;

namespace PrisaTix.Tools.AgentConfig
{
    public class AgentDetector
    {
        public DetectionResult DetectAgents(ProcessInfo processInfo)
        {
            var proc = Process.GetProcessById(processInfo.id);

            if (proc == null)
                throw new ProcessNullException();

            if (proc.StartInfo == null)
                throw new StartInfoNullException();
        
            var environmentVars = ProcessEnvironment.GetEnvironmentVariables(proc);

            if (environmentVars == null)
                throw new EnvironmentVarsNullException();

            var result = new DetectionResult();

            // The module list is fetched only when the cache is null or empty. Once fetched it is
            // stored back on processInfo and reused by every lookup below.
            if (processInfo.cachedModules == null || processInfo.cachedModules.Count <= 0)
            {
                processInfo.cachedModules = ProcessUserUtil.GetProcessModulesWithRetry(Process.GetProcessById(processInfo.id), 1u);

                if (processInfo.cachedModules == null || processInfo.cachedModules.Count <= 0)
                {
                    // If the modules still cannot be read, all five DLL statuses become Error and
                    // the method returns early. That result has no process type, profiling flags
                    // or versions, and its AnyError() is true.
                    result.IsBootstrapAgentDllLoaded = DllLoadedStatus.Error;
                    result.IsAgentCoreDllLoaded = DllLoadedStatus.Error;
                    result.IsOneAgentCoreDllLoaded = DllLoadedStatus.Error;
                    result.IsOneAgentDotnetDllLoaded = DllLoadedStatus.Error;
                    result.IsMscorlibNativeImageDllLoaded = DllLoadedStatus.Error;
                    return result;
                }
            }

            // The type is resolved once and cached on processInfo. Later calls skip
            // GetDotNetProcessType.
            if(processInfo.type == ProcessInfo.ProcessType.Unknown)
            {
                processInfo.type = ProcessUserUtil.GetDotNetProcessType(processInfo);
            }

            result.ProcessType = processInfo.type;

            // The runtime decides which variable pair is checked: the COR_ names for .NET
            // Framework and the CORECLR_ names for .NET Core.
            if (result.ProcessType == ProcessInfo.ProcessType.DotNet)
            {
              CheckProfilingVars(environmentVars, result, "COR_ENABLE_PROFILING", "COR_PROFILER");
            }
            else if (result.ProcessType == ProcessInfo.ProcessType.DotNetCore)
            {
              CheckProfilingVars(environmentVars, result, "CORECLR_ENABLE_PROFILING", "CORECLR_PROFILER");
            }
            else
            {
                // No .NET process: Ignoring: returning null value.
                return null;
            }

            // A version info stays null when its module is absent. SafeGetProductVersion then
            // turns it into a null version string.
            FileVersionInfo bootstrapVersionInfo = null;
            FileVersionInfo agentCoreVersionInfo = null;
            FileVersionInfo oneAgentVersionInfo = null;

            ProcessInfo.Module module;
            if (processInfo.TryGetCachedModule("dtagent", out module))
            {
                result.IsBootstrapAgentDllLoaded = DllLoadedStatus.Loaded;
                bootstrapVersionInfo = module.GetFileVersionInfo();
            }

            if (processInfo.TryGetCachedModule("dtagentcore", out module))
            {
                result.IsAgentCoreDllLoaded = DllLoadedStatus.Loaded;
                agentCoreVersionInfo = module.GetFileVersionInfo();
            }

            if (processInfo.TryGetCachedModule("oneagentcore", out module))
            {
                result.IsOneAgentCoreDllLoaded = DllLoadedStatus.Loaded;
                oneAgentVersionInfo = module.GetFileVersionInfo();
            }

            // This writes the same variable as the oneagentcore branch. When both modules are
            // loaded, the oneagentdotnet version is kept because it is checked last.
            if (processInfo.TryGetCachedModule("oneagentdotnet", out module))
            {
                result.IsOneAgentDotnetDllLoaded = DllLoadedStatus.Loaded;
                oneAgentVersionInfo = module.GetFileVersionInfo();
            }

            // If a "mscorlib" module is cached, the native image status is NotLoaded. Otherwise it
            // is Loaded when "mscorlib.ni" is cached and Error when neither is.
            if (processInfo.ContainsCachedModule("mscorlib"))
            {
                result.IsMscorlibNativeImageDllLoaded = DllLoadedStatus.NotLoaded;
            }
            else
            {
                result.IsMscorlibNativeImageDllLoaded = processInfo.ContainsCachedModule("mscorlib.ni") ? DllLoadedStatus.Loaded : DllLoadedStatus.Error;
            }

            result.DtBootstrapAgentVersion = SafeGetProductVersion(bootstrapVersionInfo);
            result.DtAgentVersion = SafeGetProductVersion(agentCoreVersionInfo);
            result.OneAgentVersion = SafeGetProductVersion(oneAgentVersionInfo);
    
            return result;
        }

        /// <summary>
        /// Sets both profiling flags on result from two named variables. StringDictionary lookups
        /// ignore key case, and a missing variable reads as null, which makes its flag false.
        /// Profiling counts as enabled only for the exact values "0x01" or "1", so "0x1" or "true"
        /// give false. The profiler counts as OK for any value wrapped in braces, the form of a
        /// CLSID: "{ABC}" passes and "ABC" fails, and the text inside is not checked.
        /// </summary>
        private static void CheckProfilingVars(StringDictionary environmentVars, DetectionResult result, string cor_enable_prof_varname, string cor_profiler_name)
        {
            // Determine environment variables
            String corEnableProfilingEnvVarValue = environmentVars[cor_enable_prof_varname];
            String corProfilerEnvVarValue = environmentVars[cor_profiler_name];

            // Profilingenabled
            result.IsProfilingEnabled = !String.IsNullOrEmpty(corEnableProfilingEnvVarValue)
                                        && ((corEnableProfilingEnvVarValue == "0x01" || corEnableProfilingEnvVarValue == "1"));

            // PathSet
            result.IsProfilerOK = !String.IsNullOrEmpty(corProfilerEnvVarValue)
                                  && corProfilerEnvVarValue.StartsWith("{") && corProfilerEnvVarValue.EndsWith("}");
        }

        /// <summary>
        /// Returns ProductVersion only when it is non-empty. A null info, a null version or "" all
        /// give null, so callers test for a single case.
        /// </summary>
        private static string SafeGetProductVersion(FileVersionInfo versionInfo)
        {
            if (versionInfo != null && versionInfo.ProductVersion != null && versionInfo.ProductVersion.Length > 0)
                return versionInfo.ProductVersion;
            return null;
        }
    }
}
