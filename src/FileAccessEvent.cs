/*
 * Carries the details of one access to a monitored file, together with the network-block outcome
 * that AlertForm displays.
 */
using System;

namespace DecoyBell
{
    internal sealed class FileAccessEvent
    {
        public DateTime Timestamp { get; set; }
        public string CanonicalFilePath { get; set; }
        public string MatchedObjectName { get; set; }
        public string ProcessName { get; set; }
        public ulong ProcessId { get; set; }
        public uint AccessMask { get; set; }
        public string AccessRightsText { get; set; }
        public bool NetworkBlockAttempted { get; set; }
        public bool NetworkBlockConfirmed { get; set; }
        public string StatusMessage { get; set; }
    }
}
