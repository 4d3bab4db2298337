/*
 * Checks DTCommand26's whitelist editing, installation lookup and process launch against the test
 * registry. Whitelist entries are numbered subkeys under SOFTWARE\prisaTix\Agent\Whitelist in the
 * 32-bit view, and Entry opens one by number, giving null when it is absent. ConfigureApplication
 * finds an entry by executable, agent name and command line and updates it, or else creates one
 * under the lowest free number. ExecludedAssemblies and DeleteApplication succeed only when such
 * an entry matches.
 */
using System;
using System.IO;
using System.Threading;
using prisaTix.Command;
using prisaTix.Command.RegistryHandler;
using Xunit;

namespace PrisaTix.Tests
{
    public class DTCommandTests : RegistryTestBase
    {
        const string APP = "/opt/apps/demo.exe";

        static IDtRegistry Entry(string number)
        {
            return DtRegistry.LocalMachine32.OpenSubKey(@"SOFTWARE\prisaTix\Agent\Whitelist\" + number);
        }

        [Fact]
        public void ConfigureApplicationWritesAndUpdatesTheWhitelistEntry()
        {
            DTCommand26 cmd = new DTCommand26();

            // The short overload fills in defaults: folder and executable split from APP, server
            // localhost, port 9998, and active stored as the text "True".
            Assert.True(cmd.ConfigureApplication(APP, "Demo", null, true));
            IDtRegistry entry = Entry("1");
            Assert.Equal("True", entry.GetValue("active"));
            Assert.Equal("/opt/apps", entry.GetValue("path"));
            Assert.Equal("demo.exe", entry.GetValue("exec"));
            Assert.Equal("localhost", entry.GetValue("server"));
            Assert.Equal("9998", entry.GetValue("port"));

            // each longer overload updates the same entry
            cmd.ConfigureApplication(APP, "Demo", null, false, "dtserver", 9999);
            Assert.Equal("dtserver", entry.GetValue("server"));
            Assert.Equal("False", entry.GetValue("active"));
            cmd.ConfigureApplication(APP, "Demo", null, true, null, 0, @"\logs\demo.log", LogLevel.LOG_FINE, LogLevel.LOG_WARNING);
            Assert.Equal(@"\logs\demo.log", entry.GetValue("logfile"));
            Assert.Equal("LOG_FINE", entry.GetValue("loglevelcon"));
            Assert.Equal("LOG_WARNING", entry.GetValue("loglevelfile"));
            // A null log file removes the logfile value rather than keeping the old one. Passing
            // measureoverhead false later removes that value in the same way.
            cmd.ConfigureApplication(APP, "Demo", null, true, null, 0, null, LogLevel.LOG_INFO, LogLevel.LOG_INFO, "flags");
            Assert.Equal("flags", entry.GetValue("debugflags"));
            Assert.Null(entry.GetValue("logfile"));
            cmd.ConfigureApplication(APP, "Demo", null, true, null, 0, null, LogLevel.LOG_INFO, LogLevel.LOG_INFO, null, true);
            Assert.Equal("True", entry.GetValue("measureoverhead"));
            cmd.ConfigureApplication(APP, "Demo", null, true, null, 0, null, LogLevel.LOG_INFO, LogLevel.LOG_INFO, null, false, "/data");
            Assert.Equal("/data", entry.GetValue("storage"));
            Assert.Null(entry.GetValue("measureoverhead"));
            entry.Close();

            // another command line or agent name is another entry
            cmd.ConfigureApplication(APP, null, "-x", true);
            IDtRegistry second = Entry("2");
            Assert.Equal("demo.exe", second.GetValue("name"));
            Assert.Equal("-x", second.GetValue("cmdline"));
            second.Close();

            // an executable without a folder is stored as "*" and found again under it
            cmd.ConfigureApplication("solo.exe", null, null, true);
            // The second call updates entry 3 instead of making entry 4, since the stored "*"
            // matches an executable given without a folder.
            cmd.ConfigureApplication("solo.exe", null, null, false);
            IDtRegistry solo = Entry("3");
            Assert.Equal("*", solo.GetValue("path"));
            Assert.Equal("False", solo.GetValue("active"));
            solo.Close();
            Assert.Null(Entry("4"));
            Assert.True(cmd.DeleteApplication("solo.exe", null, null));
            Assert.Null(Entry("3"));
        }

        [Fact]
        public void ANewEntryTakesTheLowestFreeNumber()
        {
            // With 1, 2 and 4 taken, the gap at 3 is filled rather than using 5.
            foreach (string number in new[] { "1", "2", "4" })
                DtRegistry.LocalMachine32.CreateSubKey(@"SOFTWARE\prisaTix\Agent\Whitelist\" + number).Close();

            new DTCommand26().ConfigureApplication(APP, null, null, true);

            Assert.Equal("demo.exe", Entry("3").GetValue("exec"));
        }

        [Fact]
        public void ExcludedAssembliesAndDeleteApplicationNeedAMatchingEntry()
        {
            DTCommand26 cmd = new DTCommand26();
            // This fails on an empty whitelist and leaves its reason in LastErrorMessage.
            Assert.False(cmd.ExecludedAssemblies(APP, null, null, "a.dll"));
            Assert.Equal("No Agent Configuration with the passed parameters", cmd.LastErrorMessage);
            cmd.ConfigureApplication(APP, "Demo", "-x", true);

            // A different agent name fails, but a null agent name still finds the entry named
            // Demo. The assemblies are stored as the given comma-separated text.
            Assert.False(cmd.ExecludedAssemblies(APP, "Other", "-x", "a.dll"));
            Assert.True(cmd.ExecludedAssemblies(APP, null, "-x", "a.dll,b.dll"));
            IDtRegistry entry = Entry("1");
            Assert.Equal("a.dll,b.dll", entry.GetValue("excludedassemblies"));
            entry.Close();

            // A null command line does not match the entry's -x, so the deletion needs it given.
            Assert.False(cmd.DeleteApplication(APP, "Demo", null));
            Assert.True(cmd.DeleteApplication(APP, "Demo", "-x"));
            Assert.Null(Entry("1"));
        }

        [Fact]
        public void InstallationDirectoryIsTheHighestInstalledVersion()
        {
            // This is null when no version key has user.dir. Otherwise it is the user.dir of
            // 3.5.2, the highest of the three versions, with a backslash appended.
            Assert.Null(new DTCommand26().InstallationDirectory);
            foreach (string version in new[] { "3.1", "3.5.2", "3.5.0" })
            {
                IDtRegistry key = DtRegistry.LocalMachine32.CreateSubKey(@"SOFTWARE\prisaTix\" + version);
                key.SetValue("user.dir", "/opt/prisatix-" + version);
                key.Close();
            }

            DTCommand26 cmd = new DTCommand26();

            Assert.Equal("/opt/prisatix-3.5.2\\", cmd.InstallationDirectory);
        }

        [Fact]
        public void LaunchAndDiagnoseProcessPassesTheAgentSettings()
        {
            DTCommand26 cmd = new DTCommand26();
            string output = Path.Combine(TempDir, "env.txt");

            // The shell writes env to a temporary name and then renames it, so the poll below, up
            // to 100 × 100 ms, never reads a half-written file. The agent name is the executable's
            // file name, sh, and server and port are joined as dtserver:9999.
            Assert.True(cmd.LaunchAndDiagnoseProcess("/bin/sh", TempDir, "-c \"env > env.tmp && mv env.tmp env.txt\"", null, "dtserver", 9999, "a.dll"));

            for (int i = 0; i < 100 && !File.Exists(output); i++)
                Thread.Sleep(100);
            string[] env = File.ReadAllLines(output);
            Assert.Contains("DT_AGENTACTIVE=true", env);
            Assert.Contains("DT_AGENTNAME=sh", env);
            Assert.Contains("DT_SERVER=dtserver:9999", env);
            Assert.Contains("DT_EXCLUDEDASSEMBLIES=a.dll", env);
            // A missing executable makes the launch return false and leaves an error message.
            Assert.False(cmd.LaunchAndDiagnoseProcess(Path.Combine(TempDir, "missing"), TempDir, ""));
            Assert.NotNull(cmd.LastErrorMessage);
        }
    }
}
