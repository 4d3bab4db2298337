/*
 * Checks rules of the agent configuration tool that need no window. It covers how an AgentEntry
 * names itself and matches a configuration, how whitelist wildcards and entry numbering work,
 * which log file paths are accepted, and how loaded runtime modules decide a process type.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using PrisaTix.Tools.AgentConfig;
using prisaTix.Command.RegistryHandler;
using Xunit;

namespace PrisaTix.Tests
{
    public class ToolRulesTests : RegistryTestBase
    {
        /// <summary>
        /// Every entry built here uses the LocalMachine32 registry.
        /// </summary>
        static AgentEntry Entry(string path, string proc, string cmdLine)
        {
            return new AgentEntry(path, proc, cmdLine, DtRegistry.LocalMachine32);
        }

        [Fact]
        public void NewEntriesTakeTheirNameFromTheProcess()
        {
            Assert.Equal("myapp", Entry("/opt", "myapp.exe", "").AgentName);
            // For dotnet.exe the name comes from the .dll that follows exec, or from the first
            // argument when exec is absent.
            Assert.Equal("Foo", Entry("/opt", "dotnet.exe", "exec \"/app/Foo.dll\" arg").AgentName);
            Assert.Equal("Bar", Entry("/opt", "dotnet.exe", "/app/Bar.dll arg").AgentName);
            // For w3wp.exe the -ap value names the entry and the command line is cut down to that
            // switch; without -ap the generic name is used.
            AgentEntry pool = Entry("/w", "w3wp.exe", "-ap \"DefaultAppPool\" -v \"v4.0\"");
            Assert.Equal("DefaultAppPool", pool.AgentName);
            Assert.Equal("-ap \"DefaultAppPool\"", pool.CommandLine);
            Assert.Equal("Generic IIS AppPool", Entry("/w", "w3wp.exe", "-v \"v4.0\"").AgentName);
        }

        [Fact]
        public void ConfigurationsMatchByProcessPathAndContainedCommandLine()
        {
            AgentEntry entry = Entry("/opt/apps", "demo.exe", "-x");

            // Path and process compare without regard to letter case, the path <any> matches any
            // folder, an empty configuration command line matches, and -x is found within -x -y;
            // another folder or a command line without -x fails.
            Assert.True(entry.MatchesConfig(Entry("/OPT/apps", "DEMO.exe", "")));
            Assert.True(entry.MatchesConfig(Entry("<any>", "demo.exe", "-x -y")));
            Assert.False(entry.MatchesConfig(Entry("/opt/other", "demo.exe", "-x")));
            Assert.False(entry.MatchesConfig(Entry("/opt/apps", "demo.exe", "-y")));
        }

        [Fact]
        public void WhitelistWildcardsCoverEntriesAndNewEntriesGetTheNextNumber()
        {
            AgentViewHandler handler = new AgentViewHandler(DtRegistry.LocalMachine32);
            AgentEntry any = Entry("/opt", "*", "*");
            any.Path = "*";
            AgentEntry four = Entry("/opt", "b.exe", "");
            four.Setting = "4";
            AgentEntry one = Entry("/opt", "a.exe", "");
            one.Setting = "1";

            // Stars for path, process and command line cover any process, while an entry with an
            // empty command line matches only an empty one, in any letter case.
            Assert.True(handler.HasWhitelistEntry(new ArrayList { any }, "/x", "y.exe", "42"));
            Assert.False(handler.HasWhitelistEntry(new ArrayList { one }, "/opt", "a.exe", "42"));
            Assert.True(handler.HasWhitelistEntry(new ArrayList { one }, "/OPT", "A.EXE", ""));
            // Settings 1 and 4 give 5: the next number is one above the highest, the gap at 2 is
            // not reused, and the entry with no setting set does not raise it.
            Assert.Equal("5", handler.FindNextEntry(new ArrayList { one, four, any }));
        }

        [Fact]
        public void LogFilePathsMustBeAbsoluteWindowsPaths()
        {
            // Drive and UNC paths pass; a relative path and a name containing a pipe do not.
            Assert.True(ConfigWizardPage2.IsValidPath(@"C:\logs\agent.log"));
            Assert.True(ConfigWizardPage2.IsValidPath(@"\\server\logs\agent.log"));
            Assert.False(ConfigWizardPage2.IsValidPath(@"logs\agent.log"));
            Assert.False(ConfigWizardPage2.IsValidPath(@"C:\logs\a|b.log"));
        }

        [Fact]
        public void TheLoadedRuntimeTellsTheProcessType()
        {
            ProcessInfo self = new ProcessInfo();
            // The test process's own modules mark it as .NET, no modules mean Unknown, a
            // libcoreclr module means .NET Core, and libc alone stays Unknown.
            self.cachedModules = ProcessUserUtil.GetProcessModulesWithRetry(Process.GetCurrentProcess(), 0);
            Assert.Equal(ProcessInfo.ProcessType.DotNet, ProcessUserUtil.GetDotNetProcessType(self));

            ProcessInfo other = new ProcessInfo();
            Assert.Equal(ProcessInfo.ProcessType.Unknown, ProcessUserUtil.GetDotNetProcessType(other));
            other.cachedModules = new Dictionary<string, ProcessInfo.Module> { { "libcoreclr", null } };
            Assert.Equal(ProcessInfo.ProcessType.DotNetCore, ProcessUserUtil.GetDotNetProcessType(other));
            other.cachedModules = new Dictionary<string, ProcessInfo.Module> { { "libc", null } };
            Assert.Equal(ProcessInfo.ProcessType.Unknown, ProcessUserUtil.GetDotNetProcessType(other));
        }
    }
}
