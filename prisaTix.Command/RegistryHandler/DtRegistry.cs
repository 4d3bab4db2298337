/*
 * Wraps a native Windows registry key handle and offers opening, creating, deleting and
 * enumerating subkeys and reading and writing values through IDtRegistry, calling the native
 * functions declared on DTNativeRegistryHandling. Each instance holds one handle plus a 32- or
 * 64-bit view mode, and passes that mode to every subkey it opens or creates, so a chain of keys
 * stays in one view. Root instances come from the static properties or CreateRegistryFromKey, and
 * the others come from OpenSubKey or CreateSubKey, whose handles Close releases. Native error
 * codes become DtRegistryException, except the not-found cases in OpenSubKey and GetValue, which
 * return null or a default.
 */
using System;
using System.Text;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Security.Permissions;

// relevant only for interop
using UInt32 = System.UInt32;
using Int32 = System.Int32;
using UInt64 = System.UInt64;
using Int64 = System.Int64;

namespace prisaTix.Command.RegistryHandler {
	[Serializable]
	public class DtRegistry : IDtRegistry {
		/// <summary>
		/// View used by this key and inherited by each child; getModeModifier turns it into the
		/// WOW64 access flag.
		/// </summary>
		private RegistryMode mode;
		[NonSerialized]
		private UIntPtr key;
		/// <summary>
		/// Name given at construction, used in Name and in error messages; for subkeys it is the
		/// relative name passed to OpenSubKey or CreateSubKey, not a full path.
		/// </summary>
		private string name;
		/// <summary>
		/// The handle is serialized as a number, since Mono cannot deserialize a UIntPtr.
		/// </summary>
		private UInt64 serializedKey;

		/// <summary>
		/// Runs before the fields are written, so the current handle value is what gets stored.
		/// </summary>
		[System.Runtime.Serialization.OnSerializing]
		private void OnSerializing(System.Runtime.Serialization.StreamingContext context) {
			serializedKey = key.ToUInt64();
		}

		/// <summary>
		/// Runs after the fields are read and rebuilds the handle from the stored number; the
		/// number is only a handle value in the process that opened it.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized]
		private void OnDeserialized(System.Runtime.Serialization.StreamingContext context) {
			key = new UIntPtr(serializedKey);
		}

		/// <summary>
		/// A zero handle is rejected here, so CreateRegistryFromKey with UIntPtr.Zero also throws
		/// ArgumentNullException.
		/// </summary>
		private DtRegistry(RegistryMode mode, UIntPtr key, string name) {
			if (key == UIntPtr.Zero) {
				throw new ArgumentNullException("key");
			}
			this.mode = mode;
			this.key = key;
			this.name = name;
		}

		#region Static Properties of top level keys

		/// <summary>
		/// Each access builds a new wrapper around the predefined root handle; the four roots
		/// differ only in mode, which takes effect once subkeys are opened or created.
		/// </summary>
		public static IDtRegistry Users32 {
			get
			{
				return new DtRegistry(RegistryMode.Win32, DTNativeRegistryHandling.HKEY_USERS, "HKEY_USERS");
			}
		}

		public static IDtRegistry Users64 {
			get
			{
				return new DtRegistry(RegistryMode.Win64, DTNativeRegistryHandling.HKEY_USERS, "HKEY_USERS");
			}
		}

		public static IDtRegistry LocalMachine32 {
			get
			{
				return new DtRegistry(RegistryMode.Win32, DTNativeRegistryHandling.HKEY_LOCAL_MACHINE, "HKEY_LOCAL_MACHINE");
			}
		}
		
		public static IDtRegistry LocalMachine64 {
			get
			{
				return new DtRegistry(RegistryMode.Win64, DTNativeRegistryHandling.HKEY_LOCAL_MACHINE, "HKEY_LOCAL_MACHINE");
			}
		}
		#endregion

		public static IDtRegistry CreateRegistryFromKey(RegistryMode mode, UIntPtr hKey, string name) {
			return new DtRegistry(mode, hKey, name);
		}

		#region IDtRegistry

		/// <summary>
		/// The child keeps this key's mode, and the access flags include its view flag; the caller
		/// owns the returned handle and should Close it.
		/// </summary>
		public IDtRegistry OpenSubKey(string name) {
			UIntPtr hResult = new UIntPtr();
			int result = DTNativeRegistryHandling.RegOpenKeyEx(this.key, name, 0, 0x2001F | getModeModifier(), out hResult);

			switch (result) {
				case DTNativeRegistryHandling.ERROR_SUCCESS:
					return new DtRegistry(mode, hResult, name);
				case 1:
					throw new DtRegistryException("Cannot open Registry key " + name + ": " + FormatMessage(result));
				// ERROR_FILE_NOT_FOUND returns null instead of throwing, so callers must check for
				// null; every other non-zero code throws.
				case DTNativeRegistryHandling.ERROR_FILE_NOT_FOUND:
					return null;
				default:
					throw new DtRegistryException("Cannot open Registry key " + name + ": " + FormatMessage(result));
			}
		}

		/// <summary>
		/// RegCreateKeyEx opens the subkey if it already exists, so this also works as
		/// open-or-create; it uses the same access and view flags as OpenSubKey.
		/// </summary>
		public IDtRegistry CreateSubKey(string name) {
			UIntPtr hResult = new UIntPtr();
			int dResult = 0;

			int grantedRights = 0x2001F | getModeModifier();
			int result = DTNativeRegistryHandling.RegCreateKeyEx(this.key, name, 0, null, 0, grantedRights, new IntPtr(), out hResult, ref dResult);

			if (result != DTNativeRegistryHandling.ERROR_SUCCESS) {
				throw new DtRegistryException("Creating Key " + name + " failed!");
			}

			return new DtRegistry(mode, hResult, name);
		}

		/// <summary>
		/// RegDeleteKey removes only a key without subkeys, so a non-empty tree must go through
		/// DeleteSubKeyTree.
		/// </summary>
		public void DeleteSubKey(string name) {
			int result = DTNativeRegistryHandling.RegDeleteKey(key, name);
			if (result != DTNativeRegistryHandling.ERROR_SUCCESS) {
				throw new DtRegistryException("Deleting Key " + name + " failed! (" + FormatMessage(result) + ")");
			}
		}

		/// <summary>
		/// Deletes depth-first: the subkey's values, then each of its subkeys recursively, then the
		/// subkey itself from this key. Each name array is fully read before deleting starts, so
		/// removals do not shift the enumeration. The child handle is closed in finally, before the
		/// final delete and also on failure; a missing key throws rather than returning.
		/// </summary>
		public void DeleteSubKeyTree(string name) {
			IDtRegistry subKey = this.OpenSubKey(name);
			if (subKey == null) {
				throw new DtRegistryException("Deleting Key " + name + " failed! (not found)");
			}

			try {
				foreach (string valueName in subKey.GetValueNames()) {
					subKey.DeleteValue(valueName);
				}
				foreach(string subSubKeyName in subKey.GetSubKeyNames()) {
					subKey.DeleteSubKeyTree(subSubKeyName);
				}
			}
			finally {
				subKey.Close();
			}
			this.DeleteSubKey(name);
		}

		/// <summary>
		/// Any non-zero native result throws, with this key's name in the message.
		/// </summary>
		public void Close() {
			int result = DTNativeRegistryHandling.RegCloseKey(key);
			if (result != DTNativeRegistryHandling.ERROR_SUCCESS) {
				throw new DtRegistryException("Closing Key " + name + " failed!");
			}
		}

		/// <summary>
		/// Gets an array of the names of the subkeys for this key.
		/// </summary>
		/// <value>An array of the subkey names.</value>
		/// <exception cref="DtRegistryException">
		/// An error occurred while getting existing subkey names.
		/// </exception>
		public string[] GetSubKeyNames() {
			// 255 UTF-16 characters, as passed in size below.
			IntPtr lpName = Marshal.AllocHGlobal(255 * 2);
			int size;
			int index, result;
			StringCollection strings;

			try {
				index = 0;
				result = 0;
				strings = new StringCollection();
				// Enumerates by index until the native call reports ERROR_NO_MORE_ITEMS, and index
				// advances only on success. A name longer than 255 characters gives a different
				// error code, so the default case throws. An empty key ends on the first call and
				// yields an empty array.
				do {
					// The native call overwrites size with the length it wrote, so it is reset to
					// the buffer capacity before each call.
					size = 255;

					result = DTNativeRegistryHandling.RegEnumKeyEx(key, index, lpName, ref size, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
					switch (result) {
						case DTNativeRegistryHandling.ERROR_SUCCESS:
							strings.Add(Marshal.PtrToStringUni(lpName));
							index++;
							break;

						case DTNativeRegistryHandling.ERROR_NO_MORE_ITEMS:
							// do nothing its ok
							break;

						default:
							throw new DtRegistryException("SubKeyNames for " + name + " failed! (index: " + index + "): " + FormatMessage(result));
					}

				} while (result != DTNativeRegistryHandling.ERROR_NO_MORE_ITEMS);

				// Copies the collection into a plain array in the order the names were enumerated.
				string[] tmpStrings = new String[strings.Count];
				{
					index = 0;
					foreach (string tmpString in strings) {
						tmpStrings[index] = tmpString;
						index++;
					}
				}

				return tmpStrings;
			}
			finally {
				// Frees the buffer both on return and when the loop throws.
				Marshal.FreeHGlobal(lpName);
			}
		}

		/// <summary>
		/// Retrieves an array of the names of 
		/// the values associated with this key.
		/// </summary>
		/// <value>An array of value names.</value>
		/// <exception cref="DtRegistryException">
		/// An error occurred while getting existing value names.
		/// </exception>
		public string[] GetValueNames() {
			// 255 UTF-16 characters, as passed in size below.
			IntPtr lpName = Marshal.AllocHGlobal(255 * 2);
			int size;
			int index, result;
			StringCollection strings;

			try {
				index = 0;
				result = 0;
				strings = new StringCollection();

				// Same index loop as GetSubKeyNames but over value names; its error message
				// carries no system text.
				do {
					size = 255;
					result = DTNativeRegistryHandling.RegEnumValue(key, index, lpName, ref size, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
					switch (result) {
						case DTNativeRegistryHandling.ERROR_SUCCESS:
							strings.Add(Marshal.PtrToStringUni(lpName));
							index++;
							break;

						case DTNativeRegistryHandling.ERROR_NO_MORE_ITEMS:
							// do nothing
							break;

						default:
							throw new DtRegistryException("ValueNames for " + name + " failed! (index: " + index + ")");
					}
				} while (result != DTNativeRegistryHandling.ERROR_NO_MORE_ITEMS);

				string[] tmpStrings = new String[strings.Count];
				{
					index = 0;
					foreach (string tmpString in strings) {
						tmpStrings[index] = tmpString;
						index++;
					}
				}

				return tmpStrings;
			}
			finally {
				Marshal.FreeHGlobal(lpName);
			}
		}

		/// <summary>
		/// A missing value comes back as null.
		/// </summary>
		public object GetValue(string name) {
			return GetValue(name, null);
		}

		public object GetValue(string name, object defaultValue) {
			// Fixed 32000-byte buffer: a larger value throws, and the native call has already set
			// dataLen to the size it needs, which the message reports.
			uint allocDataLen = 32000;
			int retValue;
			uint type;
			IntPtr lpData = Marshal.AllocHGlobal((int)allocDataLen);
			uint dataLen;
			object data;

			try {
				dataLen = allocDataLen;

				retValue = DTNativeRegistryHandling.RegQueryValueEx(key, name, IntPtr.Zero, out type, lpData, ref dataLen);
				if (retValue == DTNativeRegistryHandling.ERROR_MORE_DATA) {
					throw new DtRegistryException("Failed to fetch '" + name + "'. Value is too big for fetching (required size: " + dataLen + ", available size: " + (allocDataLen) + ")");
				}
				else if (retValue == DTNativeRegistryHandling.ERROR_FILE_NOT_FOUND) {
					return defaultValue;
				}
				else if (retValue != DTNativeRegistryHandling.ERROR_SUCCESS) {
					throw new DtRegistryException("Value could not be fetched");
				}

				// Results are string for REG_NONE and REG_SZ, a string with embedded nulls for
				// REG_MULTI_SZ, int for REG_DWORD and long for REG_QWORD; any other registry type
				// throws.
				switch (type) {
					// REG_NONE data is read as a string, the same way as REG_SZ; no data reads as "".
					case DTNativeRegistryHandling.REG_NONE:
					case DTNativeRegistryHandling.REG_SZ:
						data = dataLen == 0 ? "" : Marshal.PtrToStringUni(lpData);
						break;

					// For example, entries "a" and "b" are stored as a, null, b, null, null, which
					// is 10 bytes, so 5 characters are read.
					case DTNativeRegistryHandling.REG_MULTI_SZ:
						// Read with an explicit length so the null separators between entries stay
						// inside the returned string; dataLen counts bytes, two per character.
						data = Marshal.PtrToStringUni(lpData, (int)dataLen / 2);
						break;

					case DTNativeRegistryHandling.REG_DWORD:
						data = Marshal.ReadInt32(lpData);
						break;

					case DTNativeRegistryHandling.REG_QWORD:
						data = Marshal.ReadInt64(lpData);
						break;

					default:
						throw new DtRegistryException("Value has unsupported type");
				}

				return data;
			}
			finally {
				Marshal.FreeHGlobal(lpData);
			}
		}

		/// <summary>
		/// The registry type follows the runtime type: string gives REG_SZ, int and uint give
		/// REG_DWORD, long and ulong give REG_QWORD, and null writes REG_NONE with no data; any
		/// other type throws before the native call.
		/// </summary>
		public void SetValue(string name, Object value) {
			uint type = DTNativeRegistryHandling.REG_NONE;
			IntPtr lpValue = IntPtr.Zero;
			uint lpValueLen = 0;

			try {
				if (value != null) {
					if (value is String) {
						type = DTNativeRegistryHandling.REG_SZ;
						lpValue = Marshal.StringToHGlobalUni(value as string);
						// The byte count includes the terminating null: "abc" gives (3 + 1) * 2 =
						// 8.
						lpValueLen = (uint)((value as string).Length + 1) * 2;
					}
					else if (value is Int32 || value is UInt32) {
						type = DTNativeRegistryHandling.REG_DWORD;
						lpValue = Marshal.AllocHGlobal(4);
						lpValueLen = 4;
						// A uint keeps its bits, so 4294967295 is stored as 0xFFFFFFFF and
						// GetValue later returns it as the int -1.
						Marshal.WriteInt32(lpValue, value is UInt32 ? unchecked((int)(uint)value) : (int)value);
					}
					else if (value is Int64 || value is UInt64) {
						type = DTNativeRegistryHandling.REG_QWORD;
						lpValue = Marshal.AllocHGlobal(8);
						lpValueLen = 8;
						// A ulong keeps its bits the same way and reads back through GetValue as a
						// long.
						Marshal.WriteInt64(lpValue, value is UInt64 ? unchecked((long)(ulong)value) : (long)value);
					}
					else {
						throw new DtRegistryException("Value has unsupported type");
					}
				}

				int result = DTNativeRegistryHandling.RegSetValueEx(key, name, IntPtr.Zero, type, lpValue, lpValueLen);
				if (result != DTNativeRegistryHandling.ERROR_SUCCESS) {
					throw new DtRegistryException("Value could not be written");
				}
			}
			finally {
				// Memory from both StringToHGlobalUni and AllocHGlobal is released with
				// FreeHGlobal.
				if (lpValue != IntPtr.Zero)
					Marshal.FreeHGlobal(lpValue);
			}
		}

		/// <summary>
		/// The native result is not checked, so this call raises no DtRegistryException.
		/// </summary>
		public void DeleteValue(string name) {
			DTNativeRegistryHandling.RegDeleteValue(key, name);
		}

		public RegistryMode Mode {
			get { return this.mode; }
		}

		public string Name {
			get { return this.name; }
		}

		#endregion

		/// <summary>
		/// Major * 100 + Minor packs the OS version: 5.0 gives 500 and no flag, while 5.1 gives 501
		/// and 6.1 gives 601, which both get the flag for this key's mode.
		/// </summary>
		private int getModeModifier() {
			if (Environment.OSVersion.Version.Major * 100 + Environment.OSVersion.Version.Minor < 501) {
				return 0;
			}

			if (this.mode == RegistryMode.Win32) {
				return DTNativeRegistryHandling.KEY_WOW64_32KEY;
			}
			return DTNativeRegistryHandling.KEY_WOW64_64KEY;
		}

		/// <summary>
		/// Looks up the system text for a native error code. The byte array is pinned so the native
		/// call can write into it. The return value is taken as a character count and doubled for
		/// UTF-16, so 20 characters decode 40 bytes. A zero return yields null, which string
		/// concatenation in the callers turns into empty text.
		/// </summary>
		private string FormatMessage(int result) {
			byte[] tmp = new byte[4096];
			GCHandle gch = GCHandle.Alloc(tmp, GCHandleType.Pinned);
			try {
				int bytesUsed = DTNativeRegistryHandling.FormatMessage(DTNativeRegistryHandling.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, result, 0, gch.AddrOfPinnedObject(), 4096, IntPtr.Zero);
				if (bytesUsed == 0) {
					return null;
				}
				return Encoding.Unicode.GetString(tmp, 0, bytesUsed*2);
			}
			finally {
				gch.Free();
			}
		}
	}
}
