/*
 * Checks that EventLogWrapper writes each entry as context, colon and message to the Application
 * log with its type and source, and that a write into an unusable log returns without throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using prisaTix.Command;
using Xunit;

namespace PrisaTix.Tests
{
    public class EventLogWrapperTests : RegistryTestBase
    {
        [Fact]
        public void EntriesReachTheEventLogAndFailuresAreSwallowed()
        {
            // Saved so the finally block can put the variable back once the test ends.
            string previous = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            try
            {
                // Points Mono's event log at the per-test folder, so the entries read back below
                // come from this test only.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + TempDir);
                EventLogWrapper.Source = "PrisaTix Tests";

                EventLogWrapper.WriteEntry("Context", "first");
                EventLogWrapper.WriteEntry("Context", "second", EventLogEntryType.Warning);

                EventLogEntry[] entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
                Assert.Equal(new[] { "Context: first", "Context: second" }, entries.Select(e => e.Message));
                Assert.Equal(EventLogEntryType.Warning, entries[1].EntryType);
                Assert.Equal("PrisaTix Tests", entries[1].Source);

                // The log folder now lies below RegistryFile, which the next line makes a plain
                // file, so no folder can exist there; the test passes only if the following write
                // throws nothing.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(RegistryFile, "no-dir"));
                File.WriteAllText(RegistryFile, "");
                EventLogWrapper.WriteEntry("Context", "lost");
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", previous);
            }
        }
    }
}
