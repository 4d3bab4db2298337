/*
 * Describes one installed native agent build: an identifying GUID, version text with edition, and
 * separate install paths, library directories and file names for the 32-bit and 64-bit variants.
 * The constructor also turns the version text into a System.Version, using a lenient fallback
 * parse. The path and file-name getters return null for an architecture whose flag is false, and
 * Equals and GetHashCode compare through those getters. ToString builds the display label, such as
 * "3.5 Std (x86/x64)".
 */
using System;

namespace prisaTix.Command
{
  public class NativeAgent
  {
    /// <summary>
    /// Label ToString returns for an agent whose GUID is null.
    /// </summary>
    public const String STR_AGENT_NONE = "<none>";
    private String mGuid;
    private String mVersion;
    private String mEdition;
    private String mInstallationPath32;
    private String mInstallationPath64;
    private String mLibDir32;
    private String mLibDir64;
    private String mFilename32;
    private String mFilename64;
    private bool mIs32bit;
    private bool mIs64bit;
    private bool active = false;
    private Version fileVersion;
    
    public NativeAgent(String guid, String version, String edition, String installationPath32, String installationPath64, 
      String libDir32, String libDir64, bool is32bit, bool is64bit, String filename32, String filename64 )
    {
      this.mGuid = guid;
      this.mVersion = version;
      this.mEdition = edition;
      this.mIs32bit = is32bit;
      this.mIs64bit = is64bit;
      this.mLibDir32 = libDir32;
      this.mLibDir64 = libDir64;
      this.mInstallationPath32 = installationPath32;
      this.mInstallationPath64 = installationPath64;
      this.mFilename32 = filename32;
      this.mFilename64 = filename64;
      this.active = false;
      try 
      {
        // A null or empty version becomes 0.0.0.0.
        if( version == null || version.Length == 0 )
          this.fileVersion = new Version( 0, 0, 0, 0 ); 
        else
        this.fileVersion = new Version(version);
      } 
      catch(Exception)
      {
        String[] parts = version.Split( new Char[]{ '.', ' ' } );
        int major = 0;
        int minor = 0;
        int point = 0;
        int build = 0;
        try 
        {
          if( parts.Length > 0 )
            major = Int32.Parse(parts[0]);
          if( parts.Length > 1 )
            minor = Int32.Parse(parts[1]);
          if( parts.Length > 2 )
            point = Int32.Parse(parts[2]);
          if( parts.Length > 3 )
            build = Int32.Parse(parts[3]);
        } catch(FormatException )
        {}

        this.fileVersion = new Version( major, minor, point, build );
      }
    }
    public String AgentName {
      get{
        // Built from the raw version text, not from FileVersion.
        return "dtagent "+version;
        }
    }

    public String InstallationPath32 {
      // Null when the 32-bit flag is off, whatever path was passed to the constructor; the other
      // three architecture getters follow the same rule.
      get { if( ! is32bit )
          return null;
        return this.mInstallationPath32;
      }
    }

    public String InstallationPath64 { 
      get { if( ! is64bit )
          return null;
        return this.mInstallationPath64; 
      }
    }

    public String FileName32 { 
      get { if( ! is32bit )
          return null;
        return this.mFilename32;
      }
    }

    public String FileName64 { 
      get { if( ! is64bit )
          return null;
        return this.mFilename64; 
      }
    }
    public String guid {
      get{return this.mGuid; }
    }

    public String version {
      get{ return this.mVersion; }
    }

    public Version FileVersion {
      get{ return this.fileVersion; }
    }

    public String edition {
      get{ return this.mEdition; }
    }

    public bool is64bit {
      get{ return this.mIs64bit; }
    }

    public bool is32bit {
      get{ return this.mIs32bit; }
    }

    public bool Active 
    {
      get { return active; }
      set { active = value; }
    }

    /// <summary>
    /// Unlike the paths and file names, the library directories are returned regardless of the
    /// architecture flags.
    /// </summary>
    public String RelativeLibDir32 {
      get { return this.mLibDir32; }
    }

    public String RelativeLibDir64 {
      get { return this.mLibDir64; }
    }


    public override string ToString()
    {
      if( this.guid == null )
        return STR_AGENT_NONE;

      String text;
      // This one GUID gets a fixed label instead of its version and edition text.
      if( guid.Equals("{DA7CFC47-3E35-4C4E-B495-534F93B28683}")) {
			text = "4.1 or later ";
		} else {
			text = version;
			if( edition != null && edition.Length > 0) {
				text += " " + edition;
			}
		}

      text += " (";
      // Appends x86, x64 or both joined by "/" inside the parentheses; with neither flag set, the
      // label ends in "()".
      if( is32bit )
      {
        text += "x86";
        if( is64bit )
          text += "/";
      }
      if( is64bit )
        text += "x64";
      text += ")";
      return text;
    }

    public override bool Equals(object obj)
    {
      if( obj == null )
        return false;
      NativeAgent a = obj as NativeAgent;
      if( a == null )
        return false;
      // Uses the flag-gated getters, so two agents with the same GUID that differ only in the path
      // of a disabled architecture compare equal.
      return (this.mGuid == a.mGuid && 
        this.InstallationPath32 == a.InstallationPath32 && 
        this.InstallationPath64 == a.InstallationPath64);
    }


    /// <summary>
    /// Built from the fields Equals compares, so agents that are Equal give the same hash code.
    /// </summary>
    public override int GetHashCode()
    {
      return (this.mGuid + "|" + this.InstallationPath32 + "|" + this.InstallationPath64).GetHashCode();
    }
  }
}
