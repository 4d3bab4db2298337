/*
 * Carries the outcome of one agent detection: a load status for each of five modules, the detected
 * process type, three product versions and profiling flags. Small helpers summarize these values.
 * A new instance starts with every module status NotLoaded, the booleans false and the versions
 * null.
 */
using System;

using PrisaTix.Tools.AgentConfig;

namespace PrisaTix.Tools.AgentConfig
{
    public class DetectionResult
    {
        // ReSharper disable UnusedAutoPropertyAccessor.Local
        // ReSharper disable InconsistentNaming

        public DllLoadedStatus IsMscorlibNativeImageDllLoaded
        {
            get; 
            set;
        }

        public DllLoadedStatus IsBootstrapAgentDllLoaded
        {
            get; 
            set;
        }

        public DllLoadedStatus IsAgentCoreDllLoaded
        {
            get; 
            set;
        }

        public DllLoadedStatus IsOneAgentCoreDllLoaded
        {
            get;
            set;
        }

        public DllLoadedStatus IsOneAgentDotnetDllLoaded
        {
            get; 
            set;
        }

        public ProcessInfo.ProcessType ProcessType
        {
            get; set; 
        }

        public String DtBootstrapAgentVersion
        {
            get; 
            set;
        }

        public String DtAgentVersion
        {
            get; 
            set;
        }

        public String OneAgentVersion
        {
            get;
            set;
        }

        public Boolean IsProfilingEnabled
        {
            get;
            set;
        }

        public Boolean IsProfilerOK
        {
            get;
            set;
        }

        public Boolean IsUnsupportedCLRVersion
        {
            get;
            set;
        }

        // ReSharper restore InconsistentNaming

        public Boolean IsAnyBootstrapperLoaded()
        {
            // Looks only at the bootstrap module status.
            return IsBootstrapAgentDllLoaded == DllLoadedStatus.Loaded;
        }

        public Boolean IsAnyAgentLoaded()
        {
            // True when any of the three agent modules is Loaded. An Error status counts as not
            // loaded.
            return IsAgentCoreDllLoaded == DllLoadedStatus.Loaded
                   || IsOneAgentCoreDllLoaded == DllLoadedStatus.Loaded
                   || IsOneAgentDotnetDllLoaded == DllLoadedStatus.Loaded;
        }

        public String BootstrapVersion()
        {
            // Returns fixed placeholder text when no version was found.
            if (!String.IsNullOrEmpty(DtBootstrapAgentVersion))
                return DtBootstrapAgentVersion;

            return "<unknown version>";
        }

        public String AgentVersion()
        {
            // DtAgentVersion wins over OneAgentVersion, and the placeholder is used when both are
            // empty. An empty string is treated like null.
            if (!String.IsNullOrEmpty(DtAgentVersion))
                return DtAgentVersion;

            if (!String.IsNullOrEmpty(OneAgentVersion))
                return OneAgentVersion;

            return "<unknown version>";
        }

        /// <summary>
        /// Sets each status explicitly, so a module that is never found reports NotLoaded no matter
        /// what the enum's default value is.
        /// </summary>
        public DetectionResult()
        {
            // ReSharper disable DoNotCallOverridableMethodsInConstructor
            IsMscorlibNativeImageDllLoaded = DllLoadedStatus.NotLoaded;
            IsBootstrapAgentDllLoaded = DllLoadedStatus.NotLoaded;
            IsAgentCoreDllLoaded = DllLoadedStatus.NotLoaded;
            IsOneAgentCoreDllLoaded = DllLoadedStatus.NotLoaded;
            IsOneAgentDotnetDllLoaded = DllLoadedStatus.NotLoaded;
            // ReSharper restore DoNotCallOverridableMethodsInConstructor

        }

        /// <summary>
        /// True when any of the five statuses is Error. Example: all five become Error when the
        /// module list could not be read, while only the mscorlib status is Error when neither
        /// mscorlib nor mscorlib.ni is cached.
        /// </summary>
        public Boolean AnyError()
        {
            return IsMscorlibNativeImageDllLoaded == DllLoadedStatus.Error
                    || IsBootstrapAgentDllLoaded == DllLoadedStatus.Error
                    || IsAgentCoreDllLoaded == DllLoadedStatus.Error
                    || IsOneAgentCoreDllLoaded == DllLoadedStatus.Error
                    || IsOneAgentDotnetDllLoaded == DllLoadedStatus.Error;
        }
    }
}
