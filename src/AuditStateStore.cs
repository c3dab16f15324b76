/*
 * Persists a recovery journal, state.json, in the shared program data directory. For each file it
 * records the original audit section of the security descriptor as SDDL and as base64 binary, plus
 * the SDDL that was applied. It also records whether file-system audit policy was enabled and an
 * ArmedUtc text. Every load validates each entry, so an incomplete journal, or one whose SDDL and
 * binary disagree, is rejected with InvalidDataException. Entries that cannot be rolled back can
 * be moved to a uniquely named archive once file-system audit policy no longer needs restoring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.AccessControl;

namespace DecoyBell
{
    [DataContract]
    internal sealed class FileAuditBackup
    {
        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public string FileId { get; set; }

        [DataMember]
        public string OriginalSddl { get; set; }

        /// <summary>
        /// Base64 of the binary audit section; on load it must reproduce OriginalSddl exactly.
        /// </summary>
        [DataMember]
        public string OriginalBinaryBase64 { get; set; }

        [DataMember]
        public string AppliedSddl { get; set; }
    }

    [DataContract]
    internal sealed class PersistedAuditState
    {
        [DataMember]
        public bool EnabledFileSystemAudit { get; set; }

        [DataMember]
        public List<FileAuditBackup> Files { get; set; }

        /// <summary>
        /// Kept as plain text and not checked during validation.
        /// </summary>
        [DataMember]
        public string ArmedUtc { get; set; }

        public PersistedAuditState()
        {
            Files = new List<FileAuditBackup>();
        }
    }

    internal static class AuditStateStore
    {
        private static readonly string DefaultStateFilePath = Path.Combine(
            SecureProgramDataStore.DefaultDirectoryPath, "state.json");

        public static string DirectoryPath
        {
            get { return SecureProgramDataStore.DefaultDirectoryPath; }
        }

        public static string FilePath
        {
            get { return DefaultStateFilePath; }
        }

        /// <summary>
        /// Only checks that the file exists; Load can still reject it.
        /// </summary>
        public static bool HasPendingState()
        {
            return File.Exists(DefaultStateFilePath);
        }

        public static void Save(PersistedAuditState state)
        {
            SaveInternal(SecureProgramDataStore.DefaultDirectoryPath, DefaultStateFilePath, state);
        }

        public static PersistedAuditState Load()
        {
            return LoadInternal(SecureProgramDataStore.DefaultDirectoryPath, DefaultStateFilePath);
        }

        public static void Delete()
        {
            DeleteInternal(SecureProgramDataStore.DefaultDirectoryPath, DefaultStateFilePath);
        }

        public static string ArchiveUnresolvedFiles()
        {
            return ArchiveUnresolvedFilesInternal(DirectoryPath, FilePath);
        }

        /// <summary>
        /// Throws when there are no entries, or when EnabledFileSystemAudit is still set, so the
        /// policy flag is never archived away with the files.
        /// </summary>
        internal static string ArchiveUnresolvedFilesInternal(
            string stateDir, string stateFilePath)
        {
            PersistedAuditState state = LoadInternal(stateDir, stateFilePath);
            if (state == null || state.Files.Count == 0)
            {
                throw new InvalidOperationException(
                    "There are no unresolved file audit entries to archive.");
            }
            if (state.EnabledFileSystemAudit)
            {
                throw new InvalidOperationException(
                    "Restore File System audit policy before archiving unresolved file entries.");
            }

            // The name carries the UTC time to the second plus the 32 hex digits of a new GUID, so
            // two archives made in the same second get distinct names. The invariant culture keeps
            // the digits stable.
            string archivePath = Path.Combine(
                stateDir,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "audit-unresolved-{0:yyyyMMdd-HHmmss}-{1:N}.json",
                    DateTime.UtcNow,
                    Guid.NewGuid()));
            // The archive is written before the journal is deleted, so a failed save leaves
            // state.json in place.
            SaveInternal(stateDir, archivePath, state);
            DeleteInternal(stateDir, stateFilePath);
            return archivePath;
        }

        internal static void SaveInternal(string stateDir, string stateFilePath, PersistedAuditState state)
        {
            SecureProgramDataStore.SaveJsonAtomic(stateDir, stateFilePath, state);
        }

        internal static PersistedAuditState LoadInternal(string stateDir, string stateFilePath)
        {
            PersistedAuditState state =
                SecureProgramDataStore.LoadJsonValidated<PersistedAuditState>(stateDir, stateFilePath);
            if (state == null) return null;

            // A journal without a Files array is treated as having no entries.
            if (state.Files == null)
            {
                state.Files = new List<FileAuditBackup>();
            }

            ValidateJournalEntries(state);
            return state;
        }

        internal static void DeleteInternal(string stateDir, string stateFilePath)
        {
            SecureProgramDataStore.DeleteValidated(stateDir, stateFilePath);
        }

        internal static void ValidateJournalEntries(PersistedAuditState state)
        {
            for (int i = 0; i < state.Files.Count; i++)
            {
                FileAuditBackup entry = state.Files[i];
                if (entry == null)
                {
                    throw new InvalidDataException(
                        "Recovery journal contains a null file entry.");
                }
                // OriginalSddl is rejected only when null, so an empty string passes; every other
                // field needs non-whitespace text.
                if (string.IsNullOrWhiteSpace(entry.FullPath) ||
                    string.IsNullOrWhiteSpace(entry.FileId) ||
                    entry.OriginalSddl == null ||
                    string.IsNullOrWhiteSpace(entry.OriginalBinaryBase64) ||
                    string.IsNullOrWhiteSpace(entry.AppliedSddl))
                {
                    throw new InvalidDataException(
                        "Recovery journal contains an incomplete file entry.");
                }
                byte[] binary;
                try
                {
                    binary = Convert.FromBase64String(entry.OriginalBinaryBase64);
                }
                catch (FormatException)
                {
                    throw new InvalidDataException(
                        "Recovery journal contains invalid base64 security descriptor for: " + entry.FullPath);
                }
                try
                {
                    // Round-trips the binary form through FileSecurity and compares the resulting
                    // SDDL ordinally with the stored one, so both copies must describe the same
                    // audit section.
                    FileSecurity original = new FileSecurity();
                    original.SetSecurityDescriptorBinaryForm(binary, AccessControlSections.Audit);
                    string sddl = original.GetSecurityDescriptorSddlForm(AccessControlSections.Audit);
                    if (!string.Equals(sddl, entry.OriginalSddl, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "Recovery journal SDDL does not match binary security descriptor for: " + entry.FullPath);
                    }
                }
                catch (InvalidDataException) { throw; }
                catch (Exception ex)
                {
                    // Any other parse or conversion failure is wrapped here. The catch above lets
                    // the mismatch error pass through without a second wrap.
                    throw new InvalidDataException(
                        "Recovery journal contains invalid security descriptor for '" + entry.FullPath + "': " + ex.Message, ex);
                }
            }
        }
    }
}
