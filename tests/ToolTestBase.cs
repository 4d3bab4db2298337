/*
 * Prepares registry content for the tool tests and drives the tool's WinForms windows without a
 * user. The constructor writes an agent class registration, an event log source, the system
 * environment key, whitelist entry 1 and one known application through DtRegistry, before any
 * window reads them. Controls are found by name. Modal dialogs and message boxes are handled by
 * timers that WhenShown registers before the click that opens them, because that click returns
 * only after the dialog closes. Dispose frees timers and forms before the base class deletes the
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PrisaTix.Tools.AgentConfig;
using prisaTix.Command.RegistryHandler;
using Xunit;

namespace PrisaTix.Tests
{
    /// <summary>
    /// Seeds the registry stand-in with a repaired agent installation, a whitelist entry and a
    /// known application, and drives the tool's forms: buttons by PerformClick, dialogs and
    /// message boxes from a timer while they are shown modally.
    /// </summary>
    public abstract class ToolTestBase : RegistryTestBase
    {
        protected const string AGENT_GUID = "{DA7CFC47-3E35-4C4E-B495-534F93B28683}";
        protected const string WHITELIST = @"SOFTWARE\prisaTix\Agent\Whitelist";
        protected const string KNOWN_APPS = @"S-1-5-21-1000\SOFTWARE\prisaTix\Agent\knownApps";

        private readonly List<System.Windows.Forms.Timer> mTimers = new List<System.Windows.Forms.Timer>();
        private readonly List<Form> mForms = new List<Form>();

        static ToolTestBase()
        {
            // Mono keeps Microsoft.Win32.Registry.LocalMachine in files under this folder.
            string monoRegistry = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prisatix-tests-mono-registry");
            // Removed so registry values from an earlier run do not carry over; being in the
            // static constructor, this happens before any instance writes to the registry.
            if (System.IO.Directory.Exists(monoRegistry))
                System.IO.Directory.Delete(monoRegistry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", monoRegistry);
        }

        protected ToolTestBase()
        {
            // Registers the agent class with its in-process server file below the base directory;
            // the main window lists this class as an agent.
            IDtRegistry clsid = DtRegistry.LocalMachine32.CreateSubKey(@"SOFTWARE\Classes\CLSID\" + AGENT_GUID + @"\InprocServer32");
            clsid.SetValue("", AgentFile("lib"));
            clsid.Close();
            // Event log source entry for the agent pointing at the same file, written to the
            // 64-bit view.
            IDtRegistry log = DtRegistry.LocalMachine64.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Eventlog\Application\prisaTix Agent");
            log.SetValue("EventMessageFile", AgentFile("lib"));
            log.SetValue("TypesSupported", 7);
            log.Close();
            // Only the key is created, so the system environment settings exist to be read and
            // changed.
            DtRegistry.LocalMachine64.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment").Close();
            // Entry 1 is active, named Demo, for demo.exe under /opt/apps with no command line.
            AddWhitelistEntry("1", "Demo", "/opt/apps", "demo.exe", "");
            IDtRegistry apps = DtRegistry.Users64.CreateSubKey(KNOWN_APPS);
            // Known applications are values named P_ under a user SID key; the tool shows this one
            // as other with folder /opt/tools.
            apps.SetValue("P_1", @"/opt/tools\other.exe;42");
            apps.Close();
        }

        protected static void AddWhitelistEntry(string number, string name, string path, string exec, string cmdLine)
        {
            // The number becomes the subkey name; active is stored as the text True, the same form
            // the tool writes back.
            IDtRegistry entry = DtRegistry.LocalMachine32.CreateSubKey(WHITELIST + "\\" + number);
            entry.SetValue("active", "True");
            entry.SetValue("name", name);
            entry.SetValue("path", path);
            entry.SetValue("exec", exec);
            entry.SetValue("cmdline", cmdLine);
            entry.Close();
        }

        protected static object WhitelistValue(string number, string name)
        {
            IDtRegistry entry = DtRegistry.LocalMachine32.OpenSubKey(WHITELIST + "\\" + number);
            // Null for a missing entry lets tests check deletion; otherwise the key is closed even
            // if reading throws.
            if (entry == null)
                return null;
            try { return entry.GetValue(name); } finally { entry.Close(); }
        }

        protected MainWindow ShowMainWindow()
        {
            MainWindow window = new MainWindow();
            // Remembered so Dispose frees it; DoEvents handles the messages from showing it before
            // tests read its controls.
            mForms.Add(window);
            window.Show();
            Application.DoEvents();
            return window;
        }

        protected static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all descendants; Single throws unless exactly one control has that name.
            return (T)parent.Controls.Find(name, true).Single();
        }

        protected static void Click(Control parent, string button)
        {
            // PerformClick runs the handler at once; if it shows a modal dialog, this call returns
            // only after that dialog closes.
            Find<Button>(parent, button).PerformClick();
            Application.DoEvents();
        }

        protected static ListViewItem Row(ListView list, string text)
        {
            return list.Items.Cast<ListViewItem>().Single(item => item.Text == text);
        }

        /// <summary>
        /// Runs act on the first shown form that matches as soon as there is one (it may be a modal
        /// dialog the next click opens).
        /// </summary>
        protected void WhenShown(Func<Form, bool> matches, Action<Form> act)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            // Polled every 100 ms on the UI thread, whose messages keep flowing inside a modal
            // dialog's loop.
            timer.Interval = 100;
            timer.Tick += delegate
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && matches(f));
                if (form != null)
                {
                    // Stopped before act so no further tick fires while act pumps messages, and
                    // act runs once.
                    timer.Stop();
                    act(form);
                }
            };
            mTimers.Add(timer);
            timer.Start();
        }

        protected void WhenShown<T>(Action<T> act) where T : Form
        {
            WhenShown(f => f is T, f => act((T)f));
        }

        /// <summary>Answers the next message box with the button of that text.</summary>
        protected void AnswerMessageBox(string button)
        {
            // Found by the type name MessageBoxForm; the & of keyboard mnemonics is dropped before
            // the button text is compared.
            WhenShown(f => f.GetType().Name == "MessageBoxForm", f =>
                f.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick());
        }

        /// <summary>Pumps messages until the condition holds or ten seconds have passed.</summary>
        protected static bool WaitFor(Func<bool> condition)
        {
            // 200 rounds of 50 ms make the ten seconds; the condition is checked once more after
            // the last round.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>Pumps messages for the given time.</summary>
        protected static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            // Goes through WaitFor, so a wait longer than ten seconds ends early.
            WaitFor(() => DateTime.Now > end);
        }

        public override void Dispose()
        {
            // Timers are disposed before forms, and the temp folder is deleted last by the base
            // class.
            foreach (System.Windows.Forms.Timer timer in mTimers)
                timer.Dispose();
            foreach (Form form in mForms)
                form.Dispose();
            base.Dispose();
        }
    }
}
