/*
 * Enumerations for trigger scope, response mode (persistent block, session block or alert only)
 * and shield state.
 */
namespace DecoyBell
{
    internal enum TriggerScope
    {
        ContentAndModify,
        AllAccess
    }

    internal enum MonitorMode
    {
        WfpPersistentBlock,
        WfpSessionBlock,
        AlertOnly
    }

    internal enum ShieldState
    {
        Idle,
        Armed,
        Blocked
    }
}
