using System;
using System.Diagnostics;

namespace prisaTix.Command
{
    /// <summary>
    /// Writes one entry per call to the event log under Source, the context before the message.
    /// Callers call it from catch blocks, so a write that fails is swallowed.
    /// </summary>
    public static class EventLogWrapper
    {
        private static String mSource = "prisaTix Command";

        public static String Source
        {
            get { return mSource; }
            set { mSource = value; }
        }

        public static void WriteEntry(String context, String message)
        {
            WriteEntry(context, message, EventLogEntryType.Information);
        }

        public static void WriteEntry(String context, String message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(Source, context + ": " + message, type);
            }
            catch (Exception)
            {
                // no event log, or no right to register the source: nothing can be reported
            }
        }

        /// <summary>
        /// Calls are compiled only into Debug builds of the caller.
        /// </summary>
        [Conditional("DEBUG")]
        public static void WriteDebugEntry(String context, String message)
        {
            WriteEntry(context, message);
        }

        [Conditional("DEBUG")]
        public static void WriteDebugEntry(String context, String message, EventLogEntryType type)
        {
            WriteEntry(context, message, type);
        }
    }
}
