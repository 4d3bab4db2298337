using System;
using System.Runtime.InteropServices;

namespace prisaTix.Command
{
    public class FileAccessControlException : Exception
    {
        public FileAccessControlException(string message)
            : base(message)
        {
        }
    }

    #region Native structures

    /// <summary>
    /// Only the zero members are declared. Each one has the same value as its Win32 counterpart.
    /// </summary>
    internal enum MULTIPLE_TRUSTEE_OPERATION
    {
        NO_MULTIPLE_TRUSTEE,
    }

    internal enum TRUSTEE_TYPE
    {
        TRUSTEE_IS_UNKNOWN
    }

    internal enum TRUSTEE_FORM
    {
        TRUSTEE_IS_SID
    }

    /// <summary>
    /// Field order and types must follow the native TRUSTEE layout because it is marshalled by
    /// position.
    /// </summary>
    internal struct TRUSTEE
    {
        public IntPtr pMultipleTrustee;
        public int MultipleTrusteeOperation;
        public TRUSTEE_FORM TrusteeForm;
        public TRUSTEE_TYPE TrusteeType;
        public IntPtr ptstrName;
    }

    internal enum ACCESS_MODE
    {
        /// <summary>
        /// Not used or unknown.
        /// </summary>
        NOT_USED_ACCESS = 0,

        /// <summary>
        /// Grant permissions.
        /// </summary>
        GRANT_ACCESS = 1,

        /// <summary>
        /// Set as current permissions.
        /// </summary>
        SET_ACCESS = 2,

        /// <summary>
        /// Deny permissions.
        /// </summary>
        DENY_ACCESS = 3,

        /// <summary>
        /// Revoke permissions.
        /// </summary>
        REVOKE_ACCESS = 4,

        /// <summary>
        /// System auditing (SACL) on success.
        /// </summary>
        SET_AUDIT_SUCCESS = 5,

        /// <summary>
        /// System auditing (SACL) on failure.
        /// </summary>
        SET_AUDIT_FAILURE = 6,
    }

    /// <summary>
    /// Marshalled by position. Its managed size is also the stride used to walk the entry array in
    /// checkWorldAccess.
    /// </summary>
    internal struct EXPLICIT_ACCESS
    {
        public uint grfAccessPermissions;
        public ACCESS_MODE grfAccessMode;
        public uint grfInheritance;
        public TRUSTEE Trustee;
    }

    /// <summary>
    /// Ordinals must keep the Win32 order starting at 0, which makes SE_FILE_OBJECT equal to 1.
    /// </summary>
    internal enum SE_OBJECT_TYPE
    {
        SE_UNKNOWN_OBJECT_TYPE = 0,
        SE_FILE_OBJECT,
        SE_SERVICE,
        SE_PRINTER,
        SE_REGISTRY_KEY,
        SE_LMSHARE,
        SE_KERNEL_OBJECT,
        SE_WINDOW_OBJECT,
        SE_DS_OBJECT,
        SE_DS_OBJECT_ALL,
        SE_PROVIDER_DEFINED_OBJECT,
        SE_WMIGUID_OBJECT,
        SE_REGISTRY_WOW64_32KEY
    }

    #endregion

    /// <summary>
    /// This class is used to work with file access control lists (dacl to be precise),
    /// which are stored with the file apart of the standard file attributes.
    /// It allows you to validate that a file has proper permissions for web server
    /// to read it and also grant required permissions where they are missing.
    /// </summary>
    public class FileAccessControl
    {
        /// <summary>
        /// 0x1F01FF is FILE_ALL_ACCESS. 0x3 is OBJECT_INHERIT_ACE (1) | CONTAINER_INHERIT_ACE (2).
        /// S-1-1-0 is the well-known Everyone SID.
        /// </summary>
        const uint FULL_CONTROL = 0x1F01FF;
        const uint SUB_CONTAINERS_AND_OBJECTS_INHERIT = 0x3;
        const uint DACL_SECURITY_INFORMATION = 0x00000004;
        const uint ERROR_SUCCESS = 0;
        const string EVERYONE_SDDL = "S-1-1-0";

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetNamedSecurityInfo(
            string pObjectName,
            SE_OBJECT_TYPE ObjectType,
            uint SecurityInfo,
            out IntPtr ppsidOwner,
            out IntPtr ppsidGroup,
            out IntPtr ppDacl,
            out IntPtr ppSacl,
            out IntPtr ppSecurityDescriptor);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint SetNamedSecurityInfo(
            string pObjectName,
            SE_OBJECT_TYPE ObjectType,
            uint SecurityInfo,
            IntPtr psidOwner,
            IntPtr psidGroup,
            IntPtr pDacl,
            IntPtr pSacl);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSidToSid(string str, ref IntPtr sid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr sid, ref string str);

        [DllImport("kernel32.dll")]
        private static extern void LocalFree(IntPtr ptr);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private extern static uint SetEntriesInAcl(
            uint cCountOfExplicitEntries,
            EXPLICIT_ACCESS[] pListOfExplicitEntries,
            IntPtr OldAcl,
            out IntPtr NewAcl);

        [DllImport("advapi32.dll")]
        private static extern uint GetExplicitEntriesFromAcl(
            IntPtr pacl,
            out ulong pcCountOfExplicitEntries,
            out IntPtr pListOfExplicitEntries);

        /// <summary>
        /// False when the SID cannot be converted to a string.
        /// </summary>
        static bool IsEveryoneTrustee(TRUSTEE trustee)
        {
            string sidString = "";
            return ConvertSidToStringSid(trustee.ptstrName, ref sidString) && sidString == EVERYONE_SDDL;
        }

        static void CleanLocalFree(IntPtr p)
        {
            if (p != IntPtr.Zero)
                LocalFree(p);
        }

        /// <summary>
        /// Check if given file has sufficient access control settings.
        /// "World" (aka "Everyone") trustee must have full access, which automatically
        /// gives full access to IIS user, which in turn enables IIS to read it.
        /// </summary>
        static public bool checkWorldAccess(string filename)
        {
            // unused takes the outputs that are not needed. dacl points into securityDescriptor, so
            // only the descriptor and the entry array are freed. Returns false when the security
            // info cannot be read. A matching entry needs all rights bits and both inherit flags.
            IntPtr sid = IntPtr.Zero;
            IntPtr unused = sid, dacl = sid, securityDescriptor = sid, entryPointer = sid, entries = sid;
            bool enough_access = false;

            if (GetNamedSecurityInfo(
                filename,
                SE_OBJECT_TYPE.SE_FILE_OBJECT,
                DACL_SECURITY_INFORMATION,
                out unused,
                out unused,
                out dacl,
                out unused,
                out securityDescriptor) != ERROR_SUCCESS)
            {
                return false;
            }

            ulong entryCount = 0;
            if (GetExplicitEntriesFromAcl(dacl, out entryCount, out entryPointer) == ERROR_SUCCESS)
            {
                // Keeps the array start for LocalFree, because entryPointer advances through the
                // loop.
                entries = entryPointer;

                for (int i = 0; i < (int)entryCount; i++)
                {
                    EXPLICIT_ACCESS entry = (EXPLICIT_ACCESS)Marshal.PtrToStructure(entryPointer, typeof(EXPLICIT_ACCESS));
                    if (IsEveryoneTrustee(entry.Trustee) && (entry.grfAccessPermissions & FULL_CONTROL) == FULL_CONTROL && (entry.grfInheritance & SUB_CONTAINERS_AND_OBJECTS_INHERIT) == SUB_CONTAINERS_AND_OBJECTS_INHERIT)
                    {
                        enough_access = true;
                        break;
                    }
                    entryPointer = new IntPtr(entryPointer.ToInt64() + Marshal.SizeOf(typeof(EXPLICIT_ACCESS)));
                }
            }

            CleanLocalFree(entries);
            CleanLocalFree(securityDescriptor);

            return enough_access;
        }

        /// <summary>
        /// This method directly modifies access control list to include world
        /// trustee with full permissions.
        /// </summary>
        static public bool grantWorldAccess(string filename)
        {
            // Returns false if any step fails. The SID, the security descriptor and the new ACL are
            // freed on every path that gets past the SID conversion.
            IntPtr sid = IntPtr.Zero;
            if (!ConvertStringSidToSid(EVERYONE_SDDL, ref sid))
                return false;

            IntPtr unused = IntPtr.Zero;
            IntPtr securityDescriptor = unused, dacl = unused, newDacl = unused;
            bool success = false;

            if (GetNamedSecurityInfo(
                filename,
                SE_OBJECT_TYPE.SE_FILE_OBJECT,
                DACL_SECURITY_INFORMATION,
                out unused,
                out unused,
                out dacl,
                out unused,
                out securityDescriptor) == ERROR_SUCCESS)
            {
                EXPLICIT_ACCESS explicitAccess = new EXPLICIT_ACCESS();
                explicitAccess.grfAccessPermissions = FULL_CONTROL;
                explicitAccess.grfAccessMode = ACCESS_MODE.GRANT_ACCESS;
                explicitAccess.grfInheritance = SUB_CONTAINERS_AND_OBJECTS_INHERIT;

                explicitAccess.Trustee.pMultipleTrustee = unused;
                explicitAccess.Trustee.MultipleTrusteeOperation = (int)MULTIPLE_TRUSTEE_OPERATION.NO_MULTIPLE_TRUSTEE;
                explicitAccess.Trustee.TrusteeType = TRUSTEE_TYPE.TRUSTEE_IS_UNKNOWN;
                explicitAccess.Trustee.TrusteeForm = TRUSTEE_FORM.TRUSTEE_IS_SID;
                explicitAccess.Trustee.ptstrName = sid;

                EXPLICIT_ACCESS[] entries = new EXPLICIT_ACCESS[1];
                entries[0] = explicitAccess;

                // dacl is the file's current DACL, so existing entries are kept and the Everyone
                // entry is added to them.
                if (SetEntriesInAcl(1, entries, dacl, out newDacl) == ERROR_SUCCESS)
                {
                    // Only the DACL is applied, because of DACL_SECURITY_INFORMATION.
                    if (SetNamedSecurityInfo(
                        filename,
                        SE_OBJECT_TYPE.SE_FILE_OBJECT,
                        DACL_SECURITY_INFORMATION,
                        unused,
                        unused,
                        newDacl,
                        unused) == ERROR_SUCCESS)
                    {
                        success = true;
                    }
                }
            }

            CleanLocalFree(sid);
            CleanLocalFree(securityDescriptor);
            CleanLocalFree(newDacl);

            return success;
        }
    }
}
