/*
 * Runs the REST management clients against a StandInServer hosted in-process on a free loopback
 * port, one server per test. The tests then check both what the clients return and what the server
 * recorded. Most tests build a ServerRESTManagementInterface61 through Client and use it through
 * an older interface type, so the same calls are exercised at several levels. The constructor
 * starts the server and Dispose stops it, and xunit calls Dispose after every test.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using prisaTix.Command;
using PrisaTixServer;
using Xunit;

namespace PrisaTix.Tests
{
    /// <summary>The REST management client against the server stand-in, hosted in-process per test.</summary>
    public class ServerRESTManagementTests : IDisposable
    {
        const string PASSWORD = "s3cret";
        readonly StandInServer server;

        public ServerRESTManagementTests()
        {
            // Binding to port 0 lets the system pick an unused port; the listener is stopped at
            // once so the server can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = new StandInServer(port, "admin", PASSWORD, null);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// Logs in as admin with PASSWORD unless a test passes another password, which
        /// ErrorsCarryTheServersReason uses to make the server refuse.
        /// </summary>
        ServerRESTManagementInterface61 Client(string password = PASSWORD)
        {
            return new ServerRESTManagementInterface61("127.0.0.1", "admin", password, server.Port, false);
        }

        [Fact]
        public void RecordingCallsStartStoreStopAndClearSessions()
        {
            ServerRESTManagementInterface31 client = Client();

            // The ampersand in the presentable name and the equals sign in the description must
            // reach the server unchanged; the returned session name is the given name followed by
            // an underscore and more text.
            string name = client.StartRecording("Shop", "Nightly", "Nightly & more", "a=b", "all", true, true);
            Recording recording = server.FindProfile("Shop").Recordings.Single();
            Assert.StartsWith("Nightly_", name);
            Assert.Equal(name, recording.SessionName);
            Assert.Equal("Nightly & more", recording.PresentableName);
            Assert.Equal("a=b", recording.Description);
            Assert.Equal("all", recording.RecordingOption);
            Assert.True(recording.IsSessionLocked);

            // StorePurePaths returns the stored session's name, here the Pure that was passed in.
            Assert.Equal("Pure", client.StorePurePaths("Shop", "Pure", "timeseries", true));
            StoredSession stored = server.FindProfile("Shop").StoredSessions.Single();
            Assert.Equal("timeseries", stored.RecordingOption);
            Assert.True(stored.IsSessionLocked);

            // Stopping returns the session name and leaves the recording not running; clearing the
            // live session is counted once on the profile.
            Assert.Equal(name, client.StopRecording(name));
            Assert.False(recording.Running);
            Assert.True(client.ClearLiveSession("Shop"));
            Assert.Equal(1, server.FindProfile("Shop").ClearCount);
        }

        [Fact]
        public void ProfileCallsReadAndChangeProfilesAndConfigurations()
        {
            ServerRESTManagementInterface31 client = Client();

            // Names come back in the server's order, which the array comparison requires.
            Assert.Equal(new[] { "Shop", "Monitoring" }, client.GetProfiles());
            Assert.Equal(new[] { "Default", "LoadTest" }, client.GetConfigurations("Shop"));
            Assert.True(client.EnableProfile("Monitoring"));
            Assert.True(client.DisableProfile("Shop"));
            Assert.True(client.ActivateProfileConfiguration("Shop", "LoadTest"));

            Assert.True(server.FindProfile("Monitoring").Enabled);
            Assert.False(server.FindProfile("Shop").Enabled);
            Assert.Equal("LoadTest", server.FindProfile("Shop").ActiveConfiguration);
        }

        [Fact]
        public void ShutdownAndRestartUseGetUpTo31AndPostFrom50()
        {
            ServerRESTManagementInterface31 v31 = new ServerRESTManagementInterface31("127.0.0.1", "admin", PASSWORD, server.Port, false);
            ServerRESTManagementInterface50 v50 = Client();

            Assert.True(v31.Shutdown());
            Assert.True(v31.Restart());
            Assert.True(v50.Shutdown());
            Assert.True(v50.Restart());

            // The server logs each call with its HTTP method in arrival order, so the list shows
            // the 3.1 client using GET and the 5.0 client using POST for both actions.
            Assert.Equal(new[] { "shutdown GET", "restart GET", "shutdown POST", "restart POST" },
                server.ServerCalls.Select(c => c.Action + " " + c.Method));
        }

        [Fact]
        public void ReportsAgentsAndCollectorsReturnTheServersXml()
        {
            ServerRESTManagementInterface31 client = Client();

            // The null argument and the filter containing an ampersand still yield well-formed
            // XML; with true the report has a layout element, and with false the scheme has none.
            XElement report = XElement.Parse(client.CreateReport("Overview", "last hour", null, new[] { "a", "b&c" }, true));
            Assert.Equal("last hour", (string)report.Attribute("source"));
            Assert.Equal(new[] { "a", "b&c" }, report.Elements("filter").Select(f => f.Value));
            Assert.NotNull(report.Element("layout"));

            XElement scheme = XElement.Parse(client.CreateReportScheme("Transactions", false));
            Assert.Equal("reportscheme", scheme.Name.LocalName);
            Assert.Equal("Transactions", (string)scheme.Attribute("dashboard"));
            Assert.Null(scheme.Element("layout"));

            Assert.Equal(new[] { "ShopFrontend", "ShopBackend" },
                XElement.Parse(client.GetAgents()).Elements().Select(a => (string)a.Attribute("name")));
            Assert.Equal("Collector1", (string)XElement.Parse(client.GetCollectors()).Elements().Single().Attribute("name"));
        }

        [Fact]
        public void DumpsAreScheduledAndReportCreatedForConnectedAgents()
        {
            ServerRESTManagementInterface31 client = Client();

            // Both dumps return schedule ids that the server stores with the given arguments;
            // whether a dump was created comes back as the text true or false.
            string memory = client.MemoryDump("Shop", "ShopFrontend", "web01", "4711", "full", true);
            string thread = client.ThreadDump("Shop", "ShopBackend", "app01", "815", false);

            DumpSchedule schedule = server.DumpSchedules.Single(d => d.Id == memory);
            Assert.Equal(new[] { "memory", "Shop", "ShopFrontend", "web01", "4711", "full" },
                new[] { schedule.Kind, schedule.ProfileId, schedule.AgentName, schedule.HostName, schedule.ProcessId, schedule.Type });
            Assert.True(schedule.IsSessionLocked);
            Assert.Equal("thread", server.DumpSchedules.Single(d => d.Id == thread).Kind);
            Assert.Equal("true", client.MemoryDumpCreated("Shop", memory));
            Assert.Equal("false", client.ThreadDumpCreated("Shop", thread));
        }

        [Fact]
        public void ErrorsCarryTheServersReason()
        {
            // Both a GET call and the POST of startTest turn the server's refusal into an
            // Exception whose message is the server's reason text alone.
            Exception denied = Assert.Throws<Exception>(() => Client("wrong").GetProfiles());
            Assert.Equal("Authentication failed for user 'admin'", denied.Message);
            Exception missing = Assert.Throws<Exception>(() => Client().EnableProfile("Nope"));
            Assert.Equal("System profile 'Nope' not found", missing.Message);
            Exception posted = Assert.Throws<Exception>(() => Client("wrong").startTest("1", null, null, null, null, null, "Shop", null, null, null, null, null));
            Assert.Equal("Authentication failed for user 'admin'", posted.Message);
        }

        [Fact]
        public void StartTestPostsTheTestRunAndReturnsItsId()
        {
            ServerRESTManagementInterface61 client = Client();
            // A metadata key containing a space is refused, and no test run exists afterwards.
            Exception bad = Assert.Throws<Exception>(() => client.startTest("6", null, null, "1", null, null, "Shop", null, null, null, null, new Hashtable { { "bad key", "x" } }));
            Assert.Contains("'bad key'", bad.Message);
            Assert.Empty(server.TestRuns);
            // The null value under skipped is left out of the run's metadata, as the last
            // assertion shows.
            Hashtable metadata = new Hashtable { { "build_host", "ci 01" }, { "skipped", null } };

            string id = client.startTest("6", "1", "0", null, "M2", "Web", "Shop", "nightly", "load", "linux", "Checkout", metadata);

            TestRun run = server.TestRuns.Single();
            Assert.Equal(run.Id, id);
            Assert.Equal("Shop", run.ProfileId);
            // The null build number shows as the empty field between 0 and M2, and the profile
            // argument Shop goes to ProfileId.
            Assert.Equal("6|1|0||M2|Web|nightly|load|linux|Checkout", string.Join("|", new[] { "versionMajor", "versionMinor",
                "versionRevision", "versionBuild", "versionMilestone", "agentGroup", "marker", "category", "platform", "loadTestName" }
                .Select(a => run.Attributes[a])));
            Assert.Equal("build_host=ci 01", string.Join(",", run.AdditionalMetaData.Select(m => m.Key + "=" + m.Value)));
        }

        [Fact]
        public void CommandGetProfilesAsksTheServerOnLocalhost()
        {
            // Only port, security flag and credentials are set, with no host, and the call still
            // reaches the loopback server.
            DTCommand26 command = new DTCommand26 { ServerPort = server.Port, Secure = false, UserName = "admin", PassWord = PASSWORD };

            Assert.Equal(new[] { "Shop", "Monitoring" }, command.GetProfiles());
        }
    }
}
