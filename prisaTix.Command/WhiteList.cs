using System;

using prisaTix.Command.RegistryHandler;

namespace prisaTix.Command
{
  /// <summary>
  /// Finds, stores and removes the whitelist entries under AgentEntry.REG_KEY_SETTINGS in the
  /// 32-bit registry view.
  /// </summary>
  internal static class WhiteList
  {
    /// <summary>
    /// Returns the entry for the executable's directory and file name, split as
    /// ConfigureApplication splits them, with the same command line (null counts as "") and, when
    /// agentName is not null, the same agent name; null when there is none.
    /// </summary>
    public static AgentEntry GetAgentEntry(String executable, String agentName, String cmdLine)
    {
      String fileName = System.IO.Path.GetFileName(executable);
      String directory = System.IO.Path.GetDirectoryName(executable).TrimEnd('\\');
      // An empty path is stored as the wildcard "*" (see AgentEntry.storeInRegistry).
      if( directory.Length == 0 )
        directory = "*";
      if( cmdLine == null )
        cmdLine = "";

      IDtRegistry whiteListKey = DtRegistry.LocalMachine32.OpenSubKey( AgentEntry.REG_KEY_SETTINGS );
      if( whiteListKey == null )
        return null;
      try
      {
        foreach( String agentKey in whiteListKey.GetSubKeyNames() )
        {
          AgentEntry entry = new AgentEntry();
          entry.readRegKey( whiteListKey, agentKey );
          if( entry.Path == directory && entry.Proc == fileName && entry.CommandLine == cmdLine
            && (agentName == null || entry.AgentName == agentName) )
            return entry;
        }
      }
      finally
      {
        whiteListKey.Close();
      }
      return null;
    }

    /// <summary>
    /// Stores the entry, creating the whitelist key when it is missing.
    /// </summary>
    public static void UpdateAgentEntry(AgentEntry entry)
    {
      IDtRegistry whiteListKey = DtRegistry.LocalMachine32.CreateSubKey( AgentEntry.REG_KEY_SETTINGS );
      try
      {
        entry.storeInRegistry( whiteListKey );
      }
      finally
      {
        whiteListKey.Close();
      }
    }

    public static void DeleteAgentEntry(AgentEntry entry)
    {
      IDtRegistry whiteListKey = DtRegistry.LocalMachine32.OpenSubKey( AgentEntry.REG_KEY_SETTINGS );
      if( whiteListKey == null )
        return;
      try
      {
        entry.DeleteInRegistry( whiteListKey );
      }
      finally
      {
        whiteListKey.Close();
      }
    }
  }
}
