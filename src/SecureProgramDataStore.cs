/*
 * Keeps DecoyBell's JSON files in the shared program data folder so that only SYSTEM and the
 * Administrators group can write them. A folder it creates, and every file it writes, gets an
 * admin-only descriptor: owner Administrators and a protected DACL that allows only SYSTEM and
 * Administrators. Existing folders and files are checked for that before they are trusted, so a
 * file planted or re-permissioned by a standard user is refused rather than read. Writes go to a
 * temporary file in the same folder that then replaces the target, so a reader never sees half a
 * file. Descriptors are read and written as whole binary descriptors through NativeMethods.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DecoyBell
{
    internal static class SecureProgramDataStore
    {
        /// <summary>
        /// %ProgramData%\FileMon. AppSettingsStore and AuditStateStore read it in their own static
        /// initialisers, so it must stay a field initialised here.
        /// </summary>
        internal static readonly string DefaultDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FileMon");

        internal static readonly SecurityIdentifier AdministratorsSid =
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        internal static readonly SecurityIdentifier SystemSid =
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        /// <summary>
        /// Owns Windows system files, so a path under the system folders passes the ownership
        /// check.
        /// </summary>
        private static readonly SecurityIdentifier TrustedInstallerSid =
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

        private const int FileWriteData = 0x00000002;
        private const int FileAppendData = 0x00000004;
        private const int FileDeleteChild = 0x00000040;
        private const int Delete = 0x00010000;
        private const int WriteDac = 0x00040000;
        private const int WriteOwner = 0x00080000;
        private const int GenericAll = 0x10000000;
        private const int GenericWrite = 0x40000000;

        private const uint AdminOnlySecurityInformation =
            NativeMethods.OWNER_SECURITY_INFORMATION |
            NativeMethods.DACL_SECURITY_INFORMATION |
            NativeMethods.PROTECTED_DACL_SECURITY_INFORMATION;

        /// <summary>
        /// Throws UnauthorizedAccessException naming the described object unless its owner is
        /// Administrators or SYSTEM, it has a DACL, and every allow entry that applies to the
        /// object itself names SYSTEM or Administrators. Deny entries only take rights away, and
        /// inherit-only entries affect children, so neither is a concern here.
        /// </summary>
        internal static void AssertAdminOnlySecurity(RawSecurityDescriptor sd, string description)
        {
            if (sd.Owner == null || !(sd.Owner.Equals(AdministratorsSid) || sd.Owner.Equals(SystemSid)))
            {
                throw new UnauthorizedAccessException(string.Format(
                    "Refusing to use {0}: it is owned by {1}, not by Administrators or SYSTEM.",
                    description, sd.Owner != null ? sd.Owner.Value : "nobody"));
            }
            if (sd.DiscretionaryAcl == null)
            {
                throw new UnauthorizedAccessException(
                    "Refusing to use " + description + ": it has no DACL, so everyone has full access.");
            }

            foreach (GenericAce ace in sd.DiscretionaryAcl)
            {
                KnownAce known = ace as KnownAce;
                if (!IsAllowAppliedToObject(ace) || known == null)
                {
                    continue;
                }
                if (!known.SecurityIdentifier.Equals(SystemSid) && !known.SecurityIdentifier.Equals(AdministratorsSid))
                {
                    throw new UnauthorizedAccessException(string.Format(
                        "Refusing to use {0}: its DACL allows access to {1}, not only to SYSTEM and Administrators.",
                        description, known.SecurityIdentifier.Value));
                }
            }
        }

        /// <summary>
        /// Creates the folder admin-only when it is missing and otherwise requires it to be, then
        /// writes the value as JSON to a temporary file beside the target, makes that file
        /// admin-only and moves it over the target.
        /// </summary>
        internal static void SaveJsonAtomic<T>(string dirPath, string filePath, T value)
        {
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
                WriteAdminOnlySecurity(dirPath, true);
            }
            else
            {
                AssertAdminOnlyPath(dirPath, "the program data folder " + dirPath);
            }

            string tempPath = Path.Combine(dirPath, Path.GetFileName(filePath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                }
                // The descriptor is set before the move, so the target name never points to a
                // file that others can write.
                WriteAdminOnlySecurity(tempPath, false);

                if (File.Exists(filePath))
                {
                    // Replacing keeps the descriptor of the file replaced, so it is set again.
                    File.Replace(tempPath, filePath, null);
                    WriteAdminOnlySecurity(filePath, false);
                }
                else
                {
                    File.Move(tempPath, filePath);
                }
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Returns null when the file does not exist. Otherwise the folder and the file must both
        /// be admin-only, and JSON that cannot be read, or that reads as null, is an
        /// InvalidDataException.
        /// </summary>
        internal static T LoadJsonValidated<T>(string dirPath, string filePath) where T : class
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            AssertAdminOnlyPath(dirPath, "the program data folder " + dirPath);
            AssertAdminOnlyPath(filePath, "the file " + filePath);

            T value;
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    value = (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (SerializationException ex)
            {
                throw new InvalidDataException("The file " + filePath + " is not valid JSON: " + ex.Message, ex);
            }

            if (value == null)
            {
                throw new InvalidDataException("The file " + filePath + " holds no data.");
            }
            return value;
        }

        /// <summary>
        /// Deletes the file if it exists, but only inside an admin-only folder.
        /// </summary>
        internal static void DeleteValidated(string dirPath, string filePath)
        {
            AssertAdminOnlyPath(dirPath, "the program data folder " + dirPath);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Returns true, with a one-line reason in concern, when someone other than SYSTEM,
        /// Administrators or TrustedInstaller could change what the path holds: by owning it, by
        /// its having no DACL, or through an allow entry that lets them write, delete, replace or
        /// re-permission it. For a folder, adding files and deleting children count too, and so
        /// does adding subfolders unless allowSubdirectoryCreation is set.
        /// </summary>
        internal static bool IsModifiableByNonAdmin(string path, bool isDirectory, bool allowSubdirectoryCreation, out string concern)
        {
            RawSecurityDescriptor sd = ReadSecurity(path);
            if (sd.Owner == null || !IsTrusted(sd.Owner))
            {
                concern = string.Format("{0} is owned by {1}.", path, sd.Owner != null ? sd.Owner.Value : "nobody");
                return true;
            }
            if (sd.DiscretionaryAcl == null)
            {
                concern = path + " has no DACL, so everyone has full access.";
                return true;
            }

            int riskyRights = FileWriteData | FileAppendData | Delete | WriteDac | WriteOwner | GenericAll | GenericWrite;
            if (isDirectory)
            {
                // On a folder, WriteData adds files and AppendData adds subfolders.
                riskyRights |= FileDeleteChild;
                if (allowSubdirectoryCreation)
                {
                    riskyRights &= ~FileAppendData;
                }
            }

            foreach (GenericAce ace in sd.DiscretionaryAcl)
            {
                KnownAce known = ace as KnownAce;
                if (!IsAllowAppliedToObject(ace) || known == null || IsTrusted(known.SecurityIdentifier))
                {
                    continue;
                }
                if ((known.AccessMask & riskyRights) != 0)
                {
                    concern = string.Format("{0} can be modified by {1} (rights 0x{2:X8}).",
                        path, known.SecurityIdentifier.Value, known.AccessMask);
                    return true;
                }
            }

            concern = null;
            return false;
        }

        private static bool IsAllowAppliedToObject(GenericAce ace)
        {
            return (ace.AceType == AceType.AccessAllowed || ace.AceType == AceType.AccessAllowedObject) &&
                   (ace.AceFlags & AceFlags.InheritOnly) == 0;
        }

        private static bool IsTrusted(SecurityIdentifier sid)
        {
            return sid.Equals(AdministratorsSid) || sid.Equals(SystemSid) || sid.Equals(TrustedInstallerSid);
        }

        private static RawSecurityDescriptor ReadSecurity(string path)
        {
            byte[] descriptor = NativeMethods.GetFileSecurity(
                path, NativeMethods.OWNER_SECURITY_INFORMATION | NativeMethods.DACL_SECURITY_INFORMATION);
            return new RawSecurityDescriptor(descriptor, 0);
        }

        private static void AssertAdminOnlyPath(string path, string description)
        {
            AssertAdminOnlySecurity(ReadSecurity(path), description);
        }

        /// <summary>
        /// Owner Administrators and a protected DACL giving full control to SYSTEM and
        /// Administrators; on a folder both entries are inherited by new files and subfolders.
        /// </summary>
        private static void WriteAdminOnlySecurity(string path, bool isDirectory)
        {
            string inherit = isDirectory ? "OICI" : string.Empty;
            RawSecurityDescriptor sd = new RawSecurityDescriptor(string.Format(
                "O:BAD:P(A;{0};FA;;;SY)(A;{0};FA;;;BA)", inherit));
            byte[] binary = new byte[sd.BinaryLength];
            sd.GetBinaryForm(binary, 0);
            NativeMethods.SetFileSecurity(path, AdminOnlySecurityInformation, binary);
        }
    }
}
