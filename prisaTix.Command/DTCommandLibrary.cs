using System;
using System.Text;
using System.Diagnostics;

namespace prisaTix.Command
{
    public abstract class DTCommandBase : IDTCommand
    {
        protected string _LastErrorMessage;

        private string _UserName = "admin";
        /// <summary>The username used to login to the Prisatix Server</summary>
        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }

        private string _PassWord = "admin";
        /// <summary>The password used to login to the Prisatix Server</summary>
        public string PassWord
        {
            get { return _PassWord; }
            set { _PassWord = value; }
        }

        public abstract String GetVersion();

        private string _InstallationDirectory;
        /// <summary>The Prisatix Installation Directory</summary>
        public string InstallationDirectory
        {
            get
            {
                if (_InstallationDirectory == null)
                {
                    // Reads through the 32-bit registry view, so an installation registered only
                    // in the 64-bit view is not found.
                    prisaTix.Command.RegistryHandler.IDtRegistry RegistryKey = prisaTix.Command.RegistryHandler.DtRegistry.LocalMachine32.OpenSubKey("SOFTWARE\\prisaTix");
                    if (RegistryKey == null)
                    {
                        Console.Error.WriteLine("No installation of Prisatix can be found");
                        return null;
                    }
                    try
                    {
                        // find the last available installation of Prisatix
                        int maxVersion = -1;
                        int maxRevision = -1;
                        // Picks the highest 3.x key. Before 3.5 the key is "3.N"; from 3.5 on it
                        // is "3.N.R". For example, with "3.1", "3.5.0" and "3.5.2" the result is
                        // "3.5.2".
                        foreach (string key in RegistryKey.GetSubKeyNames())
                        {
                            string[] parts = key.Split('.');
                            int version;
                            // The minor version and the revision are read whole, up to the next
                            // dot; a key whose minor version is not a number is skipped.
                            if (key.StartsWith("3.") && int.TryParse(parts[1], out version))
                            {
                                if (version > maxVersion)
                                {
                                    maxVersion = version;
                                    // A higher minor version resets the revision, so a revision
                                    // from an older minor version is not carried over.
                                    maxRevision = -1;
                                }
                                if (version == maxVersion && maxVersion >= 5)
                                {
                                    int revision;
                                    if (parts.Length > 2 && int.TryParse(parts[2], out revision) && revision > maxRevision)
                                    {
                                        maxRevision = revision;
                                    }
                                }
                            }
                        }
                        if (maxVersion < 0)
                        {
                            Console.Error.WriteLine("No valid 3.x installation of Prisatix can be found");
                            return null;
                        }
                        // we found a 3.x installation so lets go with that

                        prisaTix.Command.RegistryHandler.IDtRegistry VersionedRegistry = null;
                        String KeyString = "3." + maxVersion;
                        if (maxVersion >= 5)
                        {
                            KeyString += ("." + maxRevision);
                        }
                        VersionedRegistry = RegistryKey.OpenSubKey(KeyString);
                        try
                        {
                            // If the chosen key lacks "user.dir", the cached value stays null and
                            // the getter returns null.
                            _InstallationDirectory = (string)VersionedRegistry.GetValue("user.dir");
                        }
                        finally
                        {
                            VersionedRegistry.Close();
                        }
                    }
                    finally
                    {
                        RegistryKey.Close();
                    }
                }
                // Guarantees a trailing backslash so relative paths such as "jre\\bin\\java.exe"
                // can be appended directly. A value assigned through the setter is also normalised
                // here on first read.
                if (_InstallationDirectory != null && !_InstallationDirectory.EndsWith("\\"))
                {
                    _InstallationDirectory += "\\";
                }
                return _InstallationDirectory;
            }
            set
            {
                _InstallationDirectory = value;
            }
        }

        /// <summary>The error message for last operation</summary>
        public string LastErrorMessage
        {
            get
            {
                return _LastErrorMessage;
            }
        }

        private string _ServerName;
        /// <summary>The Prisatix Server Name (optional)</summary>
        public string ServerName
        {
            get { return _ServerName; }
            set { _ServerName = value; }
        }

        private int _ServerPort = 8020;
        /// <summary>The port of the Prisatix Server's REST management interface</summary>
        public int ServerPort
        {
            get { return _ServerPort; }
            set { _ServerPort = value; }
        }

        private bool _Secure = true;
        /// <summary>True to reach the Prisatix Server over https</summary>
        public bool Secure
        {
            get { return _Secure; }
            set { _Secure = value; }
        }

        /// <summary>Returns the system profiles of the Prisatix Server at ServerName (localhost when null)</summary>
        public virtual string[] GetProfiles()
        {
            ServerRESTManagementInterface31 server = new ServerRESTManagementInterface31(ServerName == null ? "localhost" : ServerName, UserName, PassWord, ServerPort, Secure);
            return server.GetProfiles();
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parser. Backslashes are doubled only
        /// before a quote or at the end. For example, a\"b becomes "a\\\"b", and C:\dir\ becomes
        /// "C:\dir\\". A null value becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        protected bool executeDTDProfileOption(string profileName, string optCmd)
        {
            return executeDTDOption(String.Format("-profile {0} {1}", QuoteArgument(profileName), optCmd));
        }

        protected bool executeDTDOption(string options)
        {
            // ServerName is appended without quoting, so a name containing spaces splits into
            // several arguments.
            return executeDTDCommand(String.Format("{0} -user {1} -pass {2} {3}", options, QuoteArgument(UserName), QuoteArgument(PassWord), ServerName == null ? "" : ServerName));
        }

        protected virtual bool executeDTDCommand(string arguments)
        {
            if (InstallationDirectory != null)
            {
                ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                // Replaces PATH for the child process so that only the bundled JRE is found, and
                // clears CLASSPATH so the jar's manifest decides the classpath.
                psi.EnvironmentVariables["PATH"] = ".\\jre\\bin";
                psi.EnvironmentVariables["CLASSPATH"] = "";
                psi.FileName = InstallationDirectory + "jre\\bin\\java.exe";
                psi.WorkingDirectory = InstallationDirectory;
                psi.Arguments = "-jar " + QuoteArgument("lib\\dtdcmd.jar") + " " + arguments;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                try
                {
                    // The password is masked in the event log by matching its exact quoted form.
                    // The error message below still contains the full arguments.
                    EventLogWrapper.WriteEntry("DTCommandLibrary Executing dtdcmd", String.Format("@{0}: {1}", InstallationDirectory, arguments.Replace("-pass " + QuoteArgument(PassWord), "-pass ****")));
                    // Starts the tool without waiting for it, so true means only that it launched,
                    // not that the command succeeded.
                    Process.Start(psi).Dispose();
                    return true;
                }
                catch (Exception e)
                {
                    this._LastErrorMessage = String.Format("Could not launch Prisatix Command Tool from {0} with arguments {1}.\n\n{2}", InstallationDirectory, arguments, e.Message);
                }
            }
            return false;
        }

        public virtual bool Restart()
        {
            return executeDTDOption("-restart");
        }

        public virtual bool Startup(bool noservice)
        {
            return executeDTDOption("-startup" + (noservice ? " -noservice" : ""));
        }

        public virtual bool Shutdown()
        {
            return executeDTDOption("-shutdown");
        }

        public virtual bool DumpLiveSession(String profileName)
        {
            return executeDTDProfileOption(profileName, "-dump");
        }

        public virtual bool HotUpdate(String profileName)
        {
            return executeDTDProfileOption(profileName, "-hotupdate");
        }

        public virtual bool ChangeActiveConfiguration(String profileName, String configurationName)
        {
            return executeDTDProfileOption(profileName, String.Format("-activeconf -c{0}", QuoteArgument(configurationName)));
        }

        public virtual bool StartSession(String profileName, String sessionName)
        {
            return executeDTDProfileOption(profileName, String.Format("-startsession -f{0}", QuoteArgument(sessionName)));
        }

        public virtual bool StopSession(String profileName)
        {
            return executeDTDProfileOption(profileName, "-stopsession");
        }

        /// <summary>Returns a string describing the object</summary>
        /// <returns>A string in format <pre>'Prisatix Command Interface for 2.x: 3.1.0'</pre></returns>
        public override string ToString()
        {
            // The text shows the installation directory, not a version number.
            return String.Format("Prisatix Command Interface for 2.x: {0}", InstallationDirectory);
        }

        /// <summary>
        /// Configure application and create white list with .NET CLR instrumentation enabled
        /// </summary>
        /// <param name="executable">the full path and file name of the executable</param>
        /// <param name="active">true if the agent should be activated on the next process start</param>
        public virtual bool ConfigureApplication(String executable, String agentName, String cmdLine, bool active)
        {
            return ConfigureApplication(executable, agentName, cmdLine, active, null, 0);
        }

        /// <summary>
        /// Configure application and create white list with .NET CLR instrumentation enabled
        /// </summary>
        /// <param name="executable">the full path and file name of the executable</param>
        /// <param name="active">true if the agent should be activated on the next process start</param>
        /// <param name="server">the server name of the Prisatix Server, may be null</param>
        /// <param name="port">the port of the Prisatix Server, may be null</param>
        public virtual bool ConfigureApplication(String executable, String agentName, String cmdLine, bool active, String server, int port)
        {
            return ConfigureApplication(executable, agentName, cmdLine, active, server, port, null, LogLevel.LOG_INFO, LogLevel.LOG_NONE);
        }

        /// <summary>
        /// Configure application and create white list with .NET CLR instrumentation enabled
        /// </summary>
        /// <param name="executable">the full path and file name of the executable</param>
        /// <param name="active">true if the agent should be activated on the next process start</param>
        /// <param name="server">the server name of the Prisatix Server, may be null</param>
        /// <param name="port">the port of the Prisatix Server, may be null</param>
        /// <param name="logFile">the path of the logfile</param>
        /// <param name="console">the log level on the console</param>
        /// <param name="file">the log level in the log file</param>
        public virtual bool ConfigureApplication(String executable, String agentName, String cmdLine, bool active, String server, int port, String logFile, LogLevel console, LogLevel file)
        {
            return ConfigureApplication(executable, agentName, cmdLine, active, server, port, logFile, console, file, null);
        }

        /// <summary>
        /// Configure application and create white list with .NET CLR instrumentation enabled
        /// </summary>
        /// <param name="executable">the full path and file name of the executable</param>
        /// <param name="active">true if the agent should be activated on the next process start</param>
        /// <param name="server">the server name of the Prisatix Server, may be null</param>
        /// <param name="port">the port of the Prisatix Server, may be null</param>
        /// <param name="logFile">the path of the logfile</param>
        /// <param name="console">the log level on the console</param>
        /// <param name="file">the log level in the log file</param>
        /// <param name="debugFlags">debug flags</param>
        public virtual bool ConfigureApplication(String executable, String agentName, String cmdLine, bool active, String server, int port, String logFile, LogLevel console, LogLevel file, String debugFlags)
        {
            return ConfigureApplication(executable, agentName, cmdLine, active, server, port, logFile, console, file, debugFlags, false);
        }

        /// <summary>
        /// Configure application and create white list with .NET CLR instrumentation enabled
        /// </summary>
        /// <param name="executable">the full path and file name of the executable</param>
        /// <param name="active">true if the agent should be activated on the next process start</param>
        /// <param name="server">the server name of the Prisatix Server, may be null</param>
        /// <param name="port">the port of the Prisatix Server, may be null</param>
        /// <param name="logFile">the path of the logfile</param>
        /// <param name="console">the log level on the console</param>
        /// <param name="file">the log level in the log file</param>
        /// <param name="debugFlags">debug flags</param>
        /// <param name="measureOverhead">enable or disable measuring of overhead - normally only used for metrics calculation</param>
        public virtual bool ConfigureApplication(String executable, String agentName, String cmdLine, bool active, String server, int port, String logFile, LogLevel console, LogLevel file, String debugFlags, bool measureOverhead)
        {
            return ConfigureApplication(executable, agentName, cmdLine, active, server, port, logFile, console, file, debugFlags, measureOverhead, null);
        }

        /// <summary>
        /// Configure application and create white list with .NET CLR instrumentation enabled
        /// </summary>
        /// <param name="executable">the full path and file name of the executable</param>
        /// <param name="active">true if the agent should be activated on the next process start</param>
        /// <param name="server">the server name of the Prisatix Server, may be null</param>
        /// <param name="port">the port of the Prisatix Server, may be null</param>
        /// <param name="logFile">the path of the logfile</param>
        /// <param name="console">the log level on the console</param>
        /// <param name="file">the log level in the log file</param>
        /// <param name="debugFlags">debug flags</param>
        /// <param name="measureOverhead">enable or disable measuring of overhead - normally only used for metrics calculation</param>
        /// <param name="storage">the data folder in which binary data is stored, may be null</param>
        public virtual bool ConfigureApplication(String executable, String agentName, String cmdLine, bool active, String server, int port, String logFile, LogLevel console, LogLevel file, String debugFlags, bool measureOverhead, String storage)
        {
            // A null server means "localhost" and a port of 0 means 9998. LaunchAndDiagnoseProcess
            // uses the same defaults.
            if (server == null)
            {
                server = "localhost";
            }
            if (port == 0)
            {
                port = 9998;     // default server port
            }

            // If an entry already exists for this executable, agent name and command line, it is
            // updated in place, keeping its other fields. Otherwise a new entry is built from the
            // path.
            AgentEntry entry = WhiteList.GetAgentEntry(executable, agentName, cmdLine);
            if (entry == null)
            {
                string fileName = System.IO.Path.GetFileName(executable);
                string directory = System.IO.Path.GetDirectoryName(executable);
                // Removes trailing backslashes so that root paths such as "C:\" are stored without
                // one. GetDirectoryName returns null for a root path, which would throw here.
                directory = directory.TrimEnd('\\');

                entry = new AgentEntry(directory, fileName, cmdLine);
                if (agentName != null)
                {
                    entry.AgentName = agentName;
                }
            }

            entry.Active = active;
            entry.ServerHost = server;
            entry.ServerPort = port;
            entry.LogPath = logFile;
            // Log levels are stored as enum names, for example "LOG_INFO".
            entry.LogLevelFile = file.ToString();
            entry.LogLevelConsole = console.ToString();
            entry.DebugFlags = debugFlags;
            entry.MeasureOverhead = measureOverhead;
            entry.Storage = storage;

            // Every overload ends here and always returns true; failures in the white-list update
            // surface only as exceptions.
            WhiteList.UpdateAgentEntry(entry);
            return true;
        }

        public bool DeleteApplication(String executable, String agentName, String cmdLine)
        {
            AgentEntry entry = WhiteList.GetAgentEntry(executable, agentName, cmdLine);
            if (entry != null)
            {
                WhiteList.DeleteAgentEntry(entry);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Update application and create white list (agent configuration) for a given executable
        /// with the given agent name and exclude assemblies
        /// </summary>
        /// <param name="executable">path and filename of the executable module</param>
        /// <param name="agentName">agent name within Prisatix Server; currently not considered in agent configuration file</param>
        /// <param name="cmdLine">substring within the command line invocation if used like javaw -jar <b>MyApp.jar</b> else just null</param>
        /// <param name="execludedAssemblies">a list of comma-separated assemblies which should be excluded from instrumentation</param>
        public virtual bool ExecludedAssemblies(String executable, String agentName, String cmdLine, String execludedAssemblies)
        {
            // Only changes an existing entry; this method never creates one.
            AgentEntry entry = WhiteList.GetAgentEntry(executable, agentName, cmdLine);
            if (entry == null)
            {
                _LastErrorMessage = "No Agent Configuration with the passed parameters";
                return false;
            }
            entry.ExcludedAssemblies = execludedAssemblies;
            WhiteList.UpdateAgentEntry(entry);
            return true;
        }

        /// <summary>
        /// Launch the given executable with self instrumentation enabled
        /// </summary>
        /// <param name="executable">path and filename of the executable module</param>
        /// <param name="directory">working directory of the process</param>
        /// <param name="cmdLine">command line arguments</param>
        public virtual bool LaunchAndDiagnoseProcess(String executable, String directory, String cmdLine)
        {
            return LaunchAndDiagnoseProcess(executable, directory, cmdLine, null);
        }

        /// <summary>
        /// Launch the given executable with self instrumentation enabled
        /// </summary>
        /// <param name="executable">path and filename of the executable module</param>
        /// <param name="directory">working directory of the process</param>
        /// <param name="cmdLine">command line arguments</param>
        /// <param name="agentName">agent name within Prisatix Server; currently not considered in agent configuration file</param>
        public virtual bool LaunchAndDiagnoseProcess(String executable, String directory, String cmdLine, String agentName)
        {
            return LaunchAndDiagnoseProcess(executable, directory, cmdLine, agentName, null, 0);
        }

        /// <summary>
        /// Launch the given executable with self instrumentation enabled
        /// </summary>
        /// <param name="executable">path and filename of the executable module</param>
        /// <param name="directory">working directory of the process</param>
        /// <param name="cmdLine">command line arguments</param>
        /// <param name="agentName">agent name within Prisatix Server; currently not considered in agent configuration file</param>
        /// <param name="server">Prisatix Server name</param>
        /// <param name="port">Prisatix Server agent port (i.e. default 9998)</param>
        public virtual bool LaunchAndDiagnoseProcess(String executable, String directory, String cmdLine, String agentName, String server, int port)
        {
            return LaunchAndDiagnoseProcess(executable, directory, cmdLine, agentName, server, port, null);
        }

        /// <summary>
        /// Launch the given executable with self instrumentation enabled
        /// </summary>
        /// <param name="executable">path and filename of the executable module</param>
        /// <param name="directory">working directory of the process</param>
        /// <param name="cmdLine">command line arguments</param>
        /// <param name="agentName">agent name within Prisatix Server; currently not considered in agent configuration file</param>
        /// <param name="server">Prisatix Server name</param>
        /// <param name="port">Prisatix Server agent port (i.e. default 9998)</param>
        /// <param name="excludeAssemblies">a list of comma-separated assemblies which should be excluded from instrumentation</param>
        public virtual bool LaunchAndDiagnoseProcess(String executable, String directory, String cmdLine, String agentName, String server, int port, String excludeAssemblies)
        {
            if (agentName == null)
            {
                // The default agent name is the executable's file name, for example "app.exe".
                agentName = System.IO.Path.GetFileName(executable);
            }
            if (server == null)
            {
                server = "localhost";
            }
            if (port == 0)
            {
                port = 9998;     // default server port
            }
            ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            // The agent settings are passed through environment variables inherited by the child
            // process, and no white-list entry is written. UseShellExecute must be false for these
            // variables to take effect.
            psi.EnvironmentVariables["DT_AGENTACTIVE"] = "true";
            psi.EnvironmentVariables["DT_AGENTNAME"] = agentName;
            psi.EnvironmentVariables["DT_SERVER"] = String.Format("{0}:{1}", server, port);
            if (excludeAssemblies != null)
            {
                psi.EnvironmentVariables["DT_EXCLUDEDASSEMBLIES"] = excludeAssemblies;
            }
            psi.FileName = executable;
            psi.WorkingDirectory = directory;
            psi.Arguments = cmdLine;
            psi.UseShellExecute = false;

            try
            {
                Process.Start(psi);
            }
            catch (Exception e)
            {
                _LastErrorMessage = e.Message;
                return false;
            }
            return true;
        }

    }

    public class DTCommand26 : DTCommandBase
    {
        public DTCommand26() : base() { }

        public override String GetVersion()
        {
            return "2.6";
        }
    }
}
