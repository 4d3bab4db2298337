/*
 * Exercises AgentSettings, NativeAgent and SupportedAgents against the registry that
 * RegistryTestBase provides. The constructor creates the keys AgentSettings reads. Register files
 * an agent DLL under a CLSID's InprocServer32 default value. Each test then builds an
 * AgentSettings and checks what it reports or writes to the registry. Where a test must show that
 * a change was persisted, it makes a second instance with NewSettings and reads that instance's
 * view.
 */
using System.IO;
using System.Linq;
using prisaTix.Command;
using prisaTix.Command.RegistryHandler;
using Xunit;

namespace PrisaTix.Tests
{
    public class AgentSettingsTests : RegistryTestBase
    {
        const string GUID_35 = "{4C9739F3-FD77-4EE8-83FF-D7888B2277A9}";
        const string GUID_40 = "{333A026A-B413-486F-91A6-A33D8C9874D6}";
        const string GUID_41 = "{DA7CFC47-3E35-4C4E-B495-534F93B28683}";
        const string ENV_KEY = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

        /// <summary>
        /// Creates and at once closes the empty keys the tests read or write: the CLSID roots of
        /// both views and, in the 64-bit view only, the session environment key and the Application
        /// event log key.
        /// </summary>
        public AgentSettingsTests()
        {
            DtRegistry.LocalMachine32.CreateSubKey(@"SOFTWARE\Classes\CLSID").Close();
            DtRegistry.LocalMachine64.CreateSubKey(@"SOFTWARE\Classes\CLSID").Close();
            DtRegistry.LocalMachine64.CreateSubKey(ENV_KEY).Close();
            DtRegistry.LocalMachine64.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Eventlog\Application").Close();
        }

        /// <summary>
        /// Files the DLL path as the unnamed default value of CLSID\{guid}\InprocServer32 in the
        /// given view, which is how an agent is made to appear registered.
        /// </summary>
        static void Register(IDtRegistry view, string guid, string file)
        {
            IDtRegistry key = view.CreateSubKey(@"SOFTWARE\Classes\CLSID\" + guid + @"\InprocServer32");
            key.SetValue("", file);
            key.Close();
        }

        static object EnvValue(string name)
        {
            IDtRegistry env = DtRegistry.LocalMachine64.OpenSubKey(ENV_KEY);
            try { return env.GetValue(name); } finally { env.Close(); }
        }

        static AgentSettings NewSettings()
        {
            return new AgentSettings(DtRegistry.LocalMachine32, DtRegistry.LocalMachine64);
        }

        [Fact]
        public void ReadsRegisteredAgentsTheActiveOneAndTheEventSourceState()
        {
            // GUID_35 is registered only in the 32-bit view and GUID_40 only in the 64-bit view,
            // while GUID_41 points at a file that does not exist.
            Register(DtRegistry.LocalMachine32, GUID_35, AgentFile("lib"));
            Register(DtRegistry.LocalMachine64, GUID_40, AgentFile("lib64"));
            Register(DtRegistry.LocalMachine32, GUID_41, Path.Combine(TempDir, "missing.dll"));
            IDtRegistry env = DtRegistry.LocalMachine64.OpenSubKey(ENV_KEY);
            // The GUID is written in lowercase, yet a35 is still found as the active agent, so the
            // comparison ignores case.
            env.SetValue("COR_PROFILER", GUID_35.ToLower());
            env.Close();

            AgentSettings settings = NewSettings();

            NativeAgent a35 = settings.NativeAgents.Single(a => a.guid == GUID_35);
            NativeAgent a40 = settings.NativeAgents.Single(a => a.guid == GUID_40);
            // Two of the three registrations are listed, because the one with the missing file is
            // left out. NativeAgentsNeedRepair is still expected to be true below.
            Assert.Equal(2, settings.NativeAgents.Count);
            Assert.True(a35.is32bit && !a35.is64bit);
            Assert.True(a40.is64bit && !a40.is32bit);
            Assert.Equal("7.2.0.1", a40.version);
            Assert.Equal(AgentFile("lib64"), a40.FileName64);
            Assert.True(settings.NativeAgentsNeedRepair);
            // This is false here but true in an empty registry (see
            // InstallNativeAgentRegistersAndRemoves).
            Assert.False(settings.InstallationNeedsRepair);
            Assert.Same(a35, settings.ActiveNativeAgent);
            Assert.True(a35.Active);
            // The constructor created Eventlog\Application with nothing beneath it, so the event
            // source still needs writing.
            Assert.True(settings.EventLogEntryNeedsRepair);
            Assert.True(settings.NeedsRepair);
        }

        [Fact]
        public void SetProfilingWritesAndRemovesTheProfilerEnvironment()
        {
            Register(DtRegistry.LocalMachine32, GUID_41, AgentFile("lib"));
            AgentSettings settings = NewSettings();
            NativeAgent agent = settings.NativeAgents.Single();

            // SetProfiling returns whether its writes succeeded. On success both the .NET
            // Framework (COR_) and the .NET Core (CORECLR_) profiler variables are set, with the
            // enable flag written as "0x01".
            Assert.True(settings.SetProfiling(true, agent));

            Assert.Equal(GUID_41, EnvValue("COR_PROFILER"));
            Assert.Equal("0x01", EnvValue("COR_ENABLE_PROFILING"));
            Assert.Equal(GUID_41, EnvValue("CORECLR_PROFILER"));
            Assert.Equal("0x01", EnvValue("CORECLR_ENABLE_PROFILING"));
            // The agent is registered only in the 32-bit view, and its file appears as
            // CORECLR_PROFILER_PATH_32.
            Assert.Equal(AgentFile("lib"), EnvValue("CORECLR_PROFILER_PATH_32"));
            Assert.Same(agent, settings.ActiveNativeAgent);
            Assert.True(settings.CheckProfiling());
            // A second instance sees GUID_41 as active, so the choice is stored in the registry
            // and not only in this object.
            Assert.Equal(GUID_41, NewSettings().ActiveNativeAgent.guid);

            // Switching off takes no agent. Both variable families are removed, and the previous
            // agent's Active flag is cleared.
            settings.SetProfiling(false, null);

            Assert.Null(EnvValue("COR_PROFILER"));
            Assert.Null(EnvValue("CORECLR_ENABLE_PROFILING"));
            Assert.Null(settings.ActiveNativeAgent);
            Assert.False(agent.Active);
            Assert.False(settings.CheckProfiling());

            // a registry that cannot be written (here: a folder in place of its file) is reported
            System.Environment.SetEnvironmentVariable("PRISATIX_REGISTRY", TempDir);
            // The variable is restored in finally, so a failed assertion cannot leave the later
            // steps and the base class pointed at the folder.
            try { Assert.False(settings.SetProfiling(true, agent)); }
            finally { System.Environment.SetEnvironmentVariable("PRISATIX_REGISTRY", RegistryFile); }
            // A failed SetProfiling leaves ActiveNativeAgent null, as it was after switching off.
            Assert.Null(settings.ActiveNativeAgent);
        }

        [Fact]
        public void CheckProfilingNeedsABracedProfilerAndAnEnableFlagEndingInOne()
        {
            IDtRegistry env = DtRegistry.LocalMachine64.OpenSubKey(ENV_KEY);
            // Each case builds a new AgentSettings after the values change. A non-GUID profiler
            // fails even with flag "1", and a braced GUID fails with "0".
            env.SetValue("COR_PROFILER", "not-a-clsid");
            env.SetValue("COR_ENABLE_PROFILING", "1");
            Assert.False(NewSettings().CheckProfiling());
            env.SetValue("COR_PROFILER", GUID_41);
            env.SetValue("COR_ENABLE_PROFILING", "0");
            Assert.False(NewSettings().CheckProfiling());
            env.SetValue("COR_ENABLE_PROFILING", "1");
            // A plain "1" passes, just as the "0x01" written by SetProfiling does.
            Assert.True(NewSettings().CheckProfiling());
            env.Close();
        }

        [Fact]
        public void InstallNativeAgentRegistersAndRemoves()
        {
            AgentSettings settings = NewSettings();
            // With no agent registered, the installation is reported as needing repair.
            Assert.True(settings.InstallationNeedsRepair);

            // As used here, false with the lib64 file gives a 64-bit registration. The last flag
            // installs when true and removes when false.
            Assert.True(settings.InstallNativeAgent(false, AgentFile("lib64"), GUID_40, true));
            Assert.True(NewSettings().NativeAgents.Single().is64bit);

            Assert.True(settings.InstallNativeAgent(false, AgentFile("lib64"), GUID_40, false));
            Assert.Empty(NewSettings().NativeAgents);
            // A null GUID makes the call return false. Removing GUID_40 from the 32-bit view,
            // where it was never registered, throws AgentSettingsException instead.
            Assert.False(settings.InstallNativeAgent(true, AgentFile("lib"), null, true));
            Assert.Throws<AgentSettingsException>(() => settings.InstallNativeAgent(true, AgentFile("lib"), GUID_40, false));
        }

        [Fact]
        public void InstallNativeAgentFindsTheAgentBesideTheProgram()
        {
            AgentSettings settings = NewSettings();

            // The parameterless overload takes the agent shipped under agent\lib beside the
            // running program and registers it as GUID_41, the GUID that version 7.2.0 maps to.
            Assert.True(settings.InstallNativeAgent());

            NativeAgent agent = NewSettings().NativeAgents.Single();
            Assert.Equal(GUID_41, agent.guid);
            Assert.StartsWith(System.AppDomain.CurrentDomain.BaseDirectory + "agent\\lib", agent.FileName32);
            Assert.True(File.Exists(agent.FileName32));
            // The description gives the GUID's range, "4.1 or later", and its bitness, x86, since
            // the agent was registered for 32 bits.
            Assert.Matches(@"^4\.1 or later +\(x86\)$", agent.ToString());
        }

        [Fact]
        public void RepairsDropMissingAgentsAndWriteTheEventSource()
        {
            Register(DtRegistry.LocalMachine32, GUID_41, AgentFile("lib"));
            Register(DtRegistry.LocalMachine64, GUID_40, Path.Combine(TempDir, "gone.dll"));
            AgentSettings settings = NewSettings();
            Assert.True(settings.NativeAgentsNeedRepair);
            Assert.True(settings.EventLogEntryNeedsRepair);

            // The first repair deletes the whole CLSID key of GUID_40, whose DLL is gone, and the
            // second writes the event source. A fresh instance then reports nothing left to
            // repair.
            settings.RepairNativeAgents();
            settings.RepairEventLogEntry();

            AgentSettings fresh = NewSettings();
            Assert.False(fresh.NativeAgentsNeedRepair);
            Assert.Null(DtRegistry.LocalMachine64.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + GUID_40));
            Assert.False(fresh.EventLogEntryNeedsRepair);
            Assert.False(fresh.NeedsRepair);
        }

        [Fact]
        public void RepairEventLogEntryNeedsAnAgentWithAVersion()
        {
            // With an empty registry there is no agent to take a version from, so the repair
            // throws instead of writing an entry.
            Assert.Throws<AgentSettingsException>(() => NewSettings().RepairEventLogEntry());
        }

        [Fact]
        public void SupportedAgentsMapGuidsVersionsAndFiles()
        {
            // GUID lookups ignore case. Bitness is the string "32" or "64" and selects agent\lib
            // or agent\lib64; any other string, such as "16", throws ArgumentException.
            Assert.Equal("agent\\lib", SupportedAgents.MapGUIDToRelativeLibDir(GUID_41.ToLower(), "32"));
            Assert.Equal("agent\\lib64", SupportedAgents.MapGUIDToRelativeLibDir(GUID_41, "64"));
            Assert.Equal("agent\\lib", SupportedAgents.MapGUIDToRelativeLibDir("{B7038F67-52FC-4DA2-AB02-969B3C1EDA03}", "32"));
            Assert.Equal("oneagentloader.dll", SupportedAgents.MapGUIDToNativeDll("{B7038F67-52FC-4DA2-AB02-969B3C1EDA03}", "64"));
            // Versions map only in full three-part form: "7.2.0" gives GUID_41 and "7.2" gives
            // null. 7.2.0 is also the latest known version.
            Assert.Equal(GUID_41, SupportedAgents.MapVersionStringToGUID("7.2.0"));
            Assert.Null(SupportedAgents.MapVersionStringToGUID("7.2"));
            Assert.Equal("7.2.0", SupportedAgents.GetLatestVersion());
            // This lookup inspects the file: the shipped lib agent maps to GUID_41, and a path
            // that does not exist gives null.
            Assert.Equal(GUID_41, SupportedAgents.MapNativeAgentToGUID(AgentFile("lib")));
            Assert.Null(SupportedAgents.MapNativeAgentToGUID(Path.Combine(TempDir, "none.dll")));
            Assert.Throws<System.ArgumentException>(() => SupportedAgents.MapGUIDToNativeDll(GUID_41, "16"));
            // An unknown GUID throws here, whereas the version and file lookups return null.
            Assert.Throws<System.ArgumentException>(() => SupportedAgents.MapGUIDToRelativeLibDir("{00000000-0000-0000-0000-000000000000}", "32"));
        }

        [Fact]
        public void NativeAgentDescribesVersionEditionAndBitness()
        {
            // The arguments go guid, version, edition, two installation paths, two lib dirs, the
            // 32- and 64-bit flags, then two DLL names. "both" sets both flags, and "none" clears
            // everything.
            NativeAgent both = new NativeAgent(GUID_40, "5.6.0 1234", "SP1", "C:\\A", "C:\\B", "agent\\lib", "agent\\lib64", true, true, "a.dll", "b.dll");
            NativeAgent none = new NativeAgent(null, "", null, null, null, null, null, false, false, null, null);

            // ToString joins version and edition and names the bitness, so both flags give
            // "(x86/x64)".
            Assert.Equal("5.6.0 1234 SP1 (x86/x64)", both.ToString());
            Assert.Equal(new System.Version(5, 6, 0, 1234), both.FileVersion);
            // AgentName prefixes "dtagent " even when the version is null.
            Assert.Equal("dtagent 5.6.0 1234", both.AgentName);
            Assert.Equal("dtagent ", new NativeAgent(GUID_40, null, null, null, null, null, null, true, false, "a.dll", null).AgentName);
            // The set keeps just one of two agents that share GUID, paths and flags but differ in
            // version, edition, lib dirs and DLLs. So equality and hashing ignore those differing
            // fields.
            Assert.Single(new System.Collections.Generic.HashSet<NativeAgent> { both, new NativeAgent(GUID_40, "5.7", null, "C:\\A", "C:\\B", null, null, true, true, null, null) });
            Assert.Equal(NativeAgent.STR_AGENT_NONE, none.ToString());
            // InstallationPath32 is null when is32bit is false, even though a 32-bit path was
            // passed.
            Assert.Null(new NativeAgent(GUID_40, "4.x.2", "", "C:\\A", null, null, null, false, true, "a.dll", null).InstallationPath32);
            Assert.Equal(new System.Version(4, 0, 0, 0), new NativeAgent(GUID_40, "4.x.2", "", null, null, null, null, false, false, null, null).FileVersion);
        }
    }
}
