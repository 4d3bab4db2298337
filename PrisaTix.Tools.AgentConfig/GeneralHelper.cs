using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace PrisaTix.Tools.AgentConfig
{
    public class GeneralHelper
    {
        #region serialization helper
        /// <summary>
        /// Returns null for null input. Otherwise every object in the graph must be serializable,
        /// or Serialize throws.
        /// </summary>
        public static byte[] ObjectToByteArray(object obj) 
        {
            if (obj == null)
                return null;
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }

        /// <summary>
        /// This is the reverse of ObjectToByteArray. The bytes are copied into a new stream before
        /// deserializing.
        /// </summary>
        public static Object ByteArrayToObject(byte[] arrBytes) 
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            ms.Write(arrBytes, 0, arrBytes.Length);
            // Write leaves the position at the end of the stream, so it must be rewound before
            // Deserialize can read from the start.
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            return bf.Deserialize(ms);
        }
        #endregion

        #region helper to compare FileVersionInfo-Objects
        /// <SUMMARY>
        ///   Compare two complete System.Diagnostics.FileVersionInfo. This allows to compare more than just the 4 numbers used for the
        ///   FileVersion property.
        ///   <PARAM NAME="version1">FileVersionInfo for the first instance</PARAM>
        ///   <PARAM NAME="version2">FileVersionInfo for the second instance</PARAM>
        ///   returns 1 if v1 is greater than v2, -1 if v1 is smaller than v2, or 0 if both are equal.
        /// </SUMMARY>
        public static int CompareFileVersionInfos(FileVersionInfo version1, FileVersionInfo version2)
        {
            if (version1.FileMajorPart > version2.FileMajorPart)
                return 1;
            else if (version1.FileMajorPart < version2.FileMajorPart)
                return -1;
            else if (version1.FileMinorPart > version2.FileMinorPart)
                return 1;
            else if (version1.FileMinorPart < version2.FileMinorPart)
                return -1;
            else if (version1.FileBuildPart > version2.FileBuildPart)
                return 1;
            else if (version1.FileBuildPart < version2.FileBuildPart)
                return -1;
            else if (version1.FilePrivatePart > version2.FilePrivatePart)
                return 1;
            else if (version1.FilePrivatePart < version2.FilePrivatePart)
                return -1;

            return 0;
        }
        #endregion

        #region extended helper to access the registry
        /// <summary>
        /// Read value from registry.
        /// </summary>
        /// <param name="regKey">Root key, key name and value name of the registry value to read.</param>
        /// <returns>Registry value or null if registry value could not be read.</returns>
        public static object GetRegistryValue(RegKey regKey)
        {
            Microsoft.Win32.RegistryKey lKey = null;
            try
            {
                // OpenSubKey returns null for a missing key. GetValue then throws on the null
                // reference, and the catch turns that into a null result.
                lKey = regKey.RootKey.OpenSubKey(regKey.KeyName);
                return lKey.GetValue(regKey.ValueName);
            }
            catch (Exception)
            { // ignore exception and return null
                return null;
            }
            finally
            {
                // A failure while closing is swallowed so that it cannot replace the value already
                // returned.
                try{
                    if (lKey != null)
                        lKey.Close();
                }catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Write value to registry.
        /// </summary>
        /// <param name="regKey">Root key, key name and value name of the registry value to write.</param>
        /// <param name="value">Value to write.</param>
        public static void SetRegistryValue(RegKey regKey, object value)
        {
            Microsoft.Win32.RegistryKey lKey = null;
            try
            {
                // The key is opened writable. If it does not exist, CreateSubKey creates it
                // together with any missing parent keys.
                lKey = regKey.RootKey.OpenSubKey(regKey.KeyName, true);
                if (lKey == null)
                    lKey = regKey.RootKey.CreateSubKey(regKey.KeyName);
                // If the key still cannot be obtained, the call silently writes nothing.
                if (lKey != null)
                    lKey.SetValue(regKey.ValueName, value);
            }
            catch (Exception)
            { // ignore exception - nothing will be written if registry is not accessible or something like this
            }
            finally
            {
                try{
                    if (lKey != null)
                        lKey.Close();
                }catch (Exception)
                {
                }
            }
        }
        #endregion
    }
}
