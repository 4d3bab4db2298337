using System;
using System.Windows.Forms;
using prisaTix.Command;

namespace PrisaTix.Tools.AgentConfig
{
    public static class Program
    {
        /// <summary>
        /// The tool's entry point: its event log source, then the main window.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            EventLogWrapper.Source = Constants.EVTLOG_SOURCE;
            Application.EnableVisualStyles();
            Application.Run(new MainWindow());
        }
    }
}
