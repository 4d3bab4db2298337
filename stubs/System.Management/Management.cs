// Stand-in for Windows Management Instrumentation (System.Management): only the Win32_Process
// members the tool calls, answered from this machine's /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
    public class ManagementClass
    {
        private string mPath;

        public ManagementClass(string path)
        {
            mPath = path;
        }

        /// <summary>One object per running process; only the class Win32_Process is known.</summary>
        public ManagementObjectCollection GetInstances()
        {
            if (mPath != "Win32_Process")
                throw new ManagementException("Invalid class " + mPath);
            List<ManagementObject> processes = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (uint.TryParse(Path.GetFileName(dir), out pid))
                    processes.Add(new ManagementObject(pid));
            }
            return new ManagementObjectCollection(processes);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private List<ManagementObject> mObjects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            mObjects = objects;
        }

        public int Count
        {
            get { return mObjects.Count; }
        }

        public void CopyTo(ManagementObject[] objectCollection, int index)
        {
            mObjects.CopyTo(objectCollection, index);
        }

        public IEnumerator GetEnumerator()
        {
            return mObjects.GetEnumerator();
        }
    }

    /// <summary>A Win32_Process instance; properties a process no longer has, or hides, read as null.</summary>
    public class ManagementObject
    {
        private uint mPid;

        internal ManagementObject(uint pid)
        {
            mPid = pid;
        }

        public object this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "ProcessId":
                        return mPid;
                    case "ExecutablePath":
                        return ExecutablePath();
                    case "Name":
                        string path = ExecutablePath();
                        return path != null ? Path.GetFileName(path) : ReadProc("comm", "").Trim();
                    case "CommandLine":
                        return CommandLine();
                    default:
                        throw new ManagementException("Not found: " + propertyName);
                }
            }
        }

        /// <summary>GetOwner fills args with the user and the domain (this machine) and returns 0.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (methodName != "GetOwner")
                throw new ManagementException("Method not found: " + methodName);
            string uid = null;
            foreach (string line in ReadProc("status", "").Split('\n'))
            {
                if (line.StartsWith("Uid:"))
                    uid = line.Substring(4).Trim().Split('\t', ' ')[0];
            }
            if (uid == null)
                return 2u;     // access denied
            args[0] = uid;
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 2 && fields[2] == uid)
                    args[0] = fields[0];
            }
            args[1] = Environment.MachineName;
            return 0u;
        }

        private string ExecutablePath()
        {
            byte[] target = new byte[4096];
            int length = readlink("/proc/" + mPid + "/exe", target, target.Length);
            return length > 0 ? Encoding.UTF8.GetString(target, 0, length) : null;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>The arguments joined with blanks, those holding a blank quoted, as Windows shows them.</summary>
        private string CommandLine()
        {
            // Rebuilds the command line from the NUL-separated arguments in /proc and puts quotes
            // only around arguments that hold a blank. Windows returns the command line exactly as
            // the process was started with it, so quoting and spacing here can differ from the
            // real class.
            string raw = ReadProc("cmdline", null);
            if (raw == null || raw.Length == 0)
                return null;
            StringBuilder line = new StringBuilder();
            foreach (string arg in raw.TrimEnd('\0').Split('\0'))
            {
                if (line.Length > 0)
                    line.Append(' ');
                line.Append(arg.IndexOf(' ') >= 0 ? "\"" + arg + "\"" : arg);
            }
            return line.ToString();
        }

        private string ReadProc(string name, string fallback)
        {
            try
            {
                return File.ReadAllText("/proc/" + mPid + "/" + name);
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
