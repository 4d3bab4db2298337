/*
 * Groups registry constants: two integer levels for the Perflib ExtCounterTestLevel value, and
 * RegKey, which pairs a root hive, subkey path and value name so one registry location can be
 * passed around as a single object.
 */
using System.Security.Permissions;
using Microsoft.Win32;

namespace PrisaTix.Tools.AgentConfig
{
	public class RegConstants
	{
		public const int REGVAL_EXTCOUNTERTESTLEVEL_HIGH = 1;
		public const int REGVAL_EXTCOUNTERTESTLEVEL_NONE = 4;

		/// <summary>
		/// The private constructor stops instances, so only the constants are used.
		/// </summary>
		private RegConstants() {}
	}

	public class RegKey
	{
		public static readonly RegKey PerfCounterMemProtection = new RegKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib", @"ExtCounterTestLevel");

		private RegistryKey rootKey;
		private string keyName;
		private string valName;
		public RegKey(RegistryKey rootKey, string keyName, string valName)
		{
			this.rootKey = rootKey;
			this.keyName = keyName;
			this.valName = valName;
		}
		
		public RegistryKey RootKey{get {return this.rootKey;}}
		public string KeyName{get {return this.keyName;}}
		public string ValueName{get {return this.valName;}}
	}
}
