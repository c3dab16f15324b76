/*
 * Watches the listed decoy files through Windows auditing. Arming checks every file, records each
 * file's original audit section (SACL) in the recovery journal before touching it, adds one
 * success audit entry for Everyone, turns on File System success auditing when it is off, and
 * listens to the Security event log. Each new event 4663 for a listed file that passes the trigger
 * scope and the process allowlist becomes a FileAccessEvent. In alert-only mode every access is
 * raised; in the two block modes the first access blocks the network through the shared
 * WfpFirewall and later ones are ignored until the next arm. Disarming stops the watcher and rolls
 * the files and the policy back from the journal, leaving any entry it cannot safely restore in
 * the journal for 'Recover Audit State'.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DecoyBell
{
    internal sealed class FileAccessMonitor : IDisposable
    {
        /// <summary>
        /// "An attempt was made to access an object", written by the Security-Auditing provider.
        /// </summary>
        private const long ObjectAccessEventId = 4663;

        /// <summary>
        /// Indexes into the replacement strings of event 4663.
        /// </summary>
        private const int ObjectTypeIndex = 5;
        private const int ObjectNameIndex = 6;
        private const int AccessMaskIndex = 9;
        private const int ProcessIdIndex = 10;
        private const int ProcessNameIndex = 11;

        /// <summary>
        /// ReadData, WriteData, AppendData and Delete: reading or changing the content, or
        /// removing the file. Metadata reads such as ReadAttributes are left out.
        /// </summary>
        private const FileSystemRights ContentAndModifyRights =
            FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.Delete;

        /// <summary>
        /// Names of the file access rights, by bit, for the alert text.
        /// </summary>
        private static readonly KeyValuePair<uint, string>[] AccessRightNames =
        {
            new KeyValuePair<uint, string>(0x00000001, "ReadData"),
            new KeyValuePair<uint, string>(0x00000002, "WriteData"),
            new KeyValuePair<uint, string>(0x00000004, "AppendData"),
            new KeyValuePair<uint, string>(0x00000008, "ReadEA"),
            new KeyValuePair<uint, string>(0x00000010, "WriteEA"),
            new KeyValuePair<uint, string>(0x00000020, "Execute"),
            new KeyValuePair<uint, string>(0x00000040, "DeleteChild"),
            new KeyValuePair<uint, string>(0x00000080, "ReadAttributes"),
            new KeyValuePair<uint, string>(0x00000100, "WriteAttributes"),
            new KeyValuePair<uint, string>(0x00010000, "Delete"),
            new KeyValuePair<uint, string>(0x00020000, "ReadControl"),
            new KeyValuePair<uint, string>(0x00040000, "WriteDAC"),
            new KeyValuePair<uint, string>(0x00080000, "WriteOwner"),
            new KeyValuePair<uint, string>(0x00100000, "Synchronize"),
            new KeyValuePair<uint, string>(0x01000000, "AccessSystemSecurity")
        };

        private readonly WfpFirewall _wfp;
        /// <summary>
        /// Guards the watcher and the armed state, which the event-log thread reads while the UI
        /// thread arms and disarms.
        /// </summary>
        private readonly object _sync = new object();
        private EventLog _securityLog;
        /// <summary>
        /// Record number of the newest Security log entry already handled.
        /// </summary>
        private long _lastRecordNumber;
        /// <summary>
        /// Every name an armed file can be reported under (full path and 8.3 path), mapped to the
        /// listed path.
        /// </summary>
        private Dictionary<string, string> _aliases;
        private HashSet<string> _allowlist;
        private TriggerScope _scope;
        /// <summary>
        /// Set by the first access in a block mode, so the block is applied and raised only once.
        /// </summary>
        private bool _blockTriggered;

        public event Action<FileAccessEvent> FileAccessed;
        public event Action<Exception> WatcherError;

        public bool IsArmed { get; private set; }
        public MonitorMode CurrentMode { get; private set; }

        public FileAccessMonitor(WfpFirewall wfp)
        {
            _wfp = wfp;
        }

        /// <summary>
        /// Throws with a message for the user unless the path names an existing file on a fixed
        /// local NTFS volume, reached without any symbolic link or junction. Returns the file's
        /// full path as a FileInfo.
        /// </summary>
        public static FileInfo ValidateMonitoredFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("The file path is empty.");
            }

            string trimmed = path.Trim();
            // UNC shares and device namespaces such as \\.\ and \\?\ all start this way.
            if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                throw new NotSupportedException("Network and device paths cannot be monitored: " + trimmed);
            }

            string fullPath = Path.GetFullPath(trimmed);
            if (Directory.Exists(fullPath))
            {
                throw new ArgumentException("Folders cannot be monitored, only files: " + fullPath);
            }

            FileInfo file = new FileInfo(fullPath);
            if (!file.Exists)
            {
                throw new FileNotFoundException("The file does not exist: " + fullPath, fullPath);
            }

            DriveInfo drive = new DriveInfo(Path.GetPathRoot(fullPath));
            if (drive.DriveType != DriveType.Fixed)
            {
                throw new NotSupportedException("Only files on fixed local drives can be monitored: " + fullPath);
            }

            // A link anywhere on the way could later point the audited name at another file.
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new NotSupportedException("Symbolic links and junctions cannot be monitored: " + fullPath);
            }
            for (DirectoryInfo folder = file.Directory; folder != null; folder = folder.Parent)
            {
                if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new NotSupportedException(
                        "The path passes through a symbolic link or junction (" + folder.FullName + "): " + fullPath);
                }
            }

            string fileSystem;
            using (FileStream stream = OpenForInspection(fullPath))
            {
                fileSystem = NativeMethods.GetFileSystemName(stream.SafeFileHandle);
            }
            if (!string.Equals(fileSystem, "NTFS", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException(
                    "Only files on NTFS volumes can be audited; this file is on " + fileSystem + ": " + fullPath);
            }

            return file;
        }

        /// <summary>
        /// Puts the audit entries and policy in place and starts watching; returns the number of
        /// path aliases that events are matched against. Every change is journaled before it is
        /// made, and any failure rolls back what was done before rethrowing.
        /// </summary>
        public int Arm(List<string> files, MonitorMode mode, TriggerScope scope, List<string> allowlist)
        {
            if (IsArmed)
            {
                throw new InvalidOperationException("Monitoring is already armed.");
            }
            if (AuditStateStore.HasPendingState())
            {
                throw new InvalidOperationException(
                    "A recovery journal from an earlier session is pending. Run 'Recover Audit State' before arming.");
            }

            List<string> fullPaths = new List<string>();
            foreach (string file in files)
            {
                fullPaths.Add(ValidateMonitoredFile(file).FullName);
            }

            if (mode != MonitorMode.AlertOnly)
            {
                WfpFirewall.AssertEngineAvailable();
            }

            NativeMethods.EnableSecurityPrivilege();

            PersistedAuditState state = new PersistedAuditState();
            state.ArmedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            FileSystemRights rights = scope == TriggerScope.AllAccess ? FileSystemRights.FullControl : ContentAndModifyRights;
            FileAuditBackup unapplied = null;

            try
            {
                foreach (string fullPath in fullPaths)
                {
                    byte[] original = NativeMethods.GetFileSecurity(fullPath, NativeMethods.SACL_SECURITY_INFORMATION);
                    FileSecurity security = ToAuditSection(original);
                    string originalSddl = security.GetSecurityDescriptorSddlForm(AccessControlSections.Audit);
                    security.AddAuditRule(new FileSystemAuditRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null), rights, AuditFlags.Success));

                    FileAuditBackup backup = new FileAuditBackup
                    {
                        FullPath = fullPath,
                        FileId = ReadFileId(fullPath),
                        OriginalSddl = originalSddl,
                        OriginalBinaryBase64 = Convert.ToBase64String(original),
                        AppliedSddl = security.GetSecurityDescriptorSddlForm(AccessControlSections.Audit)
                    };

                    // Write-ahead: the journal names the file before its audit section changes,
                    // so a crash in between still leaves a way back.
                    state.Files.Add(backup);
                    unapplied = backup;
                    AuditStateStore.Save(state);
                    NativeMethods.SetFileSecurity(fullPath, NativeMethods.SACL_SECURITY_INFORMATION,
                        security.GetSecurityDescriptorBinaryForm());
                    unapplied = null;

                    aliases[fullPath] = fullPath;
                    aliases[NativeMethods.GetShortPath(fullPath)] = fullPath;
                }

                uint policy = NativeMethods.QueryFileSystemAuditPolicy();
                if ((policy & NativeMethods.POLICY_AUDIT_EVENT_SUCCESS) == 0)
                {
                    state.EnabledFileSystemAudit = true;
                    AuditStateStore.Save(state);
                    NativeMethods.SetFileSystemAuditPolicy(policy | NativeMethods.POLICY_AUDIT_EVENT_SUCCESS);
                }

                lock (_sync)
                {
                    _aliases = aliases;
                    _allowlist = new HashSet<string>(allowlist ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                    _scope = scope;
                    _blockTriggered = false;
                    CurrentMode = mode;
                    StartWatcher();
                    IsArmed = true;
                }
            }
            catch
            {
                StopWatcher();
                // The file whose change failed is as it was, so only the others need restoring.
                if (unapplied != null)
                {
                    state.Files.Remove(unapplied);
                }
                try
                {
                    if (AuditStateStore.HasPendingState())
                    {
                        AuditStateStore.Save(state);
                        RestorePersistedAuditState();
                    }
                }
                catch
                {
                    // The journal stays pending for 'Recover Audit State'; the arm error matters more.
                }
                throw;
            }

            return aliases.Count;
        }

        /// <summary>
        /// Stops watching, then rolls the audit changes back from the journal.
        /// </summary>
        public AuditRollbackResult Disarm()
        {
            StopWatcher();
            lock (_sync)
            {
                IsArmed = false;
                _aliases = null;
            }
            return RestorePersistedAuditState();
        }

        /// <summary>
        /// Restores what the journal records, with or without an armed monitor. A file goes back to
        /// its original audit section only while the path still holds the same file and that file
        /// still has the section that was applied; otherwise it stays in the journal with a
        /// warning. The journal is saved with what remains, or deleted when nothing does.
        /// </summary>
        public static AuditRollbackResult RestorePersistedAuditState()
        {
            AuditRollbackResult result = new AuditRollbackResult();
            PersistedAuditState state = AuditStateStore.Load();
            if (state == null)
            {
                return result;
            }

            result.HadPendingState = true;
            NativeMethods.EnableSecurityPrivilege();

            List<FileAuditBackup> remaining = new List<FileAuditBackup>();
            foreach (FileAuditBackup entry in state.Files)
            {
                try
                {
                    if (!File.Exists(entry.FullPath))
                    {
                        result.Warnings.Add("File no longer exists; its original audit settings stay in the journal: " + entry.FullPath);
                        remaining.Add(entry);
                        continue;
                    }
                    if (!string.Equals(ReadFileId(entry.FullPath), entry.FileId, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Warnings.Add("The path now holds a different file, so its audit settings were left alone: " + entry.FullPath);
                        remaining.Add(entry);
                        continue;
                    }
                    string current = ToAuditSection(NativeMethods.GetFileSecurity(entry.FullPath, NativeMethods.SACL_SECURITY_INFORMATION))
                        .GetSecurityDescriptorSddlForm(AccessControlSections.Audit);
                    if (!string.Equals(current, entry.AppliedSddl, StringComparison.Ordinal))
                    {
                        result.Warnings.Add("The audit settings were changed by someone else since arming, so they were left alone: " + entry.FullPath);
                        remaining.Add(entry);
                        continue;
                    }

                    NativeMethods.SetFileSecurity(entry.FullPath, NativeMethods.SACL_SECURITY_INFORMATION,
                        Convert.FromBase64String(entry.OriginalBinaryBase64));
                    result.FilesRestored++;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Could not restore the audit settings of " + entry.FullPath + ": " + ex.Message);
                    remaining.Add(entry);
                }
            }
            state.Files = remaining;
            result.FilesRemaining = remaining.Count;

            if (state.EnabledFileSystemAudit)
            {
                try
                {
                    uint policy = NativeMethods.QueryFileSystemAuditPolicy();
                    NativeMethods.SetFileSystemAuditPolicy(policy & ~NativeMethods.POLICY_AUDIT_EVENT_SUCCESS);
                    state.EnabledFileSystemAudit = false;
                    result.AuditPolicyRestored = true;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Could not turn File System success auditing back off: " + ex.Message);
                    result.AuditPolicyRemaining = true;
                }
            }

            result.HasRemainingState = remaining.Count > 0 || state.EnabledFileSystemAudit;
            // Archiving would drop the policy flag, so it is offered only once the policy is done.
            result.CanArchiveUnresolvedFiles = remaining.Count > 0 && !state.EnabledFileSystemAudit;
            if (result.HasRemainingState)
            {
                AuditStateStore.Save(state);
            }
            else
            {
                AuditStateStore.Delete();
            }
            return result;
        }

        /// <summary>
        /// Disarms when armed. The firewall belongs to the caller and is left alone.
        /// </summary>
        public void Dispose()
        {
            if (IsArmed)
            {
                Disarm();
            }
        }

        /// <summary>
        /// Called under _sync. Starts after the newest entry already in the log, so only accesses
        /// from now on count.
        /// </summary>
        private void StartWatcher()
        {
            EventLog log = new EventLog("Security");
            EventLogEntryCollection entries = log.Entries;
            _lastRecordNumber = entries.Count > 0 ? entries[entries.Count - 1].Index : 0;
            log.EntryWritten += OnEntryWritten;
            log.EnableRaisingEvents = true;
            _securityLog = log;
        }

        /// <summary>
        /// The log is taken out under _sync but closed outside it, so a notification that is
        /// being handled never waits on a thread that waits for it.
        /// </summary>
        private void StopWatcher()
        {
            EventLog log;
            lock (_sync)
            {
                log = _securityLog;
                _securityLog = null;
            }
            if (log == null)
            {
                return;
            }
            log.EnableRaisingEvents = false;
            log.EntryWritten -= OnEntryWritten;
            log.Dispose();
        }

        /// <summary>
        /// One notification can stand for several new entries, and some notifications arrive
        /// after their entry was already handled, so the log is read back from the newest entry to
        /// the last one seen and handled oldest first.
        /// </summary>
        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            Exception failure = null;
            lock (_sync)
            {
                EventLog log = _securityLog;
                if (log == null)
                {
                    return;
                }

                try
                {
                    EventLogEntryCollection entries = log.Entries;
                    List<EventLogEntry> fresh = new List<EventLogEntry>();
                    for (int i = entries.Count - 1; i >= 0; i--)
                    {
                        EventLogEntry entry = entries[i];
                        if (entry.Index <= _lastRecordNumber)
                        {
                            break;
                        }
                        fresh.Add(entry);
                    }

                    for (int i = fresh.Count - 1; i >= 0; i--)
                    {
                        _lastRecordNumber = fresh[i].Index;
                        HandleEntry(fresh[i]);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }

            if (failure != null)
            {
                StopWatcher();
                Action<Exception> handler = WatcherError;
                if (handler != null)
                {
                    handler(failure);
                }
            }
        }

        /// <summary>
        /// Called under _sync for each new Security log entry.
        /// </summary>
        private void HandleEntry(EventLogEntry entry)
        {
            if (entry.InstanceId != ObjectAccessEventId)
            {
                return;
            }
            string[] fields = entry.ReplacementStrings;
            if (fields == null || fields.Length <= ProcessNameIndex ||
                !string.Equals(fields[ObjectTypeIndex], "File", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string canonicalPath;
            if (_aliases == null || !_aliases.TryGetValue(fields[ObjectNameIndex], out canonicalPath))
            {
                return;
            }

            uint mask = (uint)ParseHex(fields[AccessMaskIndex]);
            if (_scope == TriggerScope.ContentAndModify && (mask & (uint)ContentAndModifyRights) == 0)
            {
                return;
            }

            string processName = fields[ProcessNameIndex];
            string processFileName = processName.Substring(processName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            if (_allowlist.Contains(processName) || _allowlist.Contains(processFileName))
            {
                return;
            }

            if (_blockTriggered)
            {
                return;
            }

            FileAccessEvent accessEvent = new FileAccessEvent
            {
                Timestamp = entry.TimeGenerated,
                CanonicalFilePath = canonicalPath,
                MatchedObjectName = fields[ObjectNameIndex],
                ProcessName = processName,
                ProcessId = ParseHex(fields[ProcessIdIndex]),
                AccessMask = mask,
                AccessRightsText = DescribeAccess(mask)
            };

            if (CurrentMode == MonitorMode.AlertOnly)
            {
                accessEvent.StatusMessage = "Alert only: network access was not changed.";
            }
            else
            {
                _blockTriggered = true;
                BlockNetwork(accessEvent);
            }

            Action<FileAccessEvent> handler = FileAccessed;
            if (handler != null)
            {
                handler(accessEvent);
            }
        }

        /// <summary>
        /// Applies the block for the current mode and confirms it by reading the firewall status
        /// back; a failure is reported in the event rather than thrown.
        /// </summary>
        private void BlockNetwork(FileAccessEvent accessEvent)
        {
            bool persistent = CurrentMode == MonitorMode.WfpPersistentBlock;
            accessEvent.NetworkBlockAttempted = true;
            try
            {
                _wfp.EnableNetworkBlock(persistent);
                WfpStatus status = _wfp.GetStatus();
                accessEvent.NetworkBlockConfirmed = persistent
                    ? status.PersistentFiltersPresent
                    : status.DynamicSessionOwnedByCurrentProcess && status.DynamicFiltersPresent;
                accessEvent.StatusMessage = accessEvent.NetworkBlockConfirmed
                    ? (persistent
                        ? "Network isolated: persistent WFP block filters are active until restored."
                        : "Network isolated: session WFP block filters are active until restored or DecoyBell exits.")
                    : "The WFP block was applied but its filters could not be confirmed.";
            }
            catch (Exception ex)
            {
                accessEvent.StatusMessage = "Network block failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Lists the names of the set rights and the mask, for example "ReadData (0x00000001)".
        /// </summary>
        private static string DescribeAccess(uint mask)
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<uint, string> right in AccessRightNames)
            {
                if ((mask & right.Key) != 0)
                {
                    text.Append(text.Length > 0 ? ", " : string.Empty).Append(right.Value);
                }
            }
            return string.Format("{0} (0x{1:X8})", text.Length > 0 ? text.ToString() : "No rights", mask);
        }

        /// <summary>
        /// Reads a value written as 0x hex, as event 4663 writes masks and process ids; text that
        /// is not hex reads as zero.
        /// </summary>
        private static ulong ParseHex(string text)
        {
            string digits = (text ?? string.Empty).Trim();
            if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                digits = digits.Substring(2);
            }
            ulong value;
            return ulong.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Reads a binary descriptor's audit section into a FileSecurity, the same way the journal
        /// check in AuditStateStore does, so the SDDL texts compare equal.
        /// </summary>
        private static FileSecurity ToAuditSection(byte[] descriptor)
        {
            FileSecurity security = new FileSecurity();
            security.SetSecurityDescriptorBinaryForm(descriptor, AccessControlSections.Audit);
            return security;
        }

        private static string ReadFileId(string path)
        {
            using (FileStream stream = OpenForInspection(path))
            {
                return NativeMethods.GetFileId(stream.SafeFileHandle);
            }
        }

        /// <summary>
        /// Opens the file without blocking other programs, only to query it through its handle.
        /// </summary>
        private static FileStream OpenForInspection(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
    }
}
