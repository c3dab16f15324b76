/*
 * Plain records for the network block: WfpStatus holds filter presence and counts and
 * dynamic-session ownership, and NetworkRestoreResult reports a restore's outcome.
 */
namespace DecoyBell
{
    internal sealed class WfpStatus
    {
        public bool PersistentFiltersPresent { get; set; }
        public int PersistentFilterCount { get; set; }
        public bool DynamicFiltersPresent { get; set; }
        public int DynamicFilterCount { get; set; }
        public bool DynamicSessionOwnedByCurrentProcess { get; set; }
        /// <summary>
        /// True when any of the three flags is set. The counts are not consulted.
        /// </summary>
        public bool IsAnyBlockActive
        {
            get
            {
                return PersistentFiltersPresent || DynamicFiltersPresent || DynamicSessionOwnedByCurrentProcess;
            }
        }
    }

    internal sealed class NetworkRestoreResult
    {
        public bool Success { get; set; }
        public bool RemovedAny { get; set; }
        public bool DynamicBlockRemainingInOtherProcess { get; set; }
        public string Message { get; set; }
    }
}
