using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace PrisaTix.Tools.AgentConfig
{
    /// <summary>
    /// Reads the environment of another running process.
    /// </summary>
    public static class ProcessEnvironment
    {
        /// <summary>
        /// Returns the process's environment variables as the kernel gives them at
        /// /proc/&lt;pid&gt;/environ (NUL-separated NAME=value pairs), or null when it cannot be read.
        /// </summary>
        public static StringDictionary GetEnvironmentVariables(Process process)
        {
            try
            {
                string environ = Encoding.UTF8.GetString(File.ReadAllBytes("/proc/" + process.Id + "/environ"));
                StringDictionary variables = new StringDictionary();
                foreach (string pair in environ.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int separator = pair.IndexOf('=');
                    if (separator > 0)
                        variables[pair.Substring(0, separator)] = pair.Substring(separator + 1);
                }
                return variables;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
