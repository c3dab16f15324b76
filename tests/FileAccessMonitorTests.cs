/*
 * Arming, alerts, blocks and rollback through FileAccessMonitor, with the Windows security, WFP
 * and auditing stand-ins and Mono's file-backed Security event log. File accesses come from the
 * audit tool, run as its own process the way any program would touch a decoy file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using Xunit;

namespace DecoyBell.Tests
{
    /// <summary>
    /// Each test builds its own scratch folder, firewall object and monitor. The recovery journal
    /// and the file-system audit policy are shared by the whole machine, so Dispose clears whatever
    /// a test leaves behind before the next test runs.
    /// </summary>
    public class FileAccessMonitorTests : IDisposable
    {
        /// <summary>
        /// The audit tool sits beside the test assembly. Because the tool logs its own location,
        /// this path is also what events report as ProcessName.
        /// </summary>
        private static readonly string AuditTool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AuditTool.exe");

        private readonly Scratch _scratch = new Scratch();
        private readonly WfpFirewall _wfp = new WfpFirewall();
        private readonly FileAccessMonitor _monitor;
        /// <summary>
        /// The monitor raises events away from the test thread. This collection hands them over, so
        /// NextEvent can wait for one with a timeout.
        /// </summary>
        private readonly BlockingCollection<FileAccessEvent> _events = new BlockingCollection<FileAccessEvent>();

        public FileAccessMonitorTests()
        {
            _monitor = new FileAccessMonitor(_wfp);
            // The handler is subscribed before any Arm call, so every event from the first access
            // is captured.
            _monitor.FileAccessed += _events.Add;
        }

        /// <summary>
        /// Runs the audit tool (or a copy of it) on the file and returns its process id.
        /// </summary>
        private static ulong Access(string operation, string path, string tool = null)
        {
            // Both paths are quoted so that spaces survive. Passing tool lets a test run a renamed
            // copy, whose events then carry a different process name.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", tool ?? AuditTool, operation, path));
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // The tool exits with 2 when it rejects its arguments, and then it makes no access
                // at all. Failing here gives a clear cause instead of a missing event later.
                Assert.Equal(0, process.ExitCode);
                // The id is still readable after exit. It equals the process id the tool writes
                // into its event.
                return (ulong)process.Id;
            }
        }

        private FileAccessEvent NextEvent()
        {
            FileAccessEvent accessEvent;
            // Fifteen seconds covers the delay between the tool logging and the monitor raising
            // the event. A missing event fails with a message instead of blocking forever.
            Assert.True(_events.TryTake(out accessEvent, 15000), "No access event arrived.");
            return accessEvent;
        }

        /// <summary>
        /// This reads only the file's audit section. A file with no audit section gives an empty
        /// string, which the rollback checks compare against.
        /// </summary>
        private static string AuditSddl(string path)
        {
            FileSecurity security = new FileSecurity();
            security.SetSecurityDescriptorBinaryForm(
                NativeMethods.GetFileSecurity(path, NativeMethods.SACL_SECURITY_INFORMATION), AccessControlSections.Audit);
            return security.GetSecurityDescriptorSddlForm(AccessControlSections.Audit);
        }

        private static bool SuccessAuditOn()
        {
            // This is the same check the audit tool makes before it logs, so true means that
            // accesses will produce events.
            return (NativeMethods.QueryFileSystemAuditPolicy() & NativeMethods.POLICY_AUDIT_EVENT_SUCCESS) != 0;
        }

        [Fact]
        public void ValidateMonitoredFile_RefusesUnsuitablePaths()
        {
            string file = _scratch.File("decoy.txt");
            string linkedDir = Path.Combine(_scratch.Root, "linked");
            // This creates "linked" as a symlink to the scratch root, and link.txt in the root
            // pointing at the decoy. That gives one link on the file itself and one on a parent
            // folder.
            Scratch.Shell(string.Format("ln -s {0} {1} && ln -s {2} {0}/link.txt", _scratch.Root, linkedDir, file));

            // Surrounding spaces are trimmed and the full path is returned.
            Assert.Equal(file, FileAccessMonitor.ValidateMonitoredFile(" " + file + " ").FullName);
            Assert.Throws<ArgumentException>(() => FileAccessMonitor.ValidateMonitoredFile("  "));
            Assert.Throws<ArgumentException>(() => FileAccessMonitor.ValidateMonitoredFile(_scratch.Root));
            Assert.Throws<NotSupportedException>(() => FileAccessMonitor.ValidateMonitoredFile(@"\\server\share\a.txt"));
            Assert.Throws<FileNotFoundException>(() => FileAccessMonitor.ValidateMonitoredFile(file + ".missing"));
            Assert.Throws<NotSupportedException>(() => FileAccessMonitor.ValidateMonitoredFile(Path.Combine(_scratch.Root, "link.txt")));
            Assert.Throws<NotSupportedException>(() => FileAccessMonitor.ValidateMonitoredFile(Path.Combine(linkedDir, "decoy.txt")));
            // Files under /proc are refused, with a message that names PROC.
            NotSupportedException proc = Assert.Throws<NotSupportedException>(() => FileAccessMonitor.ValidateMonitoredFile("/proc/version"));
            Assert.Contains("PROC", proc.Message);
        }

        [Fact]
        public void ArmAndDisarm_AddAndRemoveAuditEntryJournalAndPolicy()
        {
            string file = _scratch.File("decoy.txt");
            // The policy must start off. Only then does the later check prove that Disarm switched
            // it back off, and that the journal correctly records Arm as the one that switched it
            // on.
            Assert.False(SuccessAuditOn());

            // Arm returns how many files it armed, so one file gives 1.
            Assert.Equal(1, _monitor.Arm(new List<string> { file }, MonitorMode.AlertOnly, TriggerScope.ContentAndModify, new List<string>()));

            Assert.True(_monitor.IsArmed);
            Assert.Equal(MonitorMode.AlertOnly, _monitor.CurrentMode);
            // The audit section must hold exactly one success audit entry for Everyone, whatever
            // access mask that entry grants.
            Assert.Matches(@"^S:\(AU;SA;[^;]+;;;WD\)$", AuditSddl(file));
            Assert.True(SuccessAuditOn());
            PersistedAuditState journal = AuditStateStore.Load();
            Assert.Equal(file, journal.Files[0].FullPath);
            // The decoy had no audit section before arming, so the saved original is empty.
            Assert.Equal(string.Empty, journal.Files[0].OriginalSddl);
            Assert.True(journal.EnabledFileSystemAudit);
            // Arming while already armed is refused, and the null allowlist does not change that.
            Assert.Throws<InvalidOperationException>(() => _monitor.Arm(new List<string> { file }, MonitorMode.AlertOnly, TriggerScope.ContentAndModify, null));

            // Disarm puts back the empty audit section and switches the policy off. It then
            // removes the journal, because nothing is left to restore.
            AuditRollbackResult rollback = _monitor.Disarm();

            Assert.True(rollback.Success);
            Assert.Equal(1, rollback.FilesRestored);
            Assert.True(rollback.AuditPolicyRestored);
            Assert.False(_monitor.IsArmed);
            Assert.Equal(string.Empty, AuditSddl(file));
            Assert.False(SuccessAuditOn());
            Assert.False(AuditStateStore.HasPendingState());
        }

        [Fact]
        public void AlertOnly_RaisesEveryAccessWithFileProcessAndMask()
        {
            string file = _scratch.File("decoy.txt");
            _monitor.Arm(new List<string> { file }, MonitorMode.AlertOnly, TriggerScope.ContentAndModify, new List<string>());

            // The tool requests 0x00120089, and its event carries only the audited part, 0x1. So
            // the armed entry covers ReadData and none of the other bits in that read request.
            ulong reader = Access("read", file);
            FileAccessEvent read = NextEvent();
            Assert.Equal(file, read.CanonicalFilePath);
            Assert.Equal(file, read.MatchedObjectName);
            Assert.Equal(AuditTool, read.ProcessName);
            Assert.Equal(reader, read.ProcessId);
            Assert.Equal(0x1u, read.AccessMask);
            Assert.Equal("ReadData (0x00000001)", read.AccessRightsText);
            Assert.False(read.NetworkBlockAttempted);

            // An append requests 0x00100004 and is reported as 0x4 in the same way.
            Access("append", file);
            Assert.Equal(0x4u, NextEvent().AccessMask);
            // In AlertOnly mode, no filters are added and no session is opened.
            Assert.False(_wfp.GetStatus().IsAnyBlockActive);
        }

        [Fact]
        public void Scope_ContentAndModifyIgnoresAttributesOnlyAccessThatAllAccessRaises()
        {
            // The file already audits attribute reads, as another tool may have set up.
            string file = _scratch.File("decoy.txt");
            FileSecurity existing = new FileSecurity();
            existing.SetSecurityDescriptorSddlForm("S:(AU;SA;0x80;;;WD)", AccessControlSections.Audit);
            // The entry is written directly to the audit section, so it is already there when Arm
            // saves the file's original audit section.
            NativeMethods.SetFileSecurity(file, NativeMethods.SACL_SECURITY_INFORMATION, existing.GetSecurityDescriptorBinaryForm());
            string original = AuditSddl(file);

            _monitor.Arm(new List<string> { file }, MonitorMode.AlertOnly, TriggerScope.ContentAndModify, new List<string>());
            // This access requests only 0x80. The existing entry makes the tool log it, but under
            // ContentAndModify the monitor drops it.
            Access("attributes", file);
            // A read requests 0x00120089. It now meets both the armed entry (0x1) and the kept
            // 0x80 entry, which gives 0x81.
            Access("read", file);
            // The first event is the read, which also reads attributes; the attributes-only
            // access before it was skipped.
            Assert.Equal(0x81u, NextEvent().AccessMask);
            // Disarm restores the earlier attribute entry exactly, rather than leaving the audit
            // section empty.
            Assert.True(_monitor.Disarm().Success);
            Assert.Equal(original, AuditSddl(file));

            // The same attributes-only access is raised once the scope is AllAccess.
            _monitor.Arm(new List<string> { file }, MonitorMode.AlertOnly, TriggerScope.AllAccess, new List<string>());
            Access("attributes", file);
            Assert.Equal(0x80u, NextEvent().AccessMask);
        }

        [Fact]
        public void Allowlist_IgnoresTheListedProcessOnly()
        {
            string file = _scratch.File("decoy.txt");
            string otherTool = Path.Combine(_scratch.Root, "OtherTool.exe");
            File.Copy(AuditTool, otherTool);
            // The allowlist entry matches the tool's file name regardless of case.
            _monitor.Arm(new List<string> { file }, MonitorMode.AlertOnly, TriggerScope.ContentAndModify, new List<string> { "audittool.EXE" });

            Access("read", file);
            // The copy runs the same code, so only its file name differs from the listed tool.
            Access("read", file, otherTool);

            // The first event comes from the copy, which shows that the listed tool's earlier read
            // raised nothing. The empty queue confirms no later event arrived.
            Assert.Equal(otherTool, NextEvent().ProcessName);
            Assert.Equal(0, _events.Count);
        }

        [Fact]
        public void PersistentBlockMode_BlocksOnceAndConfirms()
        {
            string file = _scratch.File("decoy.txt");
            _monitor.Arm(new List<string> { file }, MonitorMode.WfpPersistentBlock, TriggerScope.ContentAndModify, new List<string>());

            Access("write", file);
            FileAccessEvent blocked = NextEvent();
            Assert.True(blocked.NetworkBlockAttempted);
            Assert.True(blocked.NetworkBlockConfirmed, blocked.StatusMessage);
            // A write requests 0x00120116. Only bits 0x2 and 0x4 of that request reach the event,
            // which gives 0x6.
            Assert.Equal(0x6u, blocked.AccessMask);
            // After this single block, the status counts four persistent filters.
            Assert.Equal(4, _wfp.GetStatus().PersistentFilterCount);

            Access("read", file);
            FileAccessEvent later;
            // Once the block is in place, a further access raises no event within two seconds.
            Assert.False(_events.TryTake(out later, 2000));
        }

        [Fact]
        public void Disarm_KeepsADeletedFileInTheJournalUntilArchived()
        {
            string kept = _scratch.File("kept.txt");
            string deleted = _scratch.File("deleted.txt");
            _monitor.Arm(new List<string> { kept, deleted }, MonitorMode.AlertOnly, TriggerScope.ContentAndModify, new List<string>());

            Access("delete", deleted);
            // The delete requests 0x00110080 and is reported as 0x10000 alone.
            Assert.Equal(0x10000u, NextEvent().AccessMask);
            AuditRollbackResult rollback = _monitor.Disarm();

            // The deleted file's audit section cannot be put back. Disarm therefore reports
            // failure, with one file restored and one remaining.
            Assert.False(rollback.Success);
            Assert.Equal(1, rollback.FilesRestored);
            Assert.Equal(1, rollback.FilesRemaining);
            Assert.Contains(deleted, rollback.Warnings[0]);
            // The audit policy is still restored, even though a file remains unresolved.
            Assert.True(rollback.HasRemainingState && rollback.CanArchiveUnresolvedFiles && rollback.AuditPolicyRestored);
            // The journal keeps only the entry for the deleted file.
            Assert.Equal(deleted, AuditStateStore.Load().Files[0].FullPath);
            // While the journal still holds entries, Arm refuses to start.
            Assert.Throws<InvalidOperationException>(() => _monitor.Arm(new List<string> { kept }, MonitorMode.AlertOnly, TriggerScope.ContentAndModify, null));

            // Archiving moves the remaining entries into a file whose path it returns, and it
            // clears the pending state. The test then deletes that archive file.
            string archive = AuditStateStore.ArchiveUnresolvedFiles();
            Assert.False(AuditStateStore.HasPendingState());
            File.Delete(archive);
        }

        [Fact]
        public void RestorePersistedAuditState_WithoutJournalReportsNothingPending()
        {
            // This depends on every other test's Dispose having removed the journal.
            AuditRollbackResult result = FileAccessMonitor.RestorePersistedAuditState();
            Assert.False(result.HadPendingState);
            Assert.True(result.Success);
        }

        public void Dispose()
        {
            // The monitor is disposed first, before the journal and the firewall are cleared.
            _monitor.Dispose();
            // A test that fails midway can leave a journal behind, and that journal would make the
            // next test's Arm refuse.
            if (AuditStateStore.HasPendingState())
            {
                AuditStateStore.Delete();
            }
            // This removes any block left by the block-mode test, so later status checks start
            // from nothing.
            _wfp.RemoveAllBlocks();
            _wfp.Dispose();
            _scratch.Dispose();
        }
    }
}
