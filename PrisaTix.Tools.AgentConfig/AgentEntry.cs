/*
 * Holds one agent whitelist entry and moves it to and from registry values through IDtRegistry. An
 * entry records the executable, path and command line an agent applies to, plus its name, server,
 * user, session, logging and timeout settings. Entries come from a blank constructor, a copy, or a
 * detected process (path, executable, command line), where the agent name is derived from the
 * command line. readRegKey loads one named subkey and storeRegKey writes the fields back. A "*" in
 * the registry becomes "<any>" in memory and goes back to "*" on store. MatchesConfig compares two
 * entries by executable, path and command line.
 */
using System;
using System.IO;
using System.Diagnostics;

using prisaTix.Command.RegistryHandler;

namespace PrisaTix.Tools.AgentConfig
{
	[Serializable]
    public class AgentEntry {
        
		#region constants
        public const string REG_KEY_SETTINGS = @"SOFTWARE\prisaTix\Agent\Whitelist";
        public const string REG_KEY_EXECS = @"SOFTWARE\prisaTix\Agent\knownApps";

        public const string W3W_PROCESS_NAME = "w3wp.exe";
        public const string W3W_PROCESS_TYPE = "IIS Worker Process";
        public const string ASP_NET_PROCESS_NAME = "aspnet_wp.exe";
        public const string ASP_NET_PROCESS_TYPE = "ASP.NET Worker Process";
		public const string GENERIC_PROCESS_TYPE = "generic .NET";

        //registry attributes
        private const string REG_VAL_PATH = "path";
        private const string REG_VAL_EXEC = "exec";
        private const string REG_VAL_ACTIVE = "active";
        private const string REG_VAL_SVRNAME = "server";
        private const string REG_VAL_SVRPORT = "port";
        private const string REG_VAL_NAME = "name";
		private const string REG_VAL_SESSION = "sessiontype";
		private const string REG_VAL_USER = "user";
		private const string REG_VAL_LOGFILE = "logfile";
		private const string REG_VAL_LOGSIZE = "logfilesize";
		private const string REG_VAL_LOGLVLCON = "loglevelcon";
		private const string REG_VAL_LOGLVLFILE = "loglevelfile";
		private const string REG_VAL_SOCKTIMEOUT = "sock_timeout";
		private const string REG_VAL_CONNTIMEOUT = "conn_timeout";
        private const string REG_VAL_COMMANDLINE = "cmdline";
        #endregion

        #region members
        /// <summary>
        /// Name of the subkey last loaded by readRegKey. storeRegKey does not use it, because its
        /// caller passes the key to write.
        /// </summary>
        private string mstrSetting;
        private bool mfActive;
        private string mstrAgentName;
        private string mstrServerHost;
        /// <summary>
        /// 0 means no port. Only positive values are written to the registry.
        /// </summary>
        private int miServerPort;
        private string mstrUserString;
        private string mstrProc;
        private string mstrPath;
        private string mstrSessionType;
        private string mstrLogPath;
        private string mstrLogLevelFile;
        private string mstrLogLevelConsole;

        /// <summary>
        /// For these three values, -1 means unset. storeRegKey writes them only when they are 0 or
        /// more and deletes them otherwise.
        /// </summary>
        private long mlSockTimeout;
        private long mlConnTimeout;
        private long mlLogFileSize;

        /// <summary>
        /// Cleared by storeRegKey. Nothing else in this class sets it.
        /// </summary>
        private bool mfDirty;
        private string mstrCommandLine;

        private IDtRegistry regKey;
        #endregion

        #region construction

        // just to ensure that the object doesn't have any values at all
        public AgentEntry(IDtRegistry regKey) {
            // Every optional value starts out unset: null strings, port 0, and -1 for the timeouts
            // and log size. Storing such an entry deletes those values, once a name, path and
            // executable have been supplied.
            mstrSetting = null;
            mfActive = false;
            mstrAgentName = null;
            mstrServerHost = null;
            miServerPort = 0;
            mstrUserString = null;
            mstrProc = null;
            mstrPath = null;
            mstrSessionType = null;
            mstrLogPath = null;
            mstrLogLevelFile = null;
            mstrLogLevelConsole = null;
            mlSockTimeout = -1;
            mlConnTimeout = -1;
            mlLogFileSize = -1;
            mfDirty = false;
            mstrCommandLine = null;

            this.regKey = regKey;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="src"></param>
        public AgentEntry(AgentEntry src) {
            // Copies every field, including the Dirty flag and the same regKey reference.
            // RedundancyWarning and RedundancyGroup are not copied and keep their defaults.
            mstrSetting = src.mstrSetting;
            mfActive = src.mfActive;
            mstrAgentName = src.mstrAgentName;
            mstrServerHost = src.mstrServerHost;
            miServerPort = src.miServerPort;
            mstrUserString = src.mstrUserString;
            mstrProc = src.mstrProc;
            mstrPath = src.mstrPath;
            mstrSessionType = src.mstrSessionType;
            mstrLogPath = src.mstrLogPath;
            mstrLogLevelFile = src.mstrLogLevelFile;
            mstrLogLevelConsole = src.mstrLogLevelConsole;

            mlSockTimeout = src.mlSockTimeout;
            mlConnTimeout = src.mlConnTimeout;
            mlLogFileSize = src.mlLogFileSize;

            mfDirty = src.mfDirty;
            mstrCommandLine = src.mstrCommandLine;

            this.regKey = src.regKey;
        }

        // just to ensure that the object has a complete init state
		public AgentEntry(string strPath, string strProc, string strCmdLine, IDtRegistry regKey) : this(regKey) {
            // For dotnet.exe (exact case) the agent name is the file name of the launched program.
            // The code takes the text after the first "exec" anywhere, skipping one separator
            // character, or the whole command line when there is no "exec". It then cuts at the
            // closing quote if the text starts with a quote, else at the first space. For example,
            // dotnet exec "C:\app\My.App.dll" --x gives My.App, and dotnet app.dll, with no exec,
            // gives dotnet. For other executables, or an empty command line, the name is the
            // executable's file name without extension.
            if (strProc == "dotnet.exe" && !String.IsNullOrEmpty(strCmdLine)) {
                // try to extract the agent name from commmand line
                int i = strCmdLine.IndexOf(REG_VAL_EXEC);
                if (i >= 0) {
                    i = i + REG_VAL_EXEC.Length + 1;
                } else {
                    i = 0;
                }

                // If "exec" ends the command line, i passes its length and the agent name stays
                // null.
                if (i < strCmdLine.Length) {
                    string s = strCmdLine.Substring(i);
                    char delim;
                    if (s.StartsWith("\"")) {
                        delim = '\"';
                        s = s.Substring(1);
                    } else {
                        delim = ' ';
                    }

                    int space = s.IndexOf(delim);
                    if (space >= 0) {
                        s = s.Substring(0, space);
                    }

                    mstrAgentName = System.IO.Path.GetFileNameWithoutExtension(s);
                }
            } else {
                mstrAgentName = System.IO.Path.GetFileNameWithoutExtension(strProc);
            }

            mstrProc = strProc;
            mstrPath = strPath;

            // Stored as given here. For w3wp.exe the branch below replaces it with only the app
            // pool argument.
            mstrCommandLine = strCmdLine;

            // some special handling is needed for w3wp.exe process
            if (strProc.ToLower().Equals(W3W_PROCESS_NAME)) {
                // parse command line for agent name

                try {
                        // e.g. w3wp.exe -ap "DefaultAppPool" -v "v2.0" -l "webengine.dll" -a \\.\pipe\iisipmc72a71de-f21c-4444-8041-ac67516c5c35
                    int i = strCmdLine.IndexOf("-ap");
                    // With the example above, strTmp is -ap "DefaultAppPool" -v ... . Its first
                    // quote is at 4, and the closing quote is at 14 within remainder. The stored
                    // command line is therefore the first 14 + 5 + 1 = 20 characters: -ap
                    // "DefaultAppPool". The name is then cut from the first quote up to the first
                    // " -" at 20, and with its quotes removed it gives DefaultAppPool.
                    string strTmp = strCmdLine.Substring(i, strCmdLine.Length-i);
                    int pos = strTmp.IndexOf("\"");
                    if (pos >= 0) {
                        string remainder = strTmp.Substring(pos+1);
                        int closing = remainder.IndexOf("\"");
                        if (closing > 0) {
                                //found the other end of the quotation, cut after it
                            mstrCommandLine = strTmp.Substring(0, closing + strTmp.Length - remainder.Length + 1);
                        } else {
                                //no closing quotation marks found, take the whole string to the end.
                            mstrCommandLine = strTmp.Substring(0, strTmp.Length);
                        }
                    } else {
                        mstrCommandLine = strTmp.Substring(0, strTmp.Length);
                    }

                    int start = strTmp.IndexOf("\"");
                    int end = strTmp.IndexOf(" -");
                    if (end < 0) {
                        end = strTmp.Length;
                    }
                    strTmp = strTmp.Substring(start, end - start);
                    mstrAgentName = strTmp.Replace("\"", "");
                } catch (Exception) {
                    // This fallback applies when "-ap" is missing (IndexOf gives -1), when there
                    // is no quote, or when the command line is null, because Substring or IndexOf
                    // then throws. The command line keeps whatever value was assigned before the
                    // throw.
                    mstrAgentName = "Generic IIS AppPool";
                }
            }

            //set defaults
            mstrLogLevelConsole = "LOG_INFO";
            // Every entry built from a process gets LOG_INFO for both log levels, the same
            // defaults readRegKey uses.
            mstrLogLevelFile = "LOG_INFO";
        }
        #endregion

		/// <summary>
		/// wrapper for delete value
		/// </summary>
		/// <param name="key"></param>
		/// <param name="name"></param>
		private void DeleteValue(IDtRegistry key, string name) {
			// Rejects a null key or name with ArgumentNullException before passing the deletion to
			// the key.
			if (key == null) {
				throw new ArgumentNullException("key");
			}

			if (name == null) {
				throw new ArgumentNullException("name");
			}

			key.DeleteValue(name);
		}
        /*
         * write values to registry
         */
		public void storeRegKey(IDtRegistry key) {
			// Name, path and executable are required. Every other value is written when set and
			// deleted when unset, so the key mirrors the object and holds no stale values from
			// earlier writes.
			if (key == null) {
				throw new ArgumentNullException("key");
			}
			if (mstrAgentName == null) {
				throw new InvalidOperationException("AgentName may not be null");
			}
			if (mstrPath == null) {
				throw new InvalidOperationException("Path may not be null");
			}
			if (mstrProc == null) {
				throw new InvalidOperationException("Proc may not be null");
			}

            key.SetValue(REG_VAL_ACTIVE, mfActive.ToString());
            key.SetValue(REG_VAL_NAME, mstrAgentName);
			// Reverses readRegKey's mapping of "*" to "<any>".
			if (mstrPath.CompareTo("<any>") == 0) {
				key.SetValue(REG_VAL_PATH, "*");
			} else {
				key.SetValue(REG_VAL_PATH, mstrPath);
			}
			key.SetValue(REG_VAL_EXEC, mstrProc);
			// An empty LogPath, which is what readRegKey loads when the value is absent, is not
			// null. It is therefore written as an empty value rather than deleted.
			if (mstrLogPath != null) {
				key.SetValue(REG_VAL_LOGFILE, mstrLogPath);
			} else {
				key.DeleteValue(REG_VAL_LOGFILE);
			}
			if (mstrLogLevelConsole != null) {
				key.SetValue(REG_VAL_LOGLVLCON, mstrLogLevelConsole);
			} else {
				key.DeleteValue(REG_VAL_LOGLVLCON);
			}
			if (mstrLogLevelFile != null) {
				key.SetValue(REG_VAL_LOGLVLFILE, mstrLogLevelFile);
			} else {
				key.DeleteValue(REG_VAL_LOGLVLFILE);
			}

            // optional values, will not be written into regtistry if not set
            if ((mstrServerHost != null) && (mstrServerHost.Length > 0)) {
                key.SetValue(REG_VAL_SVRNAME, mstrServerHost);
            } else {
                key.DeleteValue(REG_VAL_SVRNAME);
            }

            // A port of 0 or less counts as unset.
            if (miServerPort > 0) {
                key.SetValue(REG_VAL_SVRPORT, miServerPort.ToString());
            } else {
                key.DeleteValue(REG_VAL_SVRPORT);
            }

            if ((mstrUserString != null) && (mstrUserString.Length > 0)) {
                key.SetValue(REG_VAL_USER, mstrUserString);
            } else {
                key.DeleteValue(REG_VAL_USER);
            }

            if ((mstrSessionType != null) && (mstrSessionType.Length > 0)) {
                key.SetValue(REG_VAL_SESSION, mstrSessionType);
            } else {
                key.DeleteValue(REG_VAL_SESSION);
            }

			// 0 is a valid timeout and is written. Only negative values mean unset.
			if (mlSockTimeout >= 0) {
				key.SetValue(REG_VAL_SOCKTIMEOUT, mlSockTimeout.ToString());
			} else {
				key.DeleteValue(REG_VAL_SOCKTIMEOUT);
			}

			if (mlConnTimeout >= 0) {
				key.SetValue(REG_VAL_CONNTIMEOUT, mlConnTimeout.ToString());
			} else {
				key.DeleteValue(REG_VAL_CONNTIMEOUT);
			}
			if (mlLogFileSize >=0) {
				key.SetValue(REG_VAL_LOGSIZE, mlLogFileSize.ToString());
			} else {
				key.DeleteValue(REG_VAL_LOGSIZE);
			}
			if ((mstrCommandLine != null) && (mstrCommandLine.Length > 0)) {
				key.SetValue(REG_VAL_COMMANDLINE, mstrCommandLine);
			} else {
				key.DeleteValue(REG_VAL_COMMANDLINE);
			}

            // Reached only after every write succeeds. If a write throws, Dirty keeps its previous
            // value.
            Dirty = false;
        }
        
        /*
         * load values from registry
         */
		public void readRegKey(IDtRegistry superkey, string strSetting) {
			// Loads every field from subkey strSetting of superkey. The finally block closes the
			// subkey even when a read throws. Setting is recorded before the subkey is opened.
			if (superkey == null) {
				throw new ArgumentNullException("superkey");
			}

            if (strSetting == null) {
                throw new ArgumentOutOfRangeException("strSetting",
                    "please specify a valid supkey-number ");
            }

			mstrSetting = strSetting;

			IDtRegistry key = superkey.OpenSubKey(strSetting);
			try {
                // read boolean value for "active"
			    if (key.GetValue(REG_VAL_ACTIVE) != null) {
				    // The stored value must be a string, or the cast throws. Boolean.TryParse
				    // accepts "True" or "false" in any case. An unparsable value throws, and an
				    // absent value gives false.
				    string value = (string)key.GetValue(REG_VAL_ACTIVE);
				    if (!Boolean.TryParse(value, out mfActive)) {
                        throw new Exception("Failed reading 'active', invalid data type");
				    }
			    } else {
				    mfActive = false;
			    }

			    // read the simple string values
			    mstrAgentName = (string)(key.GetValue(REG_VAL_NAME, "*"));
			    mstrServerHost = (string)(key.GetValue(REG_VAL_SVRNAME));

			    // read uint32 values
				if (!Int32.TryParse((string)(key.GetValue(REG_VAL_SVRPORT, "0")), out miServerPort)) {
					throw new Exception("Failed reading 'port', invalid data type");
				}

			    // read optional string values
			    mstrUserString = (string)(key.GetValue(REG_VAL_USER));
			    mstrProc = (string)(key.GetValue(REG_VAL_EXEC, "*"));
			    mstrPath = (string)(key.GetValue(REG_VAL_PATH, "*"));
			    if (mstrPath.CompareTo("*") == 0) {
					mstrPath = "<any>";
			    }
			    mstrSessionType = (string)(key.GetValue(REG_VAL_SESSION));
			    mstrLogPath = (string)(key.GetValue(REG_VAL_LOGFILE, ""));
			    mstrLogLevelConsole = (string)(key.GetValue(REG_VAL_LOGLVLCON, "LOG_INFO"));
				mstrLogLevelFile = (string)(key.GetValue(REG_VAL_LOGLVLFILE, "LOG_INFO"));
				// A missing or unparsable timeout or log size falls back to -1 without an error.
				if (!Int64.TryParse((string)(key.GetValue(REG_VAL_SOCKTIMEOUT, "-1")), out mlSockTimeout)) {
                    mlSockTimeout = -1;
				}
				if (!Int64.TryParse((string)(key.GetValue(REG_VAL_CONNTIMEOUT, "-1")), out mlConnTimeout)) {
					mlConnTimeout = -1;
				}
                if (!Int64.TryParse((string)(key.GetValue(REG_VAL_LOGSIZE, "-1")), out mlLogFileSize)) {
                    mlLogFileSize = -1;
                }
                // Defaults to "" rather than null, so MatchesConfig and storeRegKey treat a
                // missing command line as empty.
                mstrCommandLine = (string)(key.GetValue(REG_VAL_COMMANDLINE, ""));
			} finally {
			     key.Close();    
			}
        }

	/* ******************** getter / setter ******************** */
		public bool Active {
			get {
				return mfActive;
			}
			set {
				mfActive = value;
			}
		}
		public string AgentName {
			get {
				return mstrAgentName;
			}
			set {
				// Of all the setters, only this one rejects null.
				if (value == null) {
					throw new ArgumentNullException("value");
				}
				mstrAgentName = value;
			}
		}
		public string ServerHost {
			get {
				return mstrServerHost;
			}
			set {
				mstrServerHost = value;
			}
		}
		public int ServerPort {
			get {
				return miServerPort;
			}
			set {
				miServerPort = value;
			}
		}
		public string Proc {
			get {
				return mstrProc;
			}
			set {
				mstrProc = value;
			}
		}
		public string Path {
			get {
				return mstrPath;
			}
			set {
				mstrPath = value;
			}
		}
		public string SessionType {
			get {
                return mstrSessionType;
			}
			set {
                mstrSessionType = value;
			}
		}

		public string User {
			get {
				return mstrUserString;
			}
			set {
				mstrUserString = value;
			}
		}

		public string AppType
		{
            get
            {
                // Exact, case-sensitive comparisons. "W3WP.EXE" yields the generic type, even
                // though the constructor matched w3wp case-insensitively.
                if (Proc.Equals(ASP_NET_PROCESS_NAME))
                {
                    return ASP_NET_PROCESS_TYPE;
                }
                else if (Proc.Equals(W3W_PROCESS_NAME))
                {
                    return W3W_PROCESS_TYPE;
                }
                else
                {
                    return GENERIC_PROCESS_TYPE;
                }
            }
		}

		public string LogLevelConsole {
			get {
				return mstrLogLevelConsole;
			}
			set {
				mstrLogLevelConsole = value;
			}
		}
		public string LogLevelFile {
			get {
				return mstrLogLevelFile;
			}
			set {
				mstrLogLevelFile = value;
			}
		}
		public string LogPath {
			get {
				return mstrLogPath;
			}
			set {
				mstrLogPath = value;
			}
		}
		public long LogFileSize {
			get
			{
				return mlLogFileSize;
			}
			set
			{
				mlLogFileSize = value;
			}
		}

		public bool Dirty {
			get {
				return mfDirty;
			}
			set {
				mfDirty = value;
			}
		}
		public string Setting {
			get {
				return mstrSetting;
			}
			set {
				mstrSetting = value;
			}
		}
		public string CommandLine {
			get {
				return mstrCommandLine;
			}
			set {
				mstrCommandLine = value;
			}
		}

        /// <summary>
        /// Executables must be equal ignoring case. Paths must be equal ignoring case, or either
        /// one is "&lt;any&gt;". On command lines, one must contain the other, with case counted.
        /// An empty command line is contained in every string, so such an entry matches any command
        /// line for the same executable and path. For example, -ap "Pool" matches w3wp.exe -ap
        /// "Pool" -v "v2.0".
        /// </summary>
        public bool MatchesConfig(AgentEntry other)
        {
            if (Proc.ToLowerInvariant() == other.Proc.ToLowerInvariant() &&
                (Path.ToLowerInvariant() == other.Path.ToLowerInvariant() || Path == "<any>" || other.Path == "<any>") &&
                (CommandLine.Contains(other.CommandLine) || other.CommandLine.Contains(CommandLine)))
            {
                return true;
            } else 
            {
                return false;
            }
        }

        public override string ToString() {
            // Example: "DefaultAppPool", w3wp.exe, -ap "DefaultAppPool". The command line part is
            // left out when it is null or empty.
            return "\"" + AgentName + "\", " + Proc + (
                    String.IsNullOrEmpty(mstrCommandLine) ? String.Empty : ", " + CommandLine)
                    ;
        }

        /// <summary>
        /// RedundancyWarning and RedundancyGroup are neither stored nor loaded by the registry
        /// methods, and the copy constructor does not copy them.
        /// </summary>
        public string RedundancyWarning {
            get;
            set;
        }

        public int RedundancyGroup {
            get;
            set;
        }
    }
}
