/*
 * Declares the Win32 registry and message functions from advapi32.dll and kernel32.dll as static
 * P/Invoke entry points, together with the handle, access-right, error-code and value-type
 * constants that callers pass to or compare against them. Every function returns a Win32 error
 * code, which callers check against ERROR_SUCCESS and can turn into text with FormatMessage.
 * Buffers are passed as raw IntPtr, so callers allocate, size and free the unmanaged memory
 * themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;

namespace prisaTix.Command.RegistryHandler
{
    public class DTNativeRegistryHandling
    {
        // basic registry types
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002);
        /// <summary>
        /// Predefined root handles; they are passed as the parent key to RegOpenKeyEx or
        /// RegCreateKeyEx, never opened or closed themselves.
        /// </summary>
        public static UIntPtr HKEY_USERS = new UIntPtr(0x80000003);

        // access rights
        public const int KEY_QUERY_VALUE = 0x001;
        public const int KEY_SET_VALUE = 0x0002;
        public const int KEY_CREATE_SUB_KEY = 0x0004;
        public const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        public const int KEY_NOTIFY = 0x0010;
        public const int KEY_CREATE_LINK = 0x0020;
        public const int KEY_READ = 0x20019;
        public const int KEY_WRITE = 0x20006;

        /// <summary>
        /// Combined with a KEY_* right by bitwise OR to pick the 32-bit or 64-bit registry view;
        /// KEY_WOW64_RES is both flags together (0x0200 | 0x0100).
        /// </summary>
        public const int KEY_WOW64_32KEY = 0x0200;
        public const int KEY_WOW64_64KEY = 0x0100;
        public const int KEY_WOW64_RES = 0x0300;

        // return values
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_NO_MORE_ITEMS = 259;
        /// <summary>
        /// Returned by the query and enumeration calls when the buffer is too small; the needed
        /// size is then written to the size argument so the call can be repeated.
        /// </summary>
        public const int ERROR_MORE_DATA = 234;
        public const int ERROR_FILE_NOT_FOUND = 2;

        // FormatMessage flags
        public const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        // registry value types
        public const int REG_NONE = 0;
        public const int REG_SZ = 1;
        public const int REG_DWORD = 4;
        public const int REG_MULTI_SZ = 7;
        public const int REG_QWORD = 11;

        /// <summary>
        /// Uses the Unicode entry point, so the sub-key name is marshalled explicitly as a UTF-16
        /// string; the opened handle must later be released with RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW")]
        public static extern int RegOpenKeyEx(UIntPtr hKey, [MarshalAs(UnmanagedType.LPWStr)] string subKey, UInt32 options, int sam, out UIntPtr phkResult);

        /// <summary>
        /// With lpData set to IntPtr.Zero, the call reports only the type and the byte size the
        /// data needs in lpcbData, which lets a caller allocate before a second call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
        public static extern int RegQueryValueEx(UIntPtr hKey, string lpValueName, IntPtr lpReserved, out uint lpType, IntPtr lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
        public static extern int RegSetValueEx(UIntPtr hKey, string lpValueName, IntPtr lpReserved, UInt32 dwType, IntPtr lpData, uint cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteValueW", CharSet = CharSet.Unicode)]
        public static extern int RegDeleteValue(UIntPtr hKey, string lpValueName);

        /// <summary>
        /// The registry functions return their error code directly rather than through
        /// GetLastError, so SetLastError here adds nothing to the return value.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "RegCloseKey")]
        public static extern int RegCloseKey(UIntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegEnumValueW")]
        public static extern int RegEnumValue(UIntPtr hKey, int dwIndex, IntPtr name, ref int cbName, IntPtr reserved, IntPtr pType, IntPtr pData, IntPtr cbData);

        /// <summary>
        /// cbName is counted in characters, not bytes; it goes in as the buffer capacity and comes
        /// back as the length of the name returned.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegEnumKeyExW")]
        public static extern int RegEnumKeyEx(UIntPtr hKey, Int32 dwIndex, IntPtr name, ref Int32 cbName, IntPtr reserved, IntPtr pClass, IntPtr pcbClass, IntPtr lastWriteTime);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegCreateKeyExW")]
        public static extern int RegCreateKeyEx(UIntPtr hKey, string lpSubKey, Int32 Reserved, string lpClass, Int32 dwOptions, Int32 samDesired, IntPtr lpSecurityAttributes, out UIntPtr phkResult, ref Int32 lpdwDisposition);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegDeleteKeyW")]
        public static extern int RegDeleteKey(UIntPtr hKey, string lpSubKey);

        /// <summary>
        /// With FORMAT_MESSAGE_FROM_SYSTEM, writes the system text for dwMessageId into the
        /// caller's buffer of nSize characters and returns how many characters were written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FormatMessageW")]
        public static extern int FormatMessage(Int32 dwFlags, IntPtr lpSource, Int32 dwMessageId, Int32 dwLanguageId, IntPtr lpBuffer, Int32 nSize, IntPtr Arguments);

        public DTNativeRegistryHandling()
        {
        }
    }
}
