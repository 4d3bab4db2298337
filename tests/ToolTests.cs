/*
 * Drives the agent configuration tool's main window end to end on the registry content
 * ToolTestBase seeds, then checks the registry, files and list rows it leaves. Edits made in the
 * window are followed by a click on Apply before whitelist values are read. Dialog handlers are
 * registered with WhenShown before the opening click and copy their results into locals that are
 * asserted after the click returns. Process list tests start a child C# shell with profiler
 * variables and poll Refresh until its row appears. The refresh model tests hold the model's
 * worker inside its progress event.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PrisaTix.Tools.AgentConfig;
using prisaTix.Command;
using prisaTix.Command.RegistryHandler;
using Xunit;

namespace PrisaTix.Tests
{
    public class ToolTests : ToolTestBase
    {
        [Fact]
        public void StartListsTheWhitelistTheKnownApplicationsAndTheAgents()
        {
            MainWindow window = ShowMainWindow();

            ListView list = Find<ListView>(window, "mLstConfigurations");
            // Sorted because the list order is not what is checked here; Demo comes from the
            // whitelist and other from the known applications value.
            Assert.Equal(new[] { "Demo", "other" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
            // Column 3 shows the folder part of the known application value.
            Assert.Equal("/opt/tools", Row(list, "other").SubItems[3].Text);
            Assert.True(Row(list, "Demo").Checked);
            ComboBox agents = Find<ComboBox>(window, "mCmbAgents");
            // The combo starts on the none item although an agent is registered; index 1 holds
            // that agent, taken from its class registration.
            Assert.Equal(NativeAgent.STR_AGENT_NONE, agents.SelectedItem.ToString());
            Assert.Equal(AGENT_GUID, ((NativeAgent)agents.Items[1]).guid);
        }

        [Fact]
        public void TheCheckBoxEnablesOrDisablesAConfigurationOnApply()
        {
            MainWindow window = ShowMainWindow();
            ListView list = Find<ListView>(window, "mLstConfigurations");

            Row(list, "Demo").Checked = false;
            // Apply stores active as the text False, and after rechecking a second Apply stores
            // True.
            Click(window, "mButApply");

            Assert.Equal("False", WhitelistValue("1", "active"));
            Row(list, "Demo").Checked = true;
            Click(window, "mButApply");
            Assert.Equal("True", WhitelistValue("1", "active"));
        }

        [Fact]
        public void RemoveDeletesTheWhitelistKeyAndTheKnownApplication()
        {
            MainWindow window = ShowMainWindow();
            ListView list = Find<ListView>(window, "mLstConfigurations");
            // Selecting both rows removes a whitelist entry and a known application in one click.
            Row(list, "Demo").Selected = true;
            Row(list, "other").Selected = true;

            Click(window, "mButRemove");

            Assert.Empty(list.Items);
            // The whole key 1 is gone, and the P_1 value is deleted, leaving the known
            // applications key without values.
            Assert.Null(DtRegistry.LocalMachine32.OpenSubKey(WHITELIST + @"\1"));
            IDtRegistry apps = DtRegistry.Users64.OpenSubKey(KNOWN_APPS);
            Assert.Empty(apps.GetValueNames());
            apps.Close();
        }

        [Fact]
        public void AColumnHeaderSortsTheConfigurationsAndASecondClickReverses()
        {
            AddWhitelistEntry("2", "Middle", "/opt/apps", "m.exe", "");
            MainWindow window = ShowMainWindow();
            ListView list = Find<ListView>(window, "mLstConfigurations");
            // OnColumnClick is invoked through reflection because the ColumnClick event otherwise
            // comes only from a header click.
            MethodInfo columnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);

            columnClick.Invoke(list, new object[] { new ColumnClickEventArgs(1) });
            string[] first = list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray();
            columnClick.Invoke(list, new object[] { new ColumnClickEventArgs(1) });
            string[] second = list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray();

            // Column 1 holds the executable; the first click sorts ascending and the second
            // reverses that order.
            Assert.Equal(new[] { "demo.exe", "m.exe", "other.exe" }, first);
            Assert.Equal(first.Reverse(), second);
        }

        [Fact]
        public void RedundantConfigurationsAreColouredAndWarned()
        {
            // Path * with DEMO.EXE overlaps Demo's demo.exe under /opt/apps, letter case aside, so
            // both rows are flagged.
            AddWhitelistEntry("2", "Any demo", "*", "DEMO.EXE", "");
            MainWindow window = ShowMainWindow();
            ListView list = Find<ListView>(window, "mLstConfigurations");

            foreach (string name in new[] { "Demo", "Any demo" })
            {
                // Flagged rows get a half-lightened red background and a warning tooltip, while
                // the unrelated row stays white with no tooltip.
                Assert.Equal(ControlPaint.Light(Color.Red, 0.5f), Row(list, name).BackColor);
                Assert.Contains("might match for the same process", Row(list, name).ToolTipText);
            }
            Assert.Equal(Color.White, Row(list, "other").BackColor);
            Assert.True(String.IsNullOrEmpty(Row(list, "other").ToolTipText));
        }

        [Fact]
        public void PerfCounterMemoryProtectionIsReadAndWritten()
        {
            MainWindow window = ShowMainWindow();
            CheckBox protection = Find<CheckBox>(window, "mCbPerfCounterProtection");
            Assert.False(protection.Checked);

            protection.Checked = true;
            Click(window, "mButApply");

            // Apply writes the high test level; a second window then reads it back as checked, and
            // unchecking there writes the none level.
            Assert.Equal(RegConstants.REGVAL_EXTCOUNTERTESTLEVEL_HIGH, GeneralHelper.GetRegistryValue(RegKey.PerfCounterMemProtection));
            // A fresh window shows the value was read from the registry rather than kept in the
            // first window.
            MainWindow second = ShowMainWindow();
            CheckBox again = Find<CheckBox>(second, "mCbPerfCounterProtection");
            Assert.True(again.Checked);
            again.Checked = false;
            Click(second, "mButApply");
            Assert.Equal(RegConstants.REGVAL_EXTCOUNTERTESTLEVEL_NONE, GeneralHelper.GetRegistryValue(RegKey.PerfCounterMemProtection));
        }

        [Fact]
        public void TheWizardCreatesAConfigurationThatApplyStores()
        {
            // The wizard needs the executable to exist: its Create button stays disabled for the
            // missing path below.
            string executable = Path.Combine(TempDir, "shop.exe");
            File.WriteAllText(executable, "");
            MainWindow window = ShowMainWindow();
            bool listedThisProcess = false;
            // Registered before Add is clicked, because Add shows the wizard modally and does not
            // return until it closes.
            WhenShown<ConfigWizard>(wizard =>
            {
                ListView processes = Find<ListView>(wizard, "lvProcesses");
                // The wizard's process list is polled for up to ten seconds until it shows this
                // test's own process.
                listedThisProcess = WaitFor(() => processes.Items.Cast<ListViewItem>().Any(i => ((ProcessInfo)i.Tag).id == Process.GetCurrentProcess().Id));
                Find<RadioButton>(wizard, "rbBrowseFileSystem").Checked = true;
                Find<TextBox>(wizard, "tbExecutable").Text = Path.Combine(TempDir, "missing.exe");
                Assert.False(Find<Button>(wizard, "btCreate").Enabled);
                Find<TextBox>(wizard, "tbExecutable").Text = executable;
                // Create fills the process name from the chosen file; OK then closes the wizard
                // and lets the Add click return.
                Click(wizard, "btCreate");
                Assert.Equal("shop.exe", Find<TextBox>(wizard, "mTxtProc").Text);
                Click(wizard, "mButOK");
            });

            Click(window, "mButAdd");
            Click(window, "mButApply");

            Assert.True(listedThisProcess);
            ListViewItem row = Row(Find<ListView>(window, "mLstConfigurations"), "shop");
            Assert.True(row.Selected);
            // The new configuration takes number 2, the next after the seeded entry 1, with the
            // file's folder as path and localhost as server, and the row is named shop after the
            // executable.
            Assert.Equal("shop.exe", WhitelistValue("2", "exec"));
            Assert.Equal(TempDir, WhitelistValue("2", "path"));
            Assert.Equal("localhost", WhitelistValue("2", "server"));
        }

        [Fact]
        public void TheWizardEditsAConfigurationOnPage2AndCancelKeepsIt()
        {
            MainWindow window = ShowMainWindow();
            ListView list = Find<ListView>(window, "mLstConfigurations");
            Row(list, "Demo").Selected = true;
            WhenShown<ConfigWizard>(wizard =>
            {
                Button finish = Find<Button>(wizard, "mButOK");
                // Each invalid value in turn, a non-numeric port, a host with a colon and a
                // relative log path, must disable Finish; the valid text is restored before the
                // next, so only one field is wrong at a time.
                foreach (string[] invalid in new[] { new[] { "mTxtServerPort", "port" }, new[] { "mTxtServerName", "a:b" }, new[] { "mTxtLogfile", "relative.log" } })
                {
                    TextBox box = Find<TextBox>(wizard, invalid[0]);
                    string valid = box.Text;
                    box.Text = invalid[1];
                    Assert.False(finish.Enabled, invalid[0]);
                    box.Text = valid;
                }
                Find<TextBox>(wizard, "mTxtAgentName").Text = "Renamed";
                // The edits take effect in the wizard on OK, and the later Apply writes name and
                // port to key 1.
                Find<TextBox>(wizard, "mTxtServerPort").Text = "9999";
                Click(wizard, "mButOK");
            });

            Click(window, "mButEdit");
            Click(window, "mButApply");

            Assert.Equal("Renamed", WhitelistValue("1", "name"));
            Assert.Equal("9999", WhitelistValue("1", "port"));
            ListViewItem row = Row(list, "Renamed");
            row.Selected = true;
            // A second edit is cancelled; the entry behind the row and the row text keep the
            // applied name.
            WhenShown<ConfigWizard>(wizard =>
            {
                Find<TextBox>(wizard, "mTxtAgentName").Text = "Cancelled";
                Click(wizard, "mButCancel");
            });
            Click(window, "mButEdit");
            Assert.Equal("Renamed", ((AgentEntry)row.Tag).AgentName);
            Assert.Equal("Renamed", row.Text);
        }

        [Fact]
        public void ActivateAndRedeployTheAgentAndCleanConflictingServiceSettings()
        {
            // Two services carry profiler environment values that conflict with the agent: one as
            // a multi-string, one as a plain string with a non-ASCII character.
            File.AppendAllText(RegistryFile, "[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\OtherProfiler]\n\"Environment\"=multi_sz:\"COR_ENABLE_PROFILING=1\\0\"\n");
            File.AppendAllText(RegistryFile, "[HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\ThirdProfiler]\n\"Environment\"=sz:\"COR_X=\u20ac1\"\n");
            string previousDirectory = Environment.CurrentDirectory;
            // The backup removedregentries.reg lands in the current directory, so that directory
            // is moved into the temp folder and restored in finally.
            Environment.CurrentDirectory = TempDir;
            try
            {
                MainWindow window = ShowMainWindow();
                ComboBox agents = Find<ComboBox>(window, "mCmbAgents");
                agents.SelectedIndex = 1;
                // Yes answers the first message box; the second handler answers only a box titled
                // with the tool's name, which has a single button.
                AnswerMessageBox("Yes");
                WhenShown(f => f.GetType().Name == "MessageBoxForm" && f.Text == "Prisatix .NET Agent Configuration", f => f.Controls.OfType<Button>().Single().PerformClick());

                Click(window, "mButActivate");

                AgentSettings settings = new AgentSettings(DtRegistry.LocalMachine32, DtRegistry.LocalMachine64);
                Assert.True(settings.CheckProfiling());
                Assert.Equal(AGENT_GUID, settings.ActiveNativeAgent.guid);
                // The backup holds each removed value in the .reg hex(7) form, even the one stored
                // as a plain string, under a key path spelled with System in that letter case.
                Assert.Contains("[HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\OtherProfiler]\n\"Environment\"=hex(7):43,00,4f,00,52,00,5f,00", File.ReadAllText(Path.Combine(TempDir, "removedregentries.reg")));
                Assert.Contains("[HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Services\\ThirdProfiler]\n\"Environment\"=hex(7):43,00,4f,00,52,00,5f,00,58,00,3d,00,ac,20,31,00,00,00,00,00\n", File.ReadAllText(Path.Combine(TempDir, "removedregentries.reg")));
                IDtRegistry cleaned = DtRegistry.LocalMachine64.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OtherProfiler");
                // Removing the conflict deletes the Environment value but keeps the service key.
                Assert.Null(cleaned.GetValue("Environment"));
                cleaned.Close();

                // a conflict whose backup cannot be written keeps its value
                cleaned = DtRegistry.LocalMachine64.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OtherProfiler");
                cleaned.SetValue("Environment", "COR_ENABLE_PROFILING=1");
                cleaned.Close();
                File.Delete(Path.Combine(TempDir, "removedregentries.reg"));
                // A folder with the backup's name makes the backup impossible to write, so
                // Redeploy must leave the conflicting value in place.
                Directory.CreateDirectory(Path.Combine(TempDir, "removedregentries.reg"));
                AnswerMessageBox("Yes");
                // The agent's class registration is deleted before Redeploy, and the combo still
                // lists the agent afterwards.
                DtRegistry.LocalMachine32.OpenSubKey(@"SOFTWARE\Classes\CLSID").DeleteSubKeyTree(AGENT_GUID);
                Click(window, "mButRedeploy");
                cleaned = DtRegistry.LocalMachine64.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\OtherProfiler");
                Assert.Equal("COR_ENABLE_PROFILING=1", cleaned.GetValue("Environment"));
                cleaned.Close();
                Assert.Equal(AGENT_GUID, ((NativeAgent)agents.Items[1]).guid);
                // Choosing the none item and activating turns profiling off again.
                agents.SelectedIndex = 0;
                Click(window, "mButActivate");
                Assert.False(new AgentSettings(DtRegistry.LocalMachine32, DtRegistry.LocalMachine64).CheckProfiling());
            }
            finally
            {
                Environment.CurrentDirectory = previousDirectory;
            }
        }

        [Fact]
        public void ARefreshWhileTheRunningOneIsBlockedStartsNoSecondThread()
        {
            // ProcessListModel is shared through Instance, so the finally block always releases
            // the blocked worker and removes the handlers, even when an assertion fails.
            ProcessListModel model = ProcessListModel.Instance;
            ManualResetEvent blocked = new ManualResetEvent(false), release = new ManualResetEvent(false), finished = new ManualResetEvent(false);
            int reports = 0, starts = 0;
            // The first progress report blocks the refresh worker until release is set, holding
            // one run open while the second refresh is requested.
            EventHandler<ProcessListModel.IntEventArg> progress = delegate { if (Interlocked.Increment(ref reports) == 1) { blocked.Set(); release.WaitOne(); } };
            EventHandler started = delegate { Interlocked.Increment(ref starts); };
            EventHandler done = delegate { finished.Set(); };
            model.RefreshProcessesProgressChanged += progress;
            model.RefreshProcessesStarted += started;
            model.RefreshProcessesFinished += done;
            try
            {
                model.RefreshCurrentProcesses();
                Assert.True(blocked.WaitOne(10000));
                // This call comes while the first run is still blocked; across both calls only one
                // Started event may occur.
                model.RefreshCurrentProcesses();
                release.Set();
                // Up to 20 seconds for the released run to finish.
                Assert.True(finished.WaitOne(20000));
                Assert.Equal(1, starts);
            }
            finally
            {
                release.Set();
                model.RefreshProcessesProgressChanged -= progress;
                model.RefreshProcessesStarted -= started;
                model.RefreshProcessesFinished -= done;
            }
        }

        [Fact]
        public void AnAbortWaitsForTheBlockedRefreshAndStopsIt()
        {
            ProcessListModel model = ProcessListModel.Instance;
            ManualResetEvent blocked = new ManualResetEvent(false), release = new ManualResetEvent(false);
            bool finished = false;
            // Every progress report blocks until release, so the worker stays inside its first
            // report.
            EventHandler<ProcessListModel.IntEventArg> progress = delegate { blocked.Set(); release.WaitOne(); };
            EventHandler done = delegate { finished = true; };
            model.RefreshProcessesProgressChanged += progress;
            model.RefreshProcessesFinished += done;
            try
            {
                // A run still ending from an earlier test starts no new one, so ask until one reports.
                do model.RefreshCurrentProcesses(); while (!blocked.WaitOne(200));
                // The abort runs on its own thread because it waits for the worker: it must still
                // be waiting after 500 ms while the worker is blocked, and return once released.
                Thread abort = new Thread(model.AbortRefreshCurrentProcesses);
                abort.Start();
                Assert.False(abort.Join(500));
                release.Set();
                Assert.True(abort.Join(20000));
                // An aborted run never raises Finished.
                Assert.False(finished);
            }
            finally
            {
                release.Set();
                model.RefreshProcessesProgressChanged -= progress;
                model.RefreshProcessesFinished -= done;
            }
        }

        /// <summary>A .NET child process (Mono's C# shell waiting for input) with the given profiler settings.</summary>
        static Process StartProfiledChild()
        {
            // With redirected input the C# shell waits for input, so the child stays alive until
            // killed; the two variables switch profiling on and name the agent's class.
            ProcessStartInfo info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/csharp.exe");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.EnvironmentVariables["COR_ENABLE_PROFILING"] = "1";
            info.EnvironmentVariables["COR_PROFILER"] = AGENT_GUID;
            return Process.Start(info);
        }

        ListViewItem WaitForProcessRow(MainWindow window, int pid)
        {
            ListView processes = Find<ListView>(window, "mLstProcesses");
            Assert.True(WaitFor(() =>
            {
                // Refresh is clicked on every poll until a row with the PID in column 1 appears.
                Click(window, "mButRefresh");
                return processes.Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text == pid.ToString());
            }));
            return processes.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == pid.ToString());
        }

        [Fact]
        public void RunningDotNetProcessesShowTheirProfilingAndAgentStatus()
        {
            using (Process child = StartProfiledChild())
            {
                try
                {
                    MainWindow window = ShowMainWindow();

                    ListViewItem row = WaitForProcessRow(window, child.Id);

                    // Column 2 shows profiling on for the child with the variables set, column 3
                    // shows the agent as not loaded, and the test process itself shows off.
                    Assert.Equal("on", row.SubItems[2].Text);
                    Assert.Equal("not loaded", row.SubItems[3].Text);
                    ListViewItem self = WaitForProcessRow(window, Process.GetCurrentProcess().Id);
                    Assert.Equal("off", self.SubItems[2].Text);
                }
                finally
                {
                    // Killed even when an assertion fails, because the shell would otherwise keep
                    // waiting for input.
                    child.Kill();
                }
            }
        }

        [Fact]
        public void TheEnvironmentViewerShowsAProcessEnvironment()
        {
            using (Process child = StartProfiledChild())
            {
                try
                {
                    MainWindow window = ShowMainWindow();
                    // The viewer shows the selected process's environment, so the child's profiler
                    // variables must appear in it.
                    WaitForProcessRow(window, child.Id).Selected = true;
                    string[] variables = null;
                    WhenShown<EnvironmentViewer>(viewer =>
                    {
                        // Rows are joined as name=value from the first two columns so they can be
                        // compared with the variables set at start.
                        variables = Find<ListView>(viewer, "environmentTable").Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text).ToArray();
                        Click(viewer, "mButOK");
                    });

                    Click(window, "mButEnvironment");

                    Assert.Contains("COR_PROFILER=" + AGENT_GUID, variables);
                    Assert.Contains("COR_ENABLE_PROFILING=1", variables);
                }
                finally
                {
                    child.Kill();
                }
            }
        }

        [Fact]
        public void TheLogFileViewerColoursLevelsAndOpensTheFolder()
        {
            string log = Path.Combine(TempDir, "demo.log");
            // Each line is 18 characters plus a newline, so the lines start at 0, 19 and 38, and
            // each level word starts at offset 6.
            File.WriteAllLines(log, new[] { "10:00 info started", "10:01 warning slow", "10:02 error failed" });
            IDtRegistry entry = DtRegistry.LocalMachine32.OpenSubKey(WHITELIST + @"\1");
            entry.SetValue("logfile", log);
            entry.Close();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts stubs/bin, four levels above the base directory, first on PATH, so any program
            // the viewer launches is looked up there first.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "../../../../stubs/bin") + ":" + path);
            try
            {
                MainWindow window = ShowMainWindow();
                Row(Find<ListView>(window, "mLstConfigurations"), "Demo").Selected = true;
                Color[] colors = null;
                // Starts true so the assertion fails if the viewer handler never ran.
                bool errorShown = true;
                WhenShown<LogfileViewer>(viewer =>
                {
                    RichTextBox text = Find<RichTextBox>(viewer, "textBox");
                    WaitFor(() => text.Text.Contains("failed"));
                    // Another second of pumping before the colours are read.
                    Pump(1000);
                    // Reads the colour of the first three letters of each level word: info,
                    // warning and error.
                    colors = new[] { 0, 19, 38 }.Select(start => { text.Select(start + 6, 3); return text.SelectionColor; }).ToArray();
                    Click(viewer, "mButOpenFolder");
                    Pump(1000);
                    // Any message box still open after Open Folder counts as an error shown.
                    errorShown = Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm");
                    Click(viewer, "mButOK");
                });

                Click(window, "mButLogFile");

                Assert.Equal(new[] { Color.DarkBlue, Color.DarkOrange, Color.Red }, colors);
                Assert.False(errorShown);
            }
            finally
            {
                // PATH is restored even when the viewer check fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
