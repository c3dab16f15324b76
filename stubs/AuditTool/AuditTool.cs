/*
 * Stand-in for Windows file auditing, so DecoyBell can be tried and tested under Mono, where
 * nothing audits file access. It accesses a file as any program would, then does what Windows
 * does for that access: when File System success auditing is on and the file's audit section
 * (SACL) has a success entry for Everyone covering a right the access asked for, it writes event
 * 4663 to the Security event log, naming the audited rights, its own process id and its own path.
 *
 * Usage: mono AuditTool.exe read|write|append|delete|attributes FILE
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DecoyBell.Stubs
{
    internal static class AuditTool
    {
        private const string AuditSource = "Microsoft-Windows-Security-Auditing";

        /// <summary>
        /// The rights each kind of access opens the file with, as the Windows file API asks for
        /// them: generic read, generic write, append, delete, and read attributes.
        /// </summary>
        private static readonly Dictionary<string, uint> RequestedRights = new Dictionary<string, uint>
        {
            { "read", 0x00120089 },
            { "write", 0x00120116 },
            { "append", 0x00100004 },
            { "delete", 0x00110080 },
            { "attributes", 0x00000080 }
        };

        private static int Main(string[] args)
        {
            uint requested;
            if (args.Length != 2 || !RequestedRights.TryGetValue(args[0], out requested))
            {
                Console.Error.WriteLine("Usage: AuditTool.exe read|write|append|delete|attributes FILE");
                return 2;
            }

            string path = Path.GetFullPath(args[1]);
            // Read before the access, because after a delete there is nothing left to read.
            uint audited = requested & AuditedRights(path);

            switch (args[0])
            {
                case "read": File.ReadAllBytes(path); break;
                case "write": File.WriteAllText(path, "written by AuditTool\n"); break;
                case "append": File.AppendAllText(path, "appended by AuditTool\n"); break;
                case "delete": File.Delete(path); break;
                default: File.GetAttributes(path); break;
            }

            if (audited != 0 &&
                (NativeMethods.QueryFileSystemAuditPolicy() & NativeMethods.POLICY_AUDIT_EVENT_SUCCESS) != 0)
            {
                WriteAccessEvent(path, audited);
            }
            return 0;
        }

        /// <summary>
        /// The rights named by the success audit entries for Everyone that apply to the file.
        /// </summary>
        private static uint AuditedRights(string path)
        {
            RawSecurityDescriptor sd = new RawSecurityDescriptor(
                NativeMethods.GetFileSecurity(path, NativeMethods.SACL_SECURITY_INFORMATION), 0);
            uint rights = 0;
            if (sd.SystemAcl == null)
            {
                return rights;
            }
            foreach (GenericAce ace in sd.SystemAcl)
            {
                CommonAce entry = ace as CommonAce;
                if (entry != null && entry.AceType == AceType.SystemAudit &&
                    (entry.AceFlags & AceFlags.SuccessfulAccess) != 0 &&
                    (entry.AceFlags & AceFlags.InheritOnly) == 0 &&
                    entry.SecurityIdentifier.IsWellKnown(WellKnownSidType.WorldSid))
                {
                    rights |= (uint)entry.AccessMask;
                }
            }
            return rights;
        }

        /// <summary>
        /// Writes event 4663 with its thirteen fields in the order Windows uses.
        /// </summary>
        private static void WriteAccessEvent(string path, uint mask)
        {
            if (!EventLog.SourceExists(AuditSource))
            {
                EventLog.CreateEventSource(AuditSource, "Security");
            }

            string userSid;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Under Mono the token of an identity is the Unix user id.
                userSid = "S-1-22-1-" + identity.Token.ToInt64();
            }

            using (EventLog log = new EventLog("Security", ".", AuditSource))
            {
                log.WriteEvent(new EventInstance(4663, 12800, EventLogEntryType.SuccessAudit),
                    userSid, Environment.UserName, Environment.UserDomainName, "0x0",
                    "Security", "File", path, "0x0", AccessList(mask),
                    "0x" + mask.ToString("x"), "0x" + Process.GetCurrentProcess().Id.ToString("x"),
                    Assembly.GetEntryAssembly().Location, string.Empty);
            }
        }

        /// <summary>
        /// The message codes Windows writes for each right: %%4416 onwards for the file-specific
        /// rights and %%1537 onwards for the standard ones.
        /// </summary>
        private static string AccessList(uint mask)
        {
            StringBuilder list = new StringBuilder();
            for (int bit = 0; bit < 25; bit++)
            {
                if ((mask & (1u << bit)) == 0)
                {
                    continue;
                }
                int code = bit < 9 ? 4416 + bit : bit >= 16 && bit <= 20 ? 1537 + bit - 16 : bit == 24 ? 1542 : 0;
                if (code != 0)
                {
                    list.Append("%%").Append(code).Append(' ');
                }
            }
            return list.ToString().TrimEnd();
        }
    }
}
