/*
 * Reads back the arguments each command-tool job hands to the copied installation's tool through
 * its log. The constructor finds stubs/prisatix-install by walking up from the base directory,
 * copies it into TempDir and adds a link named "\". Register points the 3.5.2 version key's
 * user.dir at a folder. Run starts a job and returns the first log line added after it. Dispose
 * removes the copy with rm before the base class cleans up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using prisaTix.Command;
using prisaTix.Command.RegistryHandler;
using Xunit;

namespace PrisaTix.Tests
{
    /// <summary>DTCommand26's command-tool jobs against a temp copy of stubs/prisatix-install.</summary>
    public class DTCommandToolTests : RegistryTestBase
    {
        readonly string install;
        readonly string log;

        public DTCommandToolTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Each pass drops the last folder of root until stubs/prisatix-install is found
            // beneath it.
            while (!Directory.Exists(Path.Combine(root, "stubs/prisatix-install")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            install = Path.Combine(TempDir, "install");
            log = Path.Combine(install, "dtdcmd.log");
            // cp -p keeps the executable bit; "\" -> "." lets InstallationDirectory's "<dir>/\"
            // be a working directory on Mono.
            Process.Start("/bin/sh", string.Format("-c \"cp -Rp '{0}/stubs/prisatix-install' '{1}' && ln -s . '{1}/\\'\"", root, install)).WaitForExit();
        }

        public override void Dispose()
        {
            // Mono's Directory.Delete follows the "\" link and fails
            Process.Start("/bin/rm", "-r '" + install + "'").WaitForExit();
            base.Dispose();
        }

        static void Register(string dir)
        {
            IDtRegistry key = DtRegistry.LocalMachine32.CreateSubKey(@"SOFTWARE\prisaTix\3.5.2");
            key.SetValue("user.dir", dir);
            key.Close();
        }

        /// <summary>Runs the job and waits for the tool's log line; returns its fields.</summary>
        string[] Run(Func<bool> job)
        {
            // The log's lines are counted first, so index before is the line this job adds. The
            // wait gives up after 100 × 100 ms.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            Assert.True(job());
            for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length == before); i++)
                Thread.Sleep(100);
            return File.ReadAllLines(log)[before].Split('\t');
        }

        [Fact]
        public void JobsRunTheToolInTheInstallationAndMaskThePassword()
        {
            // The trailing "/" plus the backslash that InstallationDirectory appends gives
            // install/\, which the link made in the constructor resolves.
            Register(install + "/");
            DTCommand26 cmd = new DTCommand26 { UserName = "ad min", PassWord = "pa\"ss" };
            string previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            try
            {
                // A "local:" folder makes Mono's EventLog keep its entries as files under TempDir,
                // so the messages can be read back below.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + TempDir);
                string[] first = Run(cmd.Restart);
                // The first fields are the working directory, the java folder and an empty field.
                // Then each argument follows in brackets, with user and password passed as given,
                // blank and quote included.
                Assert.Equal(new[] { install, @".\jre\bin", "", "[-jar]", @"[lib\dtdcmd.jar]", "[-restart]", "[-user]", "[ad min]", "[-pass]", "[pa\"ss]" }, first);

                cmd.ServerName = "dtserver";
                string user = "[-user]\t[ad min]\t[-pass]\t[pa\"ss]\t[dtserver]";
                string profile = "[-profile]\t[Shop]\t";
                var jobs = new[] {
                    Tuple.Create<Func<bool>, string>(() => cmd.Startup(false), "[-startup]\t"),
                    Tuple.Create<Func<bool>, string>(() => cmd.Startup(true), "[-startup]\t[-noservice]\t"),
                    Tuple.Create<Func<bool>, string>(cmd.Shutdown, "[-shutdown]\t"),
                    Tuple.Create<Func<bool>, string>(() => cmd.DumpLiveSession("Shop"), profile + "[-dump]\t"),
                    Tuple.Create<Func<bool>, string>(() => cmd.HotUpdate("Shop"), profile + "[-hotupdate]\t"),
                    Tuple.Create<Func<bool>, string>(() => cmd.ChangeActiveConfiguration("Shop", "Load Test"), profile + "[-activeconf]\t[-cLoad Test]\t"),
                    Tuple.Create<Func<bool>, string>(() => cmd.StartSession("Shop", "Night run"), profile + "[-startsession]\t[-fNight run]\t"),
                    Tuple.Create<Func<bool>, string>(() => cmd.StopSession("Shop"), profile + "[-stopsession]\t"),
                };
                foreach (var job in jobs)
                    Assert.Equal(job.Item2 + user, string.Join("\t", Run(job.Item1).Skip(5)));

                string[] messages = new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
                // There is one event entry per job. Each shows the user quoted for its blank and
                // the password as ****.
                Assert.Equal(1 + jobs.Length, messages.Length);
                Assert.Equal("DTCommandLibrary Executing dtdcmd: @" + install + "/\\: -restart -user \"ad min\" -pass **** ", messages[0]);
                Assert.All(messages, m => Assert.Contains(" -pass **** ", m));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
            }
        }

        [Fact]
        public void JobsFailWithoutARunnableInstallation()
        {
            DTCommand26 cmd = new DTCommand26();
            // With no version key there is no installation, so the job fails without setting an
            // error message.
            Assert.False(cmd.Shutdown());
            Assert.Null(cmd.LastErrorMessage);

            Register(TempDir + "/missing/");
            Assert.False(cmd.StopSession("Shop"));
            // A registered folder that does not exist gives a launch error naming that folder with
            // the appended backslash.
            Assert.StartsWith("Could not launch Prisatix Command Tool from " + TempDir + "/missing/\\", cmd.LastErrorMessage);
        }

        [Fact]
        public void VersionAndDescription()
        {
            Register(install);
            DTCommand26 cmd = new DTCommand26();

            // Register(install) without a trailing "/" gives ToString the path with only the
            // backslash appended.
            Assert.Equal("2.6", cmd.GetVersion());
            Assert.Equal("Prisatix Command Interface for 2.x: " + install + "\\", cmd.ToString());
        }
    }
}
