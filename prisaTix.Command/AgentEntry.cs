/*
 * Models one agent whitelist entry stored as a numbered subkey under REG_KEY_SETTINGS in the
 * 32-bit local-machine registry view. readRegKey fills the fields from an existing subkey and
 * fills in defaults for missing values, the properties let callers edit them, and storeInRegistry
 * writes them back. storeInRegistry also creates a new subkey if the entry has no key yet. The
 * subkey name kept in mAgentKey links these calls, so an entry that was read is stored back to the
 * same subkey, while a new or copied entry gets the next free number. Dirty is cleared only by a
 * finished store, and the property setters never set it.
 */
using System;
using System.IO;

using prisaTix.Command.RegistryHandler;

namespace prisaTix.Command
{
  internal class AgentEntry
  {
    /// <summary>
    /// Path below HKLM (32-bit view) whose numbered child keys each hold one entry; the value-name
    /// constants below are the names inside such a child key.
    /// </summary>
    public const String REG_KEY_SETTINGS = "SOFTWARE\\prisaTix\\Agent\\whitelist"; 
    private const String REG_VAL_PATH = "path";
    private const String REG_VAL_EXEC = "exec";
    private const String REG_VAL_ACTIVE = "active";
    private const String REG_VAL_SVRNAME = "server";
    private const String REG_VAL_SVRPORT = "port";
    private const String REG_VAL_NAME = "name";
    private const String REG_VAL_SESSION = "sessiontype";
    private const String REG_VAL_USER = "user";
    private const String REG_VAL_LOGFILE = "logfile";
    private const String REG_VAL_LOGSIZE = "logfilesize";
    private const String REG_VAL_LOGLVLCON = "loglevelcon";
    private const String REG_VAL_LOGLVLFILE = "loglevelfile";
    private const String REG_VAL_SOCKTIMEOUT = "sock_timeout";
    private const String REG_VAL_CONNTIMEOUT = "conn_timeout";
    private const String REG_VAL_COMMANDLINE = "cmdline";
    private const String REG_VAL_EXCLUDEDASSEMBLIES = "excludedassemblies";
    private const String REG_VAL_DEBUGFLAGS = "debugflags";
    private const String REG_VAL_MEASUREOVERHEAD = "measureoverhead";
    private const String REG_VAL_STORAGE = "storage";
    
    /// <summary>
    /// Process name that makes the three-argument constructor derive AgentName from the command
    /// line instead of the process name.
    /// </summary>
    public const String W3W_PROCESS_NAME = "w3wp.exe";
    public const String ASP_NET_PROCESS_NAME = "aspnet_wp.exe";

    private String mstrSetting;
    private bool mfActive;
    private String mstrAgentName;
    private String mstrServerHost;
    private int    miServerPort;
    private String mstrUserString;

	private String mstrProc;
	private String mstrPath;

    private String mstrSessionType;
    private String mstrLogPath;
    private String mstrLogLevelFile;
    private String mstrLogLevelConsole;
    /// <summary>
    /// -1 marks the three numeric settings as unset: readRegKey uses it when the value is missing,
    /// and storeInRegistry deletes the value instead of writing it.
    /// </summary>
    private long   mlSockTimeout = -1;
    private long   mlConnTimeout = -1;
    private long   mlLogFileSize = -1;

    private bool   mfDirty;
    private String mstrCommandLine;
    private String mstrExcludedAssemblies;
    /// <summary>
    /// Name of this entry's numbered subkey, such as "3"; null until readRegKey or storeInRegistry
    /// assigns it, and DeleteInRegistry does nothing while it is null.
    /// </summary>
    private String mAgentKey;
    private String mstrDebugFlags;

    private bool mfMeasureOverhead;
    private String mstrStorage;


    public AgentEntry()
    {
      this.mstrSetting = null;
      
      this.mfActive = false;
      this.mstrAgentName = null;
      this.mstrServerHost = null;
      this.miServerPort = 0;
      this.mstrUserString = null;

      this.mstrProc = null;
      this.mstrPath = null;

      this.mstrSessionType = null;
      this.mstrLogPath = null;
      this.mstrLogLevelFile = null;
      this.mstrLogLevelConsole = null;
      this.mlSockTimeout = -1;
      this.mlConnTimeout = -1;
      this.mlLogFileSize = -1;

      this.mfDirty = false;
      this.mstrCommandLine = null;
      this.mstrExcludedAssemblies = null; 
      this.mAgentKey = null;
      this.mstrDebugFlags = null;
      
      this.mfMeasureOverhead = false;
      this.mstrStorage = null;
    }

    /// <summary>
    /// Copies every setting but leaves mAgentKey null, so storing the copy creates a new numbered
    /// subkey rather than overwriting the source's.
    /// </summary>
    public AgentEntry(AgentEntry src)
    {
      this.mstrSetting = src.mstrSetting;
      
      this.mfActive = src.mfActive;
      this.mstrAgentName = src.mstrAgentName;
      this.mstrServerHost = src.mstrServerHost;
      this.miServerPort = src.miServerPort;
      this.mstrUserString = src.mstrUserString;

      this.mstrProc = src.mstrProc;
      this.mstrPath = src.mstrPath;

      this.mstrSessionType = src.mstrSessionType;
      this.mstrLogPath = src.mstrLogPath;
      this.mstrLogLevelFile = src.mstrLogLevelFile;
      this.mstrLogLevelConsole = src.mstrLogLevelConsole;
      this.mlSockTimeout = src.mlSockTimeout;
      this.mlConnTimeout = src.mlConnTimeout;
      this.mlLogFileSize = src.mlLogFileSize;

      this.mfDirty = src.mfDirty;
      this.mstrCommandLine = src.mstrCommandLine;
      this.mstrExcludedAssemblies = src.mstrExcludedAssemblies;
      this.mstrDebugFlags = src.mstrDebugFlags;

      this.mfMeasureOverhead = src.mfMeasureOverhead;
      this.mstrStorage = src.mstrStorage;
      this.mAgentKey = null;
    }

    /// <summary>
    /// strProc must not be null, and for w3wp.exe strCmdLine must not be null either, because both
    /// are dereferenced before any check.
    /// </summary>
    public AgentEntry(String strPath, String strProc, String strCmdLine) : this()
    {
      this.mstrAgentName = strProc;
      this.mstrProc = strProc;
      this.mstrPath = strPath;
      this.mstrCommandLine = strCmdLine;
      // The process-name comparison ignores case, but the command line is only trimmed, never
      // parsed further.
      if( strProc.ToLower().Equals(W3W_PROCESS_NAME) )
      {
        if( strCmdLine.Length > 0 )
        {
          // Example: strCmdLine `-ap "DefaultAppPool"` loses the 5-character `-ap "` prefix, then
          // the trailing quote, leaving AgentName DefaultAppPool; text without the prefix is used
          // whole.
          this.mstrAgentName = strCmdLine;
          if( this.mstrAgentName.StartsWith("-ap \"") )
            this.mstrAgentName = this.mstrAgentName.Substring(5);
          if( this.mstrAgentName.EndsWith("\"") )
            this.mstrAgentName = this.mstrAgentName.Substring(0, this.mstrAgentName.Length - 1 );
        } else {
          this.mstrAgentName = "Generic IIS AppPool";
        }
      }
    }
    #region reading and writing
    /// <summary>
    /// Throws InvalidOperationException before touching the registry if AgentName, Path or Proc is
    /// null; whiteListKey is used only to list existing subkey names.
    /// </summary>
    public void storeInRegistry(IDtRegistry whiteListKey)
    {
      if( mstrAgentName == null )
        throw new InvalidOperationException( "AgentName may not be null" );

      if( mstrPath == null )
        throw new InvalidOperationException( "Path may not be null" );

      if( mstrProc == null )
        throw new InvalidOperationException( "Proc may not be null" );

      IDtRegistry regkey = DtRegistry.LocalMachine32;

      IDtRegistry nextagent = null;

      // A key from an earlier read or store is reopened through the LocalMachine32 path rather
      // than through whiteListKey.
      if( mAgentKey != null)
        nextagent = regkey.OpenSubKey( REG_KEY_SETTINGS + "\\" + this.mAgentKey );
      else { 
        // Tries 1, 2, 3, … and takes the first number not among the existing names; with existing
        // subkeys "1", "2" and "4" the entry becomes "3". The name list is read once, and if
        // CreateSubKey returns null the loop simply tries the next number.
        int number= 0;
        String[] existingKeys = whiteListKey.GetSubKeyNames();
        while( nextagent == null ) { // Bei allen vorhandenen versuchen
          number++;
          this.mAgentKey = "" + number;
          // auf "Leerstelle" prüfen - existiert bereits ein Eintrag?
          bool entryTaken = false;
          foreach (String existing in existingKeys) {
            if(existing.Equals(this.mAgentKey) ) {
              entryTaken = true;
              break;
            }
          }
          if( !entryTaken) {
            IDtRegistry myAgent = regkey.OpenSubKey( REG_KEY_SETTINGS );
            try {
              nextagent = myAgent.CreateSubKey( this.mAgentKey );
            } finally {
              myAgent.Close();
            }
          }
        }
      }
      
      
      // Reached with null only if reopening an existing key failed; then nothing is written and
      // Dirty keeps its value.
      if( nextagent == null )
        return ;

      try
      {
        // All values are written as strings, because readRegKey casts each one to String and
        // parses numbers and flags back from that text.
        nextagent.SetValue(REG_VAL_ACTIVE, mfActive.ToString());
        nextagent.SetValue( REG_VAL_NAME, mstrAgentName); 

        // Only an empty path can reach here (null was rejected above); it is stored as the "*"
        // wildcard, which is also what readRegKey substitutes for a missing path.
        nextagent.SetValue( REG_VAL_PATH, mstrPath == null || mstrPath.Length == 0 ? "*" : mstrPath ); 
        nextagent.SetValue( REG_VAL_EXEC, mstrProc ); 
        // Each optional value is deleted when unset, so a setting cleared since the last store
        // does not survive in the registry; readRegKey then falls back to its default.
        if( mstrLogPath != null )
          nextagent.SetValue( REG_VAL_LOGFILE, mstrLogPath );
        else 
          nextagent.DeleteValue( REG_VAL_LOGFILE );
      
        if( mstrLogLevelConsole != null )
          nextagent.SetValue( REG_VAL_LOGLVLCON, mstrLogLevelConsole );
        else 
          nextagent.DeleteValue( REG_VAL_LOGLVLCON );

        if( mstrLogLevelFile != null )
          nextagent.SetValue( REG_VAL_LOGLVLFILE, mstrLogLevelFile );
        else 
          nextagent.DeleteValue( REG_VAL_LOGLVLFILE );
      
        if( mstrServerHost != null && mstrServerHost.Length > 0 )
          nextagent.SetValue( REG_VAL_SVRNAME, mstrServerHost ); 
        else
          nextagent.DeleteValue( REG_VAL_SVRNAME );
      
        // A port of 0 or below counts as unset, matching the "0" default readRegKey uses.
        if( miServerPort > 0 )
          nextagent.SetValue( REG_VAL_SVRPORT, miServerPort.ToString()); 
        else
          nextagent.DeleteValue( REG_VAL_SVRPORT );
      
        if( mstrUserString != null && mstrUserString.Length > 0 )
          nextagent.SetValue( REG_VAL_USER, mstrUserString ); 
        else
          nextagent.DeleteValue( REG_VAL_USER );

        if( mstrSessionType != null && mstrSessionType.Length > 0 )
          nextagent.SetValue( REG_VAL_SESSION, mstrSessionType ); 
        else
          nextagent.DeleteValue( REG_VAL_SESSION );

        if( mlSockTimeout >= 0 )
          nextagent.SetValue( REG_VAL_SOCKTIMEOUT, mlSockTimeout.ToString() ); 
        else
          nextagent.DeleteValue( REG_VAL_SOCKTIMEOUT );
      
        if( mlConnTimeout >= 0 )
          nextagent.SetValue( REG_VAL_CONNTIMEOUT, mlConnTimeout.ToString() ); 
        else
          nextagent.DeleteValue( REG_VAL_CONNTIMEOUT );

        if( mlLogFileSize >= 0 )
          nextagent.SetValue( REG_VAL_LOGSIZE, mlLogFileSize.ToString() ); 
        else
          nextagent.DeleteValue( REG_VAL_LOGSIZE );

        if( mstrCommandLine != null && mstrCommandLine.Length > 0)
          nextagent.SetValue( REG_VAL_COMMANDLINE, mstrCommandLine );
        else 
          nextagent.DeleteValue( REG_VAL_COMMANDLINE );

        if( mstrExcludedAssemblies != null && mstrExcludedAssemblies.Length > 0)
          nextagent.SetValue( REG_VAL_EXCLUDEDASSEMBLIES, mstrExcludedAssemblies );
        else 
          nextagent.DeleteValue( REG_VAL_EXCLUDEDASSEMBLIES );

        if( mstrDebugFlags != null && mstrDebugFlags.Length > 0)
          nextagent.SetValue( REG_VAL_DEBUGFLAGS, mstrDebugFlags );
        else 
          nextagent.DeleteValue( REG_VAL_DEBUGFLAGS );

        // Only a true flag is written; false is stored by deleting the value, which readRegKey
        // reads back as "False".
        if( this.mfMeasureOverhead )
          nextagent.SetValue( REG_VAL_MEASUREOVERHEAD, mfMeasureOverhead.ToString() );
        else 
          nextagent.DeleteValue( REG_VAL_MEASUREOVERHEAD );

        if( mstrStorage != null && mstrStorage.Length > 0)
          nextagent.SetValue( REG_VAL_STORAGE, mstrStorage );
        else 
          nextagent.DeleteValue( REG_VAL_STORAGE );

        // Cleared only after every write succeeded; if a write throws, Dirty keeps its value and
        // the finally block still closes the key.
        this.Dirty = false;

      } finally {
        nextagent.Close();
      }
    }

    /// <summary>
    /// Loads the subkey agentKey below whiteListKey and remembers its name, so a later
    /// storeInRegistry updates that same subkey. Each value must be a string if present;
    /// non-numeric port or timeout text makes Parse throw, and only the key is closed in that case.
    /// Setting and Dirty are left untouched.
    /// </summary>
    public void readRegKey(IDtRegistry whiteListKey, String agentKey)
    {
      if( whiteListKey == null )
        throw new ArgumentNullException( "whitelistkey" );
      if( agentKey == null ) 
		throw new ArgumentOutOfRangeException( "agentKey", "please specify a valid agentKey-number " ) ;
      IDtRegistry nextagent = null;

      try
      {
        this.mAgentKey = agentKey;
        nextagent = whiteListKey.OpenSubKey( this.mAgentKey);

        // Boolean.Parse accepts the "True"/"False" text that storeInRegistry writes; an absent
        // value gives false.
        mfActive = Boolean.Parse((String) nextagent.GetValue(REG_VAL_ACTIVE, "False"));
        
        // Missing name, process and path become the "*" wildcard, so these three fields are never
        // null after a read.
        mstrAgentName = (String) nextagent.GetValue( REG_VAL_NAME );
        if ( mstrAgentName == null)
          mstrAgentName = "*";

        mstrServerHost = (String) nextagent.GetValue( REG_VAL_SVRNAME );
        miServerPort = Int32.Parse((String) nextagent.GetValue( REG_VAL_SVRPORT, "0"));
        
        mstrUserString = (String) nextagent.GetValue( REG_VAL_USER );

        mstrProc = (String) nextagent.GetValue( REG_VAL_EXEC );
        if( mstrProc == null )
          mstrProc = "*";

        mstrPath = (String) nextagent.GetValue( REG_VAL_PATH );
        if( mstrPath == null )
          mstrPath = "*";
        

        mstrSessionType = (String) nextagent.GetValue( REG_VAL_SESSION );
        
        // A missing log path reads as "" and missing log levels as LOG_INFO; storeInRegistry
        // writes these defaults back as real values on the next store.
        mstrLogPath = (String) nextagent.GetValue( REG_VAL_LOGFILE );
        if (mstrLogPath == null)
          mstrLogPath = "";

        mstrLogLevelConsole = (String) nextagent.GetValue( REG_VAL_LOGLVLCON );
        if (mstrLogLevelConsole == null)
          mstrLogLevelConsole = "LOG_INFO";

        mstrLogLevelFile = (String) nextagent.GetValue( REG_VAL_LOGLVLFILE );
        if (mstrLogLevelFile == null)
          mstrLogLevelFile = "LOG_INFO";
        
        mlSockTimeout = Int64.Parse((String) nextagent.GetValue( REG_VAL_SOCKTIMEOUT, "-1"));
        mlConnTimeout = Int64.Parse((String) nextagent.GetValue( REG_VAL_CONNTIMEOUT, "-1"));
        mlLogFileSize = Int64.Parse((String) nextagent.GetValue( REG_VAL_LOGSIZE, "-1"));
        
        this.mstrCommandLine = (String) nextagent.GetValue( REG_VAL_COMMANDLINE );
        if( this.mstrCommandLine == null )
          this.mstrCommandLine = "";
        
        // Excluded assemblies, debug flags, session type, user, server host and storage stay null
        // when absent.
        this.mstrExcludedAssemblies =  (String) nextagent.GetValue( REG_VAL_EXCLUDEDASSEMBLIES );
    
        this.mstrDebugFlags =  (String) nextagent.GetValue( REG_VAL_DEBUGFLAGS );
        
        this.mfMeasureOverhead = Boolean.Parse((String) nextagent.GetValue( REG_VAL_MEASUREOVERHEAD, "False"));

        this.mstrStorage = (String) nextagent.GetValue( REG_VAL_STORAGE );
      }
      finally
      {
        if (nextagent != null)
          nextagent.Close();
      }
    }

    /// <summary>
    /// Returns false without touching the registry when the entry was never read or stored;
    /// otherwise deletes its subkey and returns true, leaving mAgentKey set to the deleted name.
    /// </summary>
    internal bool DeleteInRegistry(IDtRegistry whiteListKey)
    {
      // check if registry-key to AgentEntry is valid
      if( this.mAgentKey != null ) 
      {
        whiteListKey.DeleteSubKey( this.mAgentKey ) ; 
        return true;
      }
      return false;
    }

    #endregion
    #region properties
    public bool Active
    {
      get { return this.mfActive; }
      set { this.mfActive = value; }
    }

    public String AgentName
    {
      get { return this.mstrAgentName; }
      // The only setter that rejects null, since storeInRegistry refuses to write an entry without
      // a name.
      set 
      {
        if( value == null )
          throw new ArgumentNullException( "value" );
        this.mstrAgentName = value; 
      }
    }

    public String ServerHost
    {
      get { return this.mstrServerHost; }
      set { this.mstrServerHost = value; }
    }

    public int ServerPort
    {
      get { return this.miServerPort; }
      set { this.miServerPort = value; }
    }

    public String Proc {
      get { return this.mstrProc; }
      set { this.mstrProc = value; }
    }

    public String Path {
      get { return this.mstrPath; }
      set { this.mstrPath = value; }
    }

    public String SessionType
    {
      get { return this.mstrSessionType; }
      set { this.mstrSessionType = value; }
    }

    public String User
    {
      get { return this.mstrUserString; }
      set { this.mstrUserString = value; }
    }

    public String LogLevelConsole
    {
      get { return this.mstrLogLevelConsole; }
      set { this.mstrLogLevelConsole = value; }
    }

    public String LogLevelFile
    {
      get { return this.mstrLogLevelFile; }
      set { this.mstrLogLevelFile = value; }
    }

    public String LogPath
    {
      get { return this.mstrLogPath; }
      set { this.mstrLogPath = value; }
    }

    public long LogFileSize
    {
      get { return this.mlLogFileSize; }
      set { this.mlLogFileSize = value; }
    }
    /// <summary>
    /// Not set by any setter in this class; callers mark changes themselves, and storeInRegistry
    /// resets it.
    /// </summary>
    public bool Dirty {
      get { return this.mfDirty; }
      set { this.mfDirty = value; }
    }

    /// <summary>
    /// Held only in memory: neither readRegKey nor storeInRegistry reads or writes it.
    /// </summary>
    public String Setting
    {
      get {
          return this.mstrSetting;
      }
      set
      {
        this.mstrSetting = value;
      }
    }


    public String CommandLine
    {
      get { return this.mstrCommandLine; }
      set { this.mstrCommandLine = value; }
    }

    public String ExcludedAssemblies {
      get { return this.mstrExcludedAssemblies; }
      set { this.mstrExcludedAssemblies = value ; }
    }

    public String DebugFlags {
      get { return this.mstrDebugFlags; }
      set { this.mstrDebugFlags = value; }
    }

    public bool MeasureOverhead {
      get { return this.mfMeasureOverhead; }
      set { this.mfMeasureOverhead = value; }
    }

	public String Storage {
		get { return this.mstrStorage; }
		set { this.mstrStorage = value; }
	}
    #endregion     
  }
}
