/*
 * Settings, the recovery journal and the folder checks, through the program's own classes and the
 * Windows security stand-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using Xunit;

namespace DecoyBell.Tests
{
    /// <summary>
    /// Each test works under its own scratch folder. The stores are called through their Internal
    /// methods, which take the folder and the file path explicitly.
    /// </summary>
    public class SecureStoreTests : IDisposable
    {
        private readonly Scratch _scratch = new Scratch();
        private readonly string _dataDir;

        public SecureStoreTests()
        {
            // Left for SaveJsonAtomic to create, as it creates the real program data folder.
            _dataDir = Path.Combine(_scratch.Root, "FileMon");
        }

        /// <summary>
        /// This parses the SDDL, converts it to binary form and writes only the sections named in
        /// information. A DACL-only write therefore leaves the owner and the audit section as they
        /// were.
        /// </summary>
        private static void SetSecurity(string path, uint information, string sddl)
        {
            RawSecurityDescriptor sd = new RawSecurityDescriptor(sddl);
            byte[] binary = new byte[sd.BinaryLength];
            sd.GetBinaryForm(binary, 0);
            NativeMethods.SetFileSecurity(path, information, binary);
        }

        private static RawSecurityDescriptor ReadSecurity(string path)
        {
            // Only the owner and the DACL are read, because those are what the admin-only checks
            // inspect.
            return new RawSecurityDescriptor(NativeMethods.GetFileSecurity(path,
                NativeMethods.OWNER_SECURITY_INFORMATION | NativeMethods.DACL_SECURITY_INFORMATION), 0);
        }

        [Fact]
        public void Settings_SaveAdminOnlyAndLoadBack()
        {
            string file = Path.Combine(_dataDir, "settings.json");
            // The monitored list covers each cleanup case. The first path is trimmed,
            // "/DATA/A.TXT" then duplicates it ignoring case and is dropped, and the empty entry
            // is dropped.
            AppSettings settings = new AppSettings
            {
                MonitoredFiles = new List<string> { " /data/a.txt", "/DATA/A.TXT", "", "/data/b.txt" },
                Mode = (int)MonitorMode.AlertOnly,
                Scope = (int)TriggerScope.AllAccess,
                AllowlistProcesses = new List<string> { "a.exe", "A.EXE " },
                AutoArmOnStartup = true
            };

            AppSettingsStore.SaveInternal(_dataDir, file, settings);
            AppSettings loaded = AppSettingsStore.LoadInternal(_dataDir, file);

            Assert.Equal(new[] { "/data/a.txt", "/data/b.txt" }, loaded.MonitoredFiles);
            Assert.Equal(MonitorMode.AlertOnly, loaded.GetMonitorMode());
            Assert.Equal(TriggerScope.AllAccess, loaded.GetTriggerScope());
            // "A.EXE " trims down to a case-insensitive duplicate of a.exe, so only one entry
            // survives.
            Assert.Equal(new[] { "a.exe" }, loaded.AllowlistProcesses);
            Assert.True(loaded.AutoArmOnStartup);
            // StartMinimizedToTray was never set, so it loads as false.
            Assert.False(loaded.StartMinimizedToTray);
            // Only settings.json is in the folder, so the atomic save left no temporary file
            // behind.
            Assert.Single(Directory.GetFiles(_dataDir));

            RawSecurityDescriptor folder = ReadSecurity(_dataDir);
            // The new folder's DACL is protected from inheritance, the folder is owned by
            // Administrators, and the DACL holds exactly two entries.
            Assert.True((folder.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0);
            Assert.Equal(SecureProgramDataStore.AdministratorsSid, folder.Owner);
            Assert.Equal(2, folder.DiscretionaryAcl.Count);
            // The saved file passes the same admin-only check that the loader applies.
            SecureProgramDataStore.AssertAdminOnlySecurity(ReadSecurity(file), "settings");
        }

        [Fact]
        public void Settings_UndefinedModeIsRefusedOnSaveAndLoad()
        {
            string file = Path.Combine(_dataDir, "settings.json");
            // Mode 7 is not a defined MonitorMode, so SaveInternal refuses it.
            Assert.Throws<InvalidDataException>(() => AppSettingsStore.SaveInternal(_dataDir, file, new AppSettings { Mode = 7 }));

            // SaveJsonAtomic writes the value without checking it, which lets the load-side check
            // be tested.
            SecureProgramDataStore.SaveJsonAtomic(_dataDir, file, new AppSettings { Mode = 7 });
            Assert.Throws<InvalidDataException>(() => AppSettingsStore.LoadInternal(_dataDir, file));
        }

        [Fact]
        public void Load_RefusesFolderOrFileThatIsNotAdminOnly()
        {
            string file = Path.Combine(_dataDir, "settings.json");
            AppSettingsStore.SaveInternal(_dataDir, file, new AppSettings());
            // A full-access entry for Everyone on the file is enough for load to refuse it.
            SetSecurity(file, NativeMethods.DACL_SECURITY_INFORMATION, "D:(A;;FA;;;BA)(A;;FA;;;WD)");
            Assert.Throws<UnauthorizedAccessException>(() => AppSettingsStore.LoadInternal(_dataDir, file));

            // A folder made the ordinary way lets everyone read it, so it is not trusted either.
            string plainDir = Path.Combine(_scratch.Root, "plain");
            Directory.CreateDirectory(plainDir);
            string plainFile = Path.Combine(plainDir, "settings.json");
            File.Copy(file, plainFile);
            // The plain folder is refused for both loading and saving.
            Assert.Throws<UnauthorizedAccessException>(() => AppSettingsStore.LoadInternal(plainDir, plainFile));
            Assert.Throws<UnauthorizedAccessException>(() => AppSettingsStore.SaveInternal(plainDir, plainFile, new AppSettings()));
        }

        [Fact]
        public void Journal_IsSavedLoadedAndArchived()
        {
            string file = Path.Combine(_dataDir, "state.json");
            // A descriptor without an audit section: empty SDDL, but a binary form to keep.
            RawSecurityDescriptor noAudit = new RawSecurityDescriptor("O:BA");
            byte[] binary = new byte[noAudit.BinaryLength];
            noAudit.GetBinaryForm(binary, 0);
            // ArmedUtc is only stored, so any string round-trips.
            PersistedAuditState state = new PersistedAuditState { EnabledFileSystemAudit = true, ArmedUtc = "now" };
            state.Files.Add(new FileAuditBackup
            {
                FullPath = "/data/a.txt",
                FileId = "1-2",
                OriginalSddl = string.Empty,
                OriginalBinaryBase64 = Convert.ToBase64String(binary),
                AppliedSddl = "S:(AU;SA;FA;;;WD)"
            });

            AuditStateStore.SaveInternal(_dataDir, file, state);
            PersistedAuditState loaded = AuditStateStore.LoadInternal(_dataDir, file);
            Assert.Equal("/data/a.txt", loaded.Files[0].FullPath);
            Assert.True(loaded.EnabledFileSystemAudit);

            // The policy flag must be resolved before the files can be archived away.
            Assert.Throws<InvalidOperationException>(() => AuditStateStore.ArchiveUnresolvedFilesInternal(_dataDir, file));
            state.EnabledFileSystemAudit = false;
            AuditStateStore.SaveInternal(_dataDir, file, state);
            // With the policy flag cleared, archiving succeeds, returns the archive's path and
            // removes the journal.
            string archive = AuditStateStore.ArchiveUnresolvedFilesInternal(_dataDir, file);
            Assert.False(File.Exists(file));
            // The archive reloads through the same checks as the journal itself.
            Assert.Equal("/data/a.txt", AuditStateStore.LoadInternal(_dataDir, archive).Files[0].FullPath);

            // OriginalSddl now claims an audit entry, but the saved binary form has none. Loading
            // refuses that mismatch.
            state.Files[0].OriginalSddl = "S:(AU;SA;FA;;;WD)";
            AuditStateStore.SaveInternal(_dataDir, file, state);
            Assert.Throws<InvalidDataException>(() => AuditStateStore.LoadInternal(_dataDir, file));
        }

        [Fact]
        public void AssertAdminOnlySecurity_AcceptsThePipeDescriptorAndRefusesOthers()
        {
            byte[] pipe = DecoyBellIpc.BuildAdminPipeSecurity().GetSecurityDescriptorBinaryForm();
            // The descriptor built for the pipe passes the same check as the data files.
            SecureProgramDataStore.AssertAdminOnlySecurity(new RawSecurityDescriptor(pipe, 0), "the pipe");
            // Deny entries and entries that only children inherit are no concern.
            SecureProgramDataStore.AssertAdminOnlySecurity(
                new RawSecurityDescriptor("O:SYD:(D;;FA;;;WD)(A;OICIIO;FA;;;WD)(A;;FA;;;BA)"), "deny");

            // A read-only grant to Everyone is already enough to be refused.
            Assert.Throws<UnauthorizedAccessException>(() => SecureProgramDataStore.AssertAdminOnlySecurity(
                new RawSecurityDescriptor("O:BAD:(A;;FA;;;BA)(A;;FR;;;WD)"), "everyone"));
            // An owner of Everyone is refused even though the DACL grants access only to
            // Administrators.
            Assert.Throws<UnauthorizedAccessException>(() => SecureProgramDataStore.AssertAdminOnlySecurity(
                new RawSecurityDescriptor("O:WDD:(A;;FA;;;BA)"), "owner"));
            // A descriptor with no DACL at all is refused.
            Assert.Throws<UnauthorizedAccessException>(() => SecureProgramDataStore.AssertAdminOnlySecurity(
                new RawSecurityDescriptor("O:BA"), "no DACL"));
        }

        [Fact]
        public void IsModifiableByNonAdmin_ReportsWritableOrForeignOwnedPaths()
        {
            string concern;
            string protectedDir = Path.Combine(_scratch.Root, "protected");
            Directory.CreateDirectory(protectedDir);
            // With mode 0755 only the owner may write, so the folder is not reported.
            Scratch.Shell("chmod 0755 " + protectedDir);
            Assert.False(SecureProgramDataStore.IsModifiableByNonAdmin(protectedDir, true, false, out concern));

            string openDir = Path.Combine(_scratch.Root, "open");
            Directory.CreateDirectory(openDir);
            Scratch.Shell("chmod 0777 " + openDir);
            // Mode 0777 is reported, and the concern names the Everyone SID, S-1-1-0.
            Assert.True(SecureProgramDataStore.IsModifiableByNonAdmin(openDir, true, true, out concern));
            Assert.Contains("S-1-1-0", concern);

            string foreign = _scratch.File("foreign.exe");
            // The file is handed to uid 65534. The concern names that owner as S-1-22-1-65534, the
            // SID form used for Unix user ids.
            Scratch.Shell("chown 65534 " + foreign);
            Assert.True(SecureProgramDataStore.IsModifiableByNonAdmin(foreign, false, false, out concern));
            Assert.Contains("S-1-22-1-65534", concern);

            // Everyone may only add subfolders here.
            SetSecurity(protectedDir, NativeMethods.DACL_SECURITY_INFORMATION, "D:(A;;FA;;;BA)(A;;0x4;;;WD)");
            // With the third argument true, an Everyone entry granting only 0x4 is not reported.
            // With it false, the same entry is reported.
            Assert.False(SecureProgramDataStore.IsModifiableByNonAdmin(protectedDir, true, true, out concern));
            Assert.True(SecureProgramDataStore.IsModifiableByNonAdmin(protectedDir, true, false, out concern));
        }

        [Fact]
        public void ValidateStartupExecutablePath_RefusesExecutableInWorldWritableFolder()
        {
            string openDir = Path.Combine(_scratch.Root, "open");
            Directory.CreateDirectory(openDir);
            string exe = Path.Combine(openDir, "DecoyBell.exe");
            // The file's contents play no part in the check. The refusal comes from the folder and
            // names it.
            File.WriteAllText(exe, "MZ");
            Scratch.Shell("chmod 0777 " + openDir);

            UnauthorizedAccessException refused = Assert.Throws<UnauthorizedAccessException>(
                () => StartupTaskManager.ValidateStartupExecutablePath(exe));
            Assert.Contains(openDir, refused.Message);
        }

        [Fact]
        public void TaskXml_CommandAndSidsReadBack()
        {
            // The path contains a space and an ampersand, which the XML must escape, and it must
            // read back unchanged.
            const string exe = @"C:\Program Files\DecoyBell\DecoyBell & Co.exe";
            const string sid = "S-1-5-21-1-2-3-1001";
            string xml = StartupTaskManager.BuildTaskXml(exe, sid);

            Assert.Equal(exe, StartupTaskManager.ExtractCommandFromTaskXml(xml));
            string triggerSid, principalSid;
            // BuildTaskXml writes the same SID into both the trigger and the principal.
            StartupTaskManager.ExtractUserSidsFromTaskXml(xml, out triggerSid, out principalSid);
            Assert.Equal(sid, triggerSid);
            Assert.Equal(sid, principalSid);

            // Malformed XML yields nulls instead of an exception.
            Assert.Null(StartupTaskManager.ExtractCommandFromTaskXml("<Task><broken"));
            StartupTaskManager.ExtractUserSidsFromTaskXml("<Task><broken", out triggerSid, out principalSid);
            Assert.Null(triggerSid);
            Assert.Null(principalSid);
        }

        public void Dispose()
        {
            // Deleting the scratch root also removes the data folder that the tests created under
            // it.
            _scratch.Dispose();
        }
    }
}
