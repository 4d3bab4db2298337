using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using prisaTix.Command;
using prisaTix.Command.RegistryHandler;

namespace PrisaTix.Tools.AgentConfig {
    /// <summary>
    /// Finds service registry entries whose Environment value holds COR_ profiler settings, then
    /// backs them up and deletes them after asking the user.
    /// </summary>
    public class CheckEnvironment {
        // these values may not be localized, since they must match the registry on all kinds of os
        protected static string SERVICES_KEY = @"System\CurrentControlSet\Services";
        protected static string ENVIRONMENT_VALUE = "Environment";
        protected static string PROFILING_VALUE_PREFIX = "COR_";
        protected static string LOG_FILENAME = "removedregentries.reg";

        public CheckEnvironment() {
        }

        /// <summary>
        /// Found keys are left open and appended to foundKeys; the caller owns them and must close
        /// them. Keys without a match are closed here.
        /// </summary>
        protected static void GetEnvironmentRegistryKeys(IDtRegistry registryHKLM, ArrayList foundKeys) {
            // open SERVICES_KEY
            IDtRegistry services = registryHKLM.OpenSubKey(SERVICES_KEY);
            if (services != null) {
                // iterate all service subkeys and collect those whose environment contains COR_ settings
                string[] subKeyNames = services.GetSubKeyNames();
                for (int i = 0; i < subKeyNames.Length; i++) {
                    // A subkey that cannot be opened or read is skipped so one bad service entry
                    // does not stop the scan.
                    IDtRegistry subKey = null;
                    try {
                        subKey = services.OpenSubKey(subKeyNames[i]);
                        if (subKey != null) {
                            string s = (string) subKey.GetValue(ENVIRONMENT_VALUE);
                            if (s != null) {
                                // Plain substring test, so COR_ anywhere in the value counts, and
                                // the match is case sensitive.
                                if (s.IndexOf(PROFILING_VALUE_PREFIX) >= 0) {
                                    // subKey --> foundKeys
                                    foundKeys.Add(subKey);
                                } else {
                                    // close subKey -- do not keep handle unnecessarily open
                                    subKey.Close();
                                }
                            } else {
                                // close subKey
                                subKey.Close();
                            }
                        }
                    }
                    catch (DtRegistryException) {
                        // simply close and continue
                        if (subKey != null) subKey.Close();
                    }
                }
                // close SERVICE_KEY
                services.Close();
            }
        }

        /// <summary>
        /// Builds the hex(7) body of a .reg line as UTF-16LE bytes. For "A" followed by two NULs
        /// the result is "41,00,00,00,00,00"; a value without them gets them appended.
        /// </summary>
        private static String GetHexValueForLogFile (String envValue) {
            string strLogEntry = "";
            // The appended double NUL ends the loop for a value that lacks its own.
            char[] chars = (envValue + "\0\0").ToCharArray();
            for (int idx = 0; idx < chars.Length - 1; idx++) {
                if (chars[idx] == 0 && chars[idx+1] == 0) {
                    strLogEntry += "00,00,00,00";
                    break;
                } else {
                    // low byte, then high byte
                    strLogEntry += String.Format("{0:x2},{1:x2},", chars[idx] & 0xff, chars[idx] >> 8);
                }
            }
            return strLogEntry;
        }

        /// <summary>
        /// Checks if another profiling tool is installed and yield a display to the user to do
        /// something about it.
        /// </summary>
        /// <param name="registryHKLM32"></param>
        /// <param name="registryHKLM64"></param>
        public static void CheckOtherToolsInstalled(IDtRegistry registryHKLM32, IDtRegistry registryHKLM64) {
            ArrayList foundKeys = new ArrayList();
            try {
                GetEnvironmentRegistryKeys(registryHKLM32, foundKeys);
                // Both registry views feed one list, so the same service path can be found twice.
                GetEnvironmentRegistryKeys(registryHKLM64, foundKeys);
                // if there are no keys, abort immediately
                if (foundKeys.Count == 0) return;
                // otherwise calculate all unique service keys that have COR_* settings
                ArrayList uniqueKeys = new ArrayList();
                string sMessage = 
                    "Prisatix detected previously installed profiling tools that have conflicting registry entries. "+
                    "For prisaTix to work correctly on your local .NET Applications it will clean the following registry settings:\n";

                string regfile =
                    "Windows Registry Editor Version 5.00\n\n";
                foreach (IDtRegistry key in foundKeys) {
                    string keyPath = SERVICES_KEY + "\\" + key.Name;
                    string envValue = (string) key.GetValue(ENVIRONMENT_VALUE);
                    // Duplicates by path are listed and written to the file once, but every found
                    // key still gets its value deleted below.
                    if (!uniqueKeys.Contains(keyPath)) {
                        uniqueKeys.Add(keyPath);
                        // add keyPath to message
                        sMessage += String.Format("* {0}: {1}\n", keyPath, ENVIRONMENT_VALUE);
                        regfile += String.Format("[HKEY_LOCAL_MACHINE\\{0}]\n\"{1}\"=hex(7):{2}\n\n", keyPath, ENVIRONMENT_VALUE, GetHexValueForLogFile(envValue));
                    }
                }
                sMessage += "\nPrisatix removes these values for you to ensure a proper environment for prisaTix.\n" +
                        "The removed keys will be stored in a local windows registry file " +
                        "in order for you to undo these changes at any time if necessary.\n\n" +
                        "Press YES to allow Prisatix to remove these registry keys\n" +
                        "Press NO to continue without any modifications";


                if (MessageBox.Show(sMessage, "Detected conflict with previously installed profiling tools", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes) {
                    // save the removed values to a registry file
                    bool saved = false;
                    try {
                        // The backup goes to the process working directory, not the executable
                        // folder, and replaces any earlier file of the same name.
                        string path = Directory.GetCurrentDirectory();

                        if (!path.EndsWith("\\")) path += "\\";
                        path += LOG_FILENAME;

                        using (StreamWriter sw = File.CreateText(path)) {
                            sw.Write(regfile);
                        }
                        saved = true;
                        MessageBox.Show("Removed registry values have been saved to the registry file: "+path+"\n\nTo restore these values either import this file "+
                            "or re-install your other installed profiling tools",
                            "Prisatix .NET Agent Configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    } catch (Exception exc) {
                        // cannot print it in log file, because logging is (maybe) turned off
                        prisaTix.Command.EventLogWrapper.WriteEntry("Prisatix .NET Agent Configuration", "Warning writing log file: " + exc.Message, System.Diagnostics.EventLogEntryType.Warning);
                    }

                    // remove all the entries that we have printed here, but only once they are saved
                    if (saved) {
                        foreach (IDtRegistry key in foundKeys) {
                            // Each deletion is attempted on its own so one failure does not leave the
                            // rest untouched.
                            try {
                                key.DeleteValue(ENVIRONMENT_VALUE);
                            }
                            catch (Exception exc) {
                                // cannot print it in log file, because logging is (maybe) turned off
                                prisaTix.Command.EventLogWrapper.WriteEntry("Prisatix .NET Agent Configuration", "Warning deleting registry value: " + exc.Message, System.Diagnostics.EventLogEntryType.Warning);
                            }
                        }
                    }
                    // close all foundKeys afterwards
                    foreach (IDtRegistry key in foundKeys) {
                        // Keys are closed in both branches because GetEnvironmentRegistryKeys left
                        // them open.
                        key.Close();
                    }
                    foundKeys.Clear();
                } else {
                    MessageBox.Show("Prisatix might not work correctly on your local .NET Applications due to the conflicting registry values.\n"+
                            "In case you run into problems perform this registry check again by clicking on the Activate or Redeploy button",
                            "Conflict with previously installed profiling tools", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    // close all foundKeys afterwards
                    foreach (IDtRegistry key in foundKeys) {
                        key.Close();
                    }
                    foundKeys.Clear();
                }
            }
            catch (Exception exc) {
                // Any failure in the check is only logged, so calling code continues as if no
                // conflict was found. Keys still open are closed; both branches empty the list once
                // they have closed theirs.
                foreach (IDtRegistry key in foundKeys) {
                    key.Close();
                }
                prisaTix.Command.EventLogWrapper.WriteEntry("Prisatix .NET Agent Configuration", "Problems checking for conflicting tools: " + exc.Message, System.Diagnostics.EventLogEntryType.Information);
            }
        }
    }
}
