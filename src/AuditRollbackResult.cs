/*
 * Reports the outcome of rolling back audit changes, with file counts, audit-policy status and
 * collected warnings.
 */
using System.Collections.Generic;

namespace DecoyBell
{
    internal sealed class AuditRollbackResult
    {
        public bool HadPendingState { get; set; }
        public bool HasRemainingState { get; set; }
        public int FilesRestored { get; set; }
        public int FilesRemaining { get; set; }
        public bool AuditPolicyRestored { get; set; }
        public bool AuditPolicyRemaining { get; set; }
        public bool CanArchiveUnresolvedFiles { get; set; }
        public List<string> Warnings { get; set; }

        /// <summary>
        /// True only when no journal state remains and no warnings were added; the counts play no
        /// part.
        /// </summary>
        public bool Success
        {
            get { return !HasRemainingState && Warnings.Count == 0; }
        }

        public AuditRollbackResult()
        {
            Warnings = new List<string>();
        }
    }
}
