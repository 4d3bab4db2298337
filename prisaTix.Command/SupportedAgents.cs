/*
 * Keeps a fixed table from agent GUID strings to the agent releases each one covers, where each
 * release has a version, 32- and 64-bit relative library folders and a native DLL name. The static
 * constructor fills the table once before any member runs. Lookups by GUID use the entry that
 * GetMostRecentAgent ranks last. Reverse lookups match a version string exactly or test a DLL's
 * file version, and return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace prisaTix.Command {
	public class SupportedAgents {
		/// <summary>
		/// Keys are upper-case GUIDs in braces; lookups upper-case their input, so case may differ
		/// but the braces must be present.
		/// </summary>
		private static Dictionary<string, SupportedAgentEntry[]> supportedAgents;
		public const string PK_TOKEN = "1e72a45839f59aeb";

		private static void SetupSupportedAgents() {
			supportedAgents = new Dictionary<string, SupportedAgentEntry[]>() {
				{"{EED96696-27C0-45F1-B406-E79C92C3F372}", new SupportedAgentEntry[] { 										// CLR v3.0
					new SupportedAgentEntry("3.0", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{E39D7032-0104-49F7-A694-F7FDB39ABCE0}", new SupportedAgentEntry[] {  									// CLR v3.1
					new SupportedAgentEntry("3.1", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{00AADF80-D8CA-45B6-AF1C-7BC09077B44F}", new SupportedAgentEntry[] {										// CLR 3.2
					new SupportedAgentEntry("3.2", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{4C9739F3-FD77-4EE8-83FF-D7888B2277A9}", new SupportedAgentEntry[] {										// CLR v3.5.0
					new SupportedAgentEntry("3.5.0", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{E1F00E4B-4010-4A1C-8E9B-6DFA7E802D15}", new SupportedAgentEntry[] {										// CLR v3.5.1
					new SupportedAgentEntry("3.5.1", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{709179A4-5D87-4C2E-9EE6-90A8CFCC37FF}", new SupportedAgentEntry[] {										// CLR v3.5.2
					new SupportedAgentEntry("3.5.2", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{30F1881A-2817-4D15-BB92-8818EDF9B4AA}", new SupportedAgentEntry[] {										// CLR v3.5.5
					new SupportedAgentEntry("3.5.5", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{333A026A-B413-486F-91A6-A33D8C9874D6}", new SupportedAgentEntry[] {										// CLR v4.0.0
					new SupportedAgentEntry("4.0.0", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{DA7CFC47-3E35-4C4E-B495-534F93B28683}", new SupportedAgentEntry[] {
					new SupportedAgentEntry("4.1.0", "agent\\lib", "agent\\lib64", "dtagent.dll"), 
					new SupportedAgentEntry("4.2.0", "agent\\lib", "agent\\lib64", "dtagent.dll"), 
					new SupportedAgentEntry("5.0.0", "agent\\lib", "agent\\lib64", "dtagent.dll"),
					new SupportedAgentEntry("5.5.0", "agent\\lib", "agent\\lib64", "dtagent.dll"), 
					new SupportedAgentEntry("5.6.0", "agent\\lib", "agent\\lib64", "dtagent.dll"), 
					new SupportedAgentEntry("6.0.0", "agent\\lib", "agent\\lib64", "dtagent.dll"), 
					new SupportedAgentEntry("6.1.0", "agent\\lib", "agent\\lib64", "dtagent.dll"), 
					new SupportedAgentEntry("6.2.0", "agent\\lib", "agent\\lib64", "dtagent.dll"),
					new SupportedAgentEntry("6.3.0", "agent\\lib", "agent\\lib64", "dtagent.dll"),
					new SupportedAgentEntry("6.5.0", "agent\\lib", "agent\\lib64", "dtagent.dll"),
					new SupportedAgentEntry("7.0.0", "agent\\lib", "agent\\lib64", "dtagent.dll"), 
					new SupportedAgentEntry("7.1.0", "agent\\lib", "agent\\lib64", "dtagent.dll"),
					new SupportedAgentEntry("7.2.0", "agent\\lib", "agent\\lib64", "dtagent.dll")
				}},
				{"{B7038F67-52FC-4DA2-AB02-969B3C1EDA03}", new SupportedAgentEntry[] {
					new SupportedAgentEntry("0.0.0", "agent\\lib", "agent\\lib64", "oneagentloader.dll"), 
					new SupportedAgentEntry("0.0.0", "agent\\bin\\windows-x86-32", "agent\\bin\\windows-x86-64", "oneagentloader.dll"), 
				}}
			};
		}

		static SupportedAgents() {
			SetupSupportedAgents();
		}

		/// <summary>
		/// Returns a copy of the keys, so changing the array leaves the table untouched.
		/// </summary>
		public static string[] GetSupportedAgentGUIDs() {
			string[] guids = new String[supportedAgents.Count];
			supportedAgents.Keys.CopyTo(guids, 0);
			return guids;
		}

		/// <summary>
		/// arch must be exactly "32" or "64". For example, the last table key with "64" gives
		/// "agent\\lib64", because its agent\\lib entry ranks last.
		/// </summary>
		public static string MapGUIDToRelativeLibDir(string guid, string arch) {
			if ((arch != "32") && (arch != "64")) {
				throw new ArgumentException("Unsupported architecture type " + arch);
			}

			guid = guid.ToUpper();
			string dir = "";
			if (!supportedAgents.ContainsKey(guid)) {
				throw new ArgumentException("Unsupported CLSID " + guid);
			}

			SupportedAgentEntry[] agents = supportedAgents[guid];
			SupportedAgentEntry recent = GetMostRecentAgent(agents);

			if (arch == "32") {
				dir = recent.libPath32;
			} else {
				dir = recent.libPath64;
			}
			return dir;
		}

		/// <summary>
		/// Same checks as MapGUIDToRelativeLibDir; for the last table key this returns
		/// "oneagentloader.dll".
		/// </summary>
		public static string MapGUIDToNativeDll(string guid, string arch) {
			if ((arch != "32") && (arch != "64")) {
				throw new ArgumentException("Unsupported architecture type " + arch);
			}

			guid = guid.ToUpper();
			if (!supportedAgents.ContainsKey(guid)) {
				throw new ArgumentException("Unsupported CLSID " + guid);
			}
			SupportedAgentEntry[] agents = supportedAgents[guid];
			return GetMostRecentAgent(agents).nativeDll;
		}

		/// <summary>
		/// Sorts a copy so the shared table keeps its order. Entries whose 32-bit path starts with
		/// agent\\bin\\windows-x86 sort before the others, otherwise System.Version order decides,
		/// and the last element wins. For the key listing 4.1.0 to 7.2.0 that is 7.2.0.
		/// </summary>
		private static SupportedAgentEntry GetMostRecentAgent(SupportedAgentEntry[] agents) {
			SupportedAgentEntry[] agentsCopy = new SupportedAgentEntry[agents.Length];
			Array.Copy(agents, agentsCopy, agents.Length);
			Array.Sort<SupportedAgentEntry>(agentsCopy, delegate(SupportedAgentEntry agent1, SupportedAgentEntry agent2) {
				// if agents differ in bitness for their native part, put it to the end of the list
				if (agent1.libPath32.StartsWith("agent\\bin\\windows-x86") ^ agent2.libPath32.StartsWith("agent\\bin\\windows-x86")) {
					if (agent1.libPath32.StartsWith("agent\\bin\\windows-x86")) {
						return -1;
					}
					return 1;
				}
				return (new Version(agent1.version)).CompareTo(new Version(agent2.version));
			});
			return agentsCopy[agentsCopy.Length-1];
		}

		/// <summary>
		/// A null or missing path gives null. Keys are tried in dictionary order and the first
		/// matching entry wins. Any exception, including one thrown by CouldBe, ends the whole
		/// search with null.
		/// </summary>
		public static string MapNativeAgentToGUID(string path) {
			if ((path == null) || (!File.Exists(path))) return null;

			try {
				foreach (KeyValuePair<string, SupportedAgentEntry[]> pair in supportedAgents) {
					foreach (SupportedAgentEntry entry in pair.Value) {
						if (entry.CouldBe(FileVersionInfo.GetVersionInfo(path))) {
							return pair.Key;
						}
					}
				}
			} catch (Exception) {}

			return null;
		}

		/// <summary>
		/// Exact string comparison, so "7.2" does not match the "7.2.0" entry.
		/// </summary>
		public static string MapVersionStringToGUID(string version) {
			foreach(KeyValuePair<string, SupportedAgentEntry[]> pair in supportedAgents) {
				foreach(SupportedAgentEntry entry in pair.Value) {
					if (entry.version.Equals(version)) {
						return pair.Key;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Keeps the highest version across all entries using System.Version comparison; with the
		/// table above this returns "7.2.0".
		/// </summary>
		public static string GetLatestVersion() {
			string version = null;
			foreach(KeyValuePair<string, SupportedAgentEntry[]> pair in supportedAgents) {
				foreach(SupportedAgentEntry entry in pair.Value) {
					if (version == null) {
						version = entry.version;
					} else {
						Version thisV = new Version(version);
						Version testV = new Version(entry.version);
						if (testV > thisV) {
							version = entry.version;
						}
					}
				}
			}
			return version;
		}

		public class SupportedAgentEntry {
			public string version;
			public string libPath32;
			public string libPath64;
			public string nativeDll;

			public SupportedAgentEntry(string version, string libPath32, string libPath64, string nativeDll) {
				this.version = version;
				this.libPath32 = libPath32;
				this.libPath64 = libPath64;
				this.nativeDll = nativeDll;
			}

			/// <summary>
			/// Compares the start of the file version with this entry's version: "7.2.0.1234"
			/// matches "7.2.0". A file version shorter than the entry's version makes Substring
			/// throw. For a special build, the entry's version must also end with the SpecialBuild
			/// text.
			/// </summary>
			public bool CouldBe(FileVersionInfo version) {
				if (version.FileVersion.Substring(0, this.version.Length).Equals(this.version)) {
					if (version.IsSpecialBuild) {
						if (this.version.EndsWith(version.SpecialBuild)) {
							return true;
						}
					} else {
						return true;
					}
				}
				return false;
			}
		}
	}
}
