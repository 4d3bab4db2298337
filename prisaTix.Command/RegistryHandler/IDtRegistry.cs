/*
 * Abstracts a registry key so that AgentSettings can work the same way on a 32-bit or 64-bit view.
 * OpenSubKey and CreateSubKey return further keys, which callers close. Mode reports which view a
 * key belongs to, Win32 or Win64.
 */
using Microsoft.Win32;

namespace prisaTix.Command.RegistryHandler
{
    public interface IDtRegistry
    {
        IDtRegistry OpenSubKey(string name);
        IDtRegistry CreateSubKey(string name);
        void DeleteSubKey(string name);
        void DeleteSubKeyTree(string name);
        void Close();

        string[] GetSubKeyNames();
        string[] GetValueNames();
        object GetValue(string name);
        object GetValue(string name, object defaultValue);
        void SetValue(string name, object value);
        void DeleteValue(string name);

        RegistryMode Mode
        {
            get;
        }

        string Name
        {
            get;
        }
    }

    public enum RegistryMode
    {
        Win32 = 0,
        Win64,
    }
}
