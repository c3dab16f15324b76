/*
 * P/Invoke declarations for the Windows security, audit-policy and file-information calls that
 * the data store, the file monitor and the recovery pipe client need, each with a thin wrapper
 * that turns a failed call into an exception carrying the Win32 error. Security descriptors pass
 * as whole self-relative descriptors in byte arrays. Functions that return memory or handles are
 * paired here with the call that releases them, so callers never hold native resources.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DecoyBell
{
    internal static class NativeMethods
    {
        internal const uint OWNER_SECURITY_INFORMATION = 0x00000001;
        internal const uint GROUP_SECURITY_INFORMATION = 0x00000002;
        internal const uint DACL_SECURITY_INFORMATION = 0x00000004;
        internal const uint SACL_SECURITY_INFORMATION = 0x00000008;
        /// <summary>
        /// Written with the DACL so the descriptor's protected flag is applied and nothing is
        /// inherited from the parent folder.
        /// </summary>
        internal const uint PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000;

        /// <summary>
        /// Audit-policy bits of one subcategory. NONE is the only way to clear every bit, because a
        /// zero value means "leave unchanged" to AuditSetSystemPolicy.
        /// </summary>
        internal const uint POLICY_AUDIT_EVENT_SUCCESS = 0x00000001;
        private const uint POLICY_AUDIT_EVENT_NONE = 0x00000004;

        /// <summary>
        /// The "File System" subcategory of Object Access, which produces event 4663 for files.
        /// </summary>
        private static readonly Guid FileSystemAuditSubcategory = new Guid("0cce921d-69ae-11d9-bed3-505054503030");

        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int TokenElevation = 20;
        /// <summary>
        /// The pseudo handle that stands for the current process.
        /// </summary>
        private static readonly IntPtr CurrentProcess = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Holds exactly one privilege, which is all this program ever adjusts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AUDIT_POLICY_INFORMATION
        {
            public Guid AuditSubCategoryGuid;
            public uint AuditingInformation;
            public Guid AuditCategoryGuid;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BY_HANDLE_FILE_INFORMATION
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetFileSecurityW(string fileName, uint requestedInformation, byte[] securityDescriptor, uint length, out uint lengthNeeded);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetFileSecurityW(string fileName, uint securityInformation, byte[] securityDescriptor);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValueW(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int informationClass, out uint information, uint length, out uint returnLength);

        /// <summary>
        /// These three return a one-byte BOOLEAN rather than a four-byte BOOL.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditQuerySystemPolicy(ref Guid subCategoryGuids, uint policyCount, out IntPtr auditPolicy);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditSetSystemPolicy(ref AUDIT_POLICY_INFORMATION auditPolicy, uint policyCount);

        [DllImport("advapi32.dll")]
        private static extern void AuditFree(IntPtr buffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION information);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformationByHandleW(SafeFileHandle file, StringBuilder volumeName, uint volumeNameSize, out uint serialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemName, uint fileSystemNameSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint bufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        /// <summary>
        /// Returns the requested parts of the file's security descriptor in self-relative form,
        /// asking first for the size it needs.
        /// </summary>
        internal static byte[] GetFileSecurity(string path, uint information)
        {
            uint needed;
            if (!GetFileSecurityW(path, information, null, 0, out needed))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_INSUFFICIENT_BUFFER)
                {
                    throw Failure(error, "read the security descriptor of " + path);
                }
            }

            byte[] descriptor = new byte[needed];
            if (!GetFileSecurityW(path, information, descriptor, needed, out needed))
            {
                throw Failure(Marshal.GetLastWin32Error(), "read the security descriptor of " + path);
            }
            return descriptor;
        }

        /// <summary>
        /// Writes only the parts named by information; the rest of the descriptor is ignored.
        /// </summary>
        internal static void SetFileSecurity(string path, uint information, byte[] descriptor)
        {
            if (!SetFileSecurityW(path, information, descriptor))
            {
                throw Failure(Marshal.GetLastWin32Error(), "change the security descriptor of " + path);
            }
        }

        /// <summary>
        /// Reading or writing an audit section (SACL) needs SeSecurityPrivilege enabled in the
        /// process token. AdjustTokenPrivileges succeeds even when the privilege is not held, so
        /// the last error is checked as well.
        /// </summary>
        internal static void EnableSecurityPrivilege()
        {
            IntPtr token;
            if (!OpenProcessToken(CurrentProcess, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                throw Failure(Marshal.GetLastWin32Error(), "open the process token");
            }

            try
            {
                TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES();
                privileges.PrivilegeCount = 1;
                privileges.Attributes = SE_PRIVILEGE_ENABLED;
                if (!LookupPrivilegeValueW(null, "SeSecurityPrivilege", out privileges.Luid))
                {
                    throw Failure(Marshal.GetLastWin32Error(), "look up SeSecurityPrivilege");
                }
                if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    throw Failure(Marshal.GetLastWin32Error(), "enable SeSecurityPrivilege");
                }
                if (Marshal.GetLastWin32Error() == ERROR_NOT_ALL_ASSIGNED)
                {
                    throw new UnauthorizedAccessException(
                        "SeSecurityPrivilege (Manage auditing and security log) is not held by this account.");
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Returns the File System subcategory's auditing bits, for example
        /// POLICY_AUDIT_EVENT_SUCCESS.
        /// </summary>
        internal static uint QueryFileSystemAuditPolicy()
        {
            Guid subcategory = FileSystemAuditSubcategory;
            IntPtr buffer;
            if (!AuditQuerySystemPolicy(ref subcategory, 1, out buffer))
            {
                throw Failure(Marshal.GetLastWin32Error(), "query the File System audit policy");
            }

            try
            {
                AUDIT_POLICY_INFORMATION policy = (AUDIT_POLICY_INFORMATION)Marshal.PtrToStructure(
                    buffer, typeof(AUDIT_POLICY_INFORMATION));
                return policy.AuditingInformation;
            }
            finally
            {
                AuditFree(buffer);
            }
        }

        /// <summary>
        /// Sets the File System subcategory's auditing bits to exactly the given value.
        /// </summary>
        internal static void SetFileSystemAuditPolicy(uint auditingInformation)
        {
            AUDIT_POLICY_INFORMATION policy = new AUDIT_POLICY_INFORMATION();
            policy.AuditSubCategoryGuid = FileSystemAuditSubcategory;
            policy.AuditingInformation = auditingInformation == 0 ? POLICY_AUDIT_EVENT_NONE : auditingInformation;
            if (!AuditSetSystemPolicy(ref policy, 1))
            {
                throw Failure(Marshal.GetLastWin32Error(), "change the File System audit policy");
            }
        }

        /// <summary>
        /// Volume serial number and file index: the same text for the same file under any of its
        /// names, and a different one once the file is replaced.
        /// </summary>
        internal static string GetFileId(SafeFileHandle file)
        {
            BY_HANDLE_FILE_INFORMATION information;
            if (!GetFileInformationByHandle(file, out information))
            {
                throw Failure(Marshal.GetLastWin32Error(), "read the file id");
            }
            return string.Format("{0:X8}-{1:X8}{2:X8}",
                information.VolumeSerialNumber, information.FileIndexHigh, information.FileIndexLow);
        }

        /// <summary>
        /// Returns the name of the file system that holds the open file, such as NTFS.
        /// </summary>
        internal static string GetFileSystemName(SafeFileHandle file)
        {
            StringBuilder name = new StringBuilder(261);
            uint serialNumber;
            uint maximumComponentLength;
            uint flags;
            if (!GetVolumeInformationByHandleW(file, null, 0, out serialNumber, out maximumComponentLength,
                out flags, name, (uint)name.Capacity))
            {
                throw Failure(Marshal.GetLastWin32Error(), "read the file system of the file");
            }
            return name.ToString();
        }

        /// <summary>
        /// Returns the 8.3 form of the path, or the path itself where the volume keeps no short
        /// names.
        /// </summary>
        internal static string GetShortPath(string path)
        {
            uint length = GetShortPathNameW(path, null, 0);
            if (length == 0)
            {
                throw Failure(Marshal.GetLastWin32Error(), "read the short path of " + path);
            }

            StringBuilder shortPath = new StringBuilder((int)length);
            uint written = GetShortPathNameW(path, shortPath, length);
            if (written == 0 || written >= length)
            {
                throw Failure(Marshal.GetLastWin32Error(), "read the short path of " + path);
            }
            return shortPath.ToString();
        }

        /// <summary>
        /// Refuses a recovery pipe whose server process is not elevated, so another user's program
        /// that took the pipe name first cannot answer a restore request.
        /// </summary>
        internal static void AssertAdminPipeServerProcess(SafePipeHandle pipe)
        {
            uint serverProcessId;
            if (!GetNamedPipeServerProcessId(pipe, out serverProcessId))
            {
                throw new UnauthorizedAccessException("The recovery pipe's server process could not be identified.");
            }

            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, serverProcessId);
            if (process == IntPtr.Zero)
            {
                throw new UnauthorizedAccessException("The recovery pipe's server process could not be opened.");
            }

            try
            {
                IntPtr token;
                if (!OpenProcessToken(process, TOKEN_QUERY, out token))
                {
                    throw new UnauthorizedAccessException("The recovery pipe's server process token could not be opened.");
                }

                try
                {
                    uint elevated;
                    uint returned;
                    if (!GetTokenInformation(token, TokenElevation, out elevated, sizeof(uint), out returned) || elevated == 0)
                    {
                        throw new UnauthorizedAccessException("The recovery pipe is not served by an elevated process.");
                    }
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            finally
            {
                CloseHandle(process);
            }
        }

        private static Win32Exception Failure(int error, string action)
        {
            return new Win32Exception(error, "Could not " + action + ": " + new Win32Exception(error).Message);
        }
    }
}
