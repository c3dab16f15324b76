/*
 * Installs and removes Windows Filtering Platform block filters that drop every non-loopback IPv4
 * and IPv6 connection in both directions. Each block is a provider, a sublayer and four filters,
 * all added in one transaction and then read back by key to confirm they exist. Persistent blocks
 * use flagged objects that outlive the engine handle, and they are removed by deleting them by
 * key. Session blocks are added through a dynamic session whose handle is kept in a field, so
 * closing that handle lifts them. GetStatus and RemoveAllBlocks find everything through fixed GUID
 * keys, and _sync serializes access to the session handle.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DecoyBell
{
    /// <summary>
    /// Owns at most one dynamic-session engine handle; every other engine handle is opened and
    /// closed within a single method call.
    /// </summary>
    internal sealed class WfpFirewall : IDisposable
    {
        /// <summary>
        /// Layer keys for the ALE connect (outbound) and receive/accept (inbound) authorization
        /// layers, one per IP version; each layer gets its own block filter.
        /// </summary>
        private static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        private static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        private static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new Guid("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
        private static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new Guid("a3b42c97-9f04-4672-b87e-cee9c483257f");
        /// <summary>
        /// Condition field tested by the single filter condition, used to exclude loopback traffic.
        /// </summary>
        private static readonly Guid FWPM_CONDITION_FLAGS = new Guid("632ce23b-5167-435c-86d7-e903684aa80c");

        /// <summary>
        /// Fixed keys for the persistent provider, sublayer and four filters; because they never
        /// change, status checks and removal can find objects left from an earlier run or boot.
        /// </summary>
        private static readonly Guid PersistentProviderKey = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E200");
        private static readonly Guid PersistentSubLayerKey = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E201");
        private static readonly Guid PersistentOutboundV4Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E210");
        private static readonly Guid PersistentOutboundV6Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E211");
        private static readonly Guid PersistentInboundV4Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E212");
        private static readonly Guid PersistentInboundV6Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E213");

        /// <summary>
        /// A separate key set for session blocks, so both kinds can coexist and be counted
        /// independently.
        /// </summary>
        private static readonly Guid DynamicProviderKey = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E300");
        private static readonly Guid DynamicSubLayerKey = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E301");
        private static readonly Guid DynamicOutboundV4Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E310");
        private static readonly Guid DynamicOutboundV6Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E311");
        private static readonly Guid DynamicInboundV4Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E312");
        private static readonly Guid DynamicInboundV6Key = new Guid("2EBE49C0-57D8-4C5B-88FC-41E24C89E313");

        /// <summary>
        /// Passed as the authentication service so the engine picks its default.
        /// </summary>
        private const uint RPC_C_AUTHN_DEFAULT = 0xFFFFFFFF;
        /// <summary>
        /// Objects added through a session opened with this flag are deleted by the engine when
        /// that session's handle is closed.
        /// </summary>
        private const uint FWPM_SESSION_FLAG_DYNAMIC = 0x00000001;
        private const uint FWPM_PROVIDER_FLAG_PERSISTENT = 0x00000001;
        private const uint FWPM_SUBLAYER_FLAG_PERSISTENT = 0x00000001;
        private const uint FWPM_FILTER_FLAG_PERSISTENT = 0x00000001;
        /// <summary>
        /// Weight type with no value, which leaves the filter weight to the engine.
        /// </summary>
        private const uint FWP_EMPTY = 0;
        private const uint FWP_UINT32 = 3;
        /// <summary>
        /// Match type that holds when none of the given flag bits are set; paired with the loopback
        /// flag, it matches only non-loopback traffic.
        /// </summary>
        private const uint FWP_MATCH_FLAGS_NONE_SET = 8;
        private const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 1;
        private const uint FWP_ACTION_BLOCK = 0x00001001;
        private const uint ERROR_SUCCESS = 0;
        /// <summary>
        /// The count and removal loops treat the not-found codes as nothing to do, and
        /// already-exists lets a repeated install succeed.
        /// </summary>
        private const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;
        private const uint FWP_E_PROVIDER_NOT_FOUND = 0x80320005;
        private const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;
        private const uint FWP_E_ALREADY_EXISTS = 0x80320009;

        /// <summary>
        /// Managed mirrors of the native WFP structures; field order and types must match the
        /// native layout exactly because they are marshaled by value or through pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_DISPLAY_DATA0
        {
            public string name;
            public string description;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_SESSION0
        {
            public Guid sessionKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public uint txnWaitTimeoutInMSec;
            public uint processId;
            public IntPtr sid;
            public IntPtr username;
            /// <summary>
            /// An int matches the size of the native BOOL.
            /// </summary>
            public int kernelMode;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_PROVIDER0
        {
            public Guid providerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public FWP_BYTE_BLOB providerData;
            public string serviceName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_SUBLAYER0
        {
            public Guid subLayerKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            /// <summary>
            /// A pointer to a GUID rather than an inline GUID; InstallBlockFilters fills it with
            /// the address of a pinned copy of the provider key.
            /// </summary>
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public ushort weight;
        }

        /// <summary>
        /// All fields sit at offset 0 to emulate the native value union, and the IntPtr member
        /// sizes it to a pointer in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FWP_VALUE_UNION
        {
            [FieldOffset(0)] public byte uint8;
            [FieldOffset(0)] public ushort uint16;
            [FieldOffset(0)] public uint uint32;
            [FieldOffset(0)] public IntPtr ptr;
        }

        /// <summary>
        /// Only FWP_EMPTY and FWP_UINT32 values are ever written into this.
        /// </summary>
        private struct FWP_VALUE0
        {
            public uint type;
            public FWP_VALUE_UNION value;
        }

        private struct FWPM_FILTER_CONDITION0
        {
            public Guid fieldKey;
            public uint matchType;
            public FWP_VALUE0 conditionValue;
        }

        private struct FWP_BYTE_BLOB
        {
            public uint size;
            public IntPtr data;
        }

        /// <summary>
        /// Only the type is set; filterType is left at its default.
        /// </summary>
        private struct FWPM_ACTION0
        {
            public uint type;
            public Guid filterType;
        }

        /// <summary>
        /// The overlaid ulong and Guid give this union the 16-byte size of its widest member; it is
        /// never written.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FWPM_FILTER_CONTEXT0
        {
            [FieldOffset(0)] public ulong rawContext;
            [FieldOffset(0)] public Guid providerContextKey;
        }

        /// <summary>
        /// Unicode charset marshals the display strings as wide-character pointers; filterId and
        /// effectiveWeight stay at their defaults when adding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FWPM_FILTER0
        {
            public Guid filterKey;
            public FWPM_DISPLAY_DATA0 displayData;
            public uint flags;
            public IntPtr providerKey;
            public FWP_BYTE_BLOB providerData;
            public Guid layerKey;
            public Guid subLayerKey;
            public FWP_VALUE0 weight;
            public uint numFilterConditions;
            public IntPtr filterCondition;
            public FWPM_ACTION0 action;
            public FWPM_FILTER_CONTEXT0 context;
            public IntPtr reserved;
            public ulong filterId;
            public FWP_VALUE0 effectiveWeight;
        }

        /// <summary>
        /// Overload taking IntPtr.Zero for the session, which opens a default, non-dynamic session.
        /// </summary>
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, IntPtr session, out IntPtr engineHandle);
        /// <summary>
        /// Overload that passes a session structure, used only to request a dynamic session.
        /// </summary>
        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmEngineOpen0(string serverName, uint authnService, IntPtr authIdentity, ref FWPM_SESSION0 session, out IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmEngineClose0(IntPtr engineHandle);

        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionBegin0(IntPtr engineHandle, uint flags);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionCommit0(IntPtr engineHandle);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmTransactionAbort0(IntPtr engineHandle);

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmProviderAdd0(IntPtr engineHandle, ref FWPM_PROVIDER0 provider, IntPtr sd);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmProviderDeleteByKey0(IntPtr engineHandle, ref Guid key);

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmSubLayerAdd0(IntPtr engineHandle, ref FWPM_SUBLAYER0 subLayer, IntPtr sd);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmSubLayerDeleteByKey0(IntPtr engineHandle, ref Guid key);

        [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
        private static extern uint FwpmFilterAdd0(IntPtr engineHandle, ref FWPM_FILTER0 filter, IntPtr sd, out ulong id);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterGetByKey0(IntPtr engineHandle, ref Guid key, out IntPtr filter);
        [DllImport("fwpuclnt.dll")]
        private static extern uint FwpmFilterDeleteByKey0(IntPtr engineHandle, ref Guid key);
        /// <summary>
        /// Releases memory the engine allocated for a returned object, such as the filter from
        /// FwpmFilterGetByKey0.
        /// </summary>
        [DllImport("fwpuclnt.dll")]
        private static extern void FwpmFreeMemory0(ref IntPtr p);

        /// <summary>
        /// Guards _dynamicEngineHandle, which EnableDynamicBlock, GetStatus, RemoveAllBlocks and
        /// Dispose read or change, possibly from different threads.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Non-zero only while this instance holds an open dynamic session whose filters are in
        /// force.
        /// </summary>
        private IntPtr _dynamicEngineHandle = IntPtr.Zero;

        /// <summary>
        /// Opens and at once closes a default session to check that the filtering engine is
        /// reachable, and throws with the formatted error code if it is not.
        /// </summary>
        public static void AssertEngineAvailable()
        {
            IntPtr engine;
            uint rc = FwpmEngineOpen0(null, RPC_C_AUTHN_DEFAULT, IntPtr.Zero, IntPtr.Zero, out engine);
            if (rc != ERROR_SUCCESS)
                throw new InvalidOperationException(FormatWfpError(
                    "Windows Filtering Platform (Base Filtering Engine) is unavailable", rc));
            FwpmEngineClose0(engine);
        }

        /// <summary>
        /// Reports which of the eight known filter keys exist in the engine, plus whether this
        /// instance holds the dynamic session.
        /// </summary>
        public WfpStatus GetStatus()
        {
            var status = new WfpStatus();
            lock (_sync)
            {
                // Reflects only this instance's handle, while the dynamic count below is read from
                // the engine separately.
                status.DynamicSessionOwnedByCurrentProcess = _dynamicEngineHandle != IntPtr.Zero;
            }

            // A fresh default-session handle is used for the queries, so the dynamic handle is
            // never used outside its lock.
            IntPtr engine;
            uint rc = FwpmEngineOpen0(null, RPC_C_AUTHN_DEFAULT, IntPtr.Zero, IntPtr.Zero, out engine);
            if (rc != ERROR_SUCCESS)
                throw new InvalidOperationException(FormatWfpError("Failed to query WFP engine", rc));

            try
            {
                Guid[] persistentKeys = new Guid[] {
                    PersistentOutboundV4Key, PersistentOutboundV6Key,
                    PersistentInboundV4Key, PersistentInboundV6Key
                };
                // Each count runs from 0 to 4; for example, if only the two outbound persistent
                // filters are present, PersistentFilterCount is 2 and PersistentFiltersPresent is
                // true.
                int persistentCount = CountPresentFilters(engine, persistentKeys);
                status.PersistentFilterCount = persistentCount;
                status.PersistentFiltersPresent = persistentCount > 0;

                Guid[] dynamicKeys = new Guid[] {
                    DynamicOutboundV4Key, DynamicOutboundV6Key,
                    DynamicInboundV4Key, DynamicInboundV6Key
                };
                int dynamicCount = CountPresentFilters(engine, dynamicKeys);
                status.DynamicFilterCount = dynamicCount;
                status.DynamicFiltersPresent = dynamicCount > 0;
            }
            finally
            {
                FwpmEngineClose0(engine);
            }

            return status;
        }

        /// <summary>
        /// Looks up each key and counts the successes; a missing filter is skipped and any other
        /// failure throws, so a partial count is never returned.
        /// </summary>
        private static int CountPresentFilters(IntPtr engine, Guid[] keys)
        {
            int count = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                Guid key = keys[i];
                IntPtr filter;
                uint rc = FwpmFilterGetByKey0(engine, ref key, out filter);
                if (rc == ERROR_SUCCESS)
                {
                    count++;
                    // The engine allocates the returned filter, so it is freed here to avoid one
                    // leaked allocation per key.
                    if (filter != IntPtr.Zero)
                        FwpmFreeMemory0(ref filter);
                }
                else if (rc != FWP_E_FILTER_NOT_FOUND)
                {
                    throw new InvalidOperationException(FormatWfpError(
                        "Failed to inspect DecoyBell WFP filter", rc));
                }
            }
            return count;
        }

        /// <summary>
        /// Chooses the persistent path, whose filters outlive the process and reboots, or the
        /// session path, whose filters last only as long as the kept handle.
        /// </summary>
        public void EnableNetworkBlock(bool persistent)
        {
            if (persistent)
            {
                EnablePersistentBlock();
                return;
            }

            EnableDynamicBlock();
        }

        /// <summary>
        /// Uses a short-lived default session; the persistent flags set in InstallBlockFilters keep
        /// the objects after this handle closes.
        /// </summary>
        private void EnablePersistentBlock()
        {
            IntPtr engine;
            uint rc = FwpmEngineOpen0(null, RPC_C_AUTHN_DEFAULT, IntPtr.Zero, IntPtr.Zero, out engine);
            if (rc != ERROR_SUCCESS)
                throw new InvalidOperationException(FormatWfpError("FwpmEngineOpen0 failed", rc));

            try
            {
                InstallBlockFilters(
                    engine,
                    persistent: true,
                    providerKey: PersistentProviderKey,
                    subLayerKey: PersistentSubLayerKey,
                    outboundV4Key: PersistentOutboundV4Key,
                    outboundV6Key: PersistentOutboundV6Key,
                    inboundV4Key: PersistentInboundV4Key,
                    inboundV6Key: PersistentInboundV6Key);
                // Reads each filter back after commit, so success means all four are really in the
                // engine; a missing one throws.
                VerifyFiltersInstalled(
                    engine,
                    PersistentOutboundV4Key,
                    PersistentOutboundV6Key,
                    PersistentInboundV4Key,
                    PersistentInboundV6Key);
            }
            finally
            {
                FwpmEngineClose0(engine);
            }
        }

        /// <summary>
        /// Installs the session block and keeps its engine handle open, since closing that handle
        /// is what removes these filters.
        /// </summary>
        private void EnableDynamicBlock()
        {
            // Held across the whole install, so two concurrent calls cannot each open a session
            // and add the same keys.
            lock (_sync)
            {
                // If this instance is already blocking, a second call does nothing rather than
                // open another session.
                if (_dynamicEngineHandle != IntPtr.Zero)
                    return;

                FWPM_SESSION0 session = new FWPM_SESSION0();
                session.displayData.name = "DecoyBell Dynamic Block Session";
                session.displayData.description = "Auto-reverts when DecoyBell exits or restores.";
                // Marks the session dynamic, so every object added through it disappears when the
                // handle closes or the process ends.
                session.flags = FWPM_SESSION_FLAG_DYNAMIC;

                IntPtr engine;
                uint sessionRc = FwpmEngineOpen0(null, RPC_C_AUTHN_DEFAULT, IntPtr.Zero, ref session, out engine);
                if (sessionRc != ERROR_SUCCESS)
                    throw new InvalidOperationException(FormatWfpError("FwpmEngineOpen0 (dynamic) failed", sessionRc));

                try
                {
                    InstallBlockFilters(
                        engine,
                        persistent: false,
                        providerKey: DynamicProviderKey,
                        subLayerKey: DynamicSubLayerKey,
                        outboundV4Key: DynamicOutboundV4Key,
                        outboundV6Key: DynamicOutboundV6Key,
                        inboundV4Key: DynamicInboundV4Key,
                        inboundV6Key: DynamicInboundV6Key);
                    VerifyFiltersInstalled(
                        engine,
                        DynamicOutboundV4Key,
                        DynamicOutboundV6Key,
                        DynamicInboundV4Key,
                        DynamicInboundV6Key);
                    // Stored only after both install and verification succeed, so a non-zero
                    // handle always means the filters were confirmed.
                    _dynamicEngineHandle = engine;
                }
                catch
                {
                    // Closing the dynamic session on failure discards anything it added, leaving
                    // no partial block.
                    FwpmEngineClose0(engine);
                    throw;
                }
            }
        }

        /// <summary>
        /// Lifts both kinds of block and returns true if anything was removed, or false when
        /// nothing was installed.
        /// </summary>
        public bool RemoveAllBlocks()
        {
            bool removedAny = false;

            lock (_sync)
            {
                // Closing the kept dynamic handle removes the session filters, provider and
                // sublayer; this happens before the persistent deletion below, so it still holds
                // if that part throws.
                if (_dynamicEngineHandle != IntPtr.Zero)
                {
                    FwpmEngineClose0(_dynamicEngineHandle);
                    _dynamicEngineHandle = IntPtr.Zero;
                    removedAny = true;
                }
            }

            IntPtr engine;
            // Persistent objects are removed through a new default session, separate from the
            // dynamic one.
            uint openRc = FwpmEngineOpen0(null, RPC_C_AUTHN_DEFAULT, IntPtr.Zero, IntPtr.Zero, out engine);
            if (openRc != ERROR_SUCCESS)
                throw new InvalidOperationException(FormatWfpError("FwpmEngineOpen0 failed during restore", openRc));

            try
            {
                // The deletions run in one transaction, so a failure part-way aborts them all and
                // leaves the persistent block intact.
                uint beginRc = FwpmTransactionBegin0(engine, 0);
                if (beginRc != ERROR_SUCCESS)
                    throw new InvalidOperationException(FormatWfpError("FwpmTransactionBegin0 failed", beginRc));

                bool committed = false;

                try
                {
                    // Filters go first because they refer to the sublayer and provider that are
                    // deleted after them.
                    Guid[] persistentFilterKeys = new Guid[]
                    {
                        PersistentOutboundV4Key,
                        PersistentOutboundV6Key,
                        PersistentInboundV4Key,
                        PersistentInboundV6Key
                    };
                    for (int i = 0; i < persistentFilterKeys.Length; i++)
                    {
                        Guid key = persistentFilterKeys[i];
                        uint deleteRc = FwpmFilterDeleteByKey0(engine, ref key);
                        if (deleteRc == ERROR_SUCCESS)
                        {
                            removedAny = true;
                            continue;
                        }

                        // A filter that is already gone counts as done; any other error aborts the
                        // transaction through the finally below.
                        if (deleteRc != FWP_E_FILTER_NOT_FOUND)
                            throw new InvalidOperationException(FormatWfpError("FwpmFilterDeleteByKey0 failed", deleteRc));
                    }

                    // The sublayer and then the provider are deleted, each tolerating its own
                    // not-found code, so a partly removed earlier block is still cleaned up.
                    Guid subLayerKey = PersistentSubLayerKey;
                    uint subLayerRc = FwpmSubLayerDeleteByKey0(engine, ref subLayerKey);
                    if (subLayerRc == ERROR_SUCCESS)
                        removedAny = true;
                    else if (subLayerRc != FWP_E_SUBLAYER_NOT_FOUND)
                        throw new InvalidOperationException(FormatWfpError("FwpmSubLayerDeleteByKey0 failed", subLayerRc));

                    Guid providerKey = PersistentProviderKey;
                    uint providerRc = FwpmProviderDeleteByKey0(engine, ref providerKey);
                    if (providerRc == ERROR_SUCCESS)
                        removedAny = true;
                    else if (providerRc != FWP_E_PROVIDER_NOT_FOUND)
                        throw new InvalidOperationException(FormatWfpError("FwpmProviderDeleteByKey0 failed", providerRc));

                    // The deletions take effect only if this commit succeeds; a failure throws and
                    // the finally aborts the transaction.
                    uint commitRc = FwpmTransactionCommit0(engine);
                    if (commitRc != ERROR_SUCCESS)
                        throw new InvalidOperationException(FormatWfpError("FwpmTransactionCommit0 failed", commitRc));

                    committed = true;
                }
                finally
                {
                    // Reached with committed false on any exception, including a failed commit, so
                    // the transaction is never left open on the handle.
                    if (!committed)
                        FwpmTransactionAbort0(engine);
                }
            }
            finally
            {
                FwpmEngineClose0(engine);
            }

            // Example: a persistent block with all four filters gives true, and a second call
            // right after finds only not-found codes and gives false.
            return removedAny;
        }

        /// <summary>
        /// Adds a provider, a sublayer and four block filters in one transaction on the given
        /// handle; the flags and the handle's session decide whether they are persistent or
        /// session-bound.
        /// </summary>
        private static void InstallBlockFilters(
            IntPtr engine,
            bool persistent,
            Guid providerKey,
            Guid subLayerKey,
            Guid outboundV4Key,
            Guid outboundV6Key,
            Guid inboundV4Key,
            Guid inboundV6Key)
        {
            uint rc = FwpmTransactionBegin0(engine, 0);
            if (rc != ERROR_SUCCESS)
                throw new InvalidOperationException(FormatWfpError("FwpmTransactionBegin0 failed", rc));

            bool committed = false;

            // The provider key is pinned as a 16-byte array in native GUID byte order, because the
            // sublayer and filters take a pointer to it that must not move during the native
            // calls.
            GCHandle providerKeyGCHandle = GCHandle.Alloc(providerKey.ToByteArray(), GCHandleType.Pinned);
            // Left at its default until allocated, so the finally block can tell whether it needs
            // freeing.
            GCHandle loopbackConditionGCHandle = default(GCHandle);

            try
            {
                FWPM_PROVIDER0 provider = new FWPM_PROVIDER0();
                provider.providerKey = providerKey;
                provider.displayData.name = "DecoyBell Network Isolation";
                provider.displayData.description = "Blocks host network traffic when a monitored file is accessed.";
                // The same persistent choice is applied to the provider, the sublayer and every
                // filter.
                provider.flags = persistent ? FWPM_PROVIDER_FLAG_PERSISTENT : 0;

                uint providerRc = FwpmProviderAdd0(engine, ref provider, IntPtr.Zero);
                // An existing provider with this key is accepted, so installing again over a
                // persistent block succeeds instead of failing.
                if (providerRc != ERROR_SUCCESS && providerRc != FWP_E_ALREADY_EXISTS)
                    throw new InvalidOperationException(FormatWfpError("FwpmProviderAdd0 failed", providerRc));

                FWPM_SUBLAYER0 subLayer = new FWPM_SUBLAYER0();
                subLayer.subLayerKey = subLayerKey;
                subLayer.displayData.name = "DecoyBell Block Sublayer";
                subLayer.displayData.description = "High-priority sublayer for DecoyBell network isolation.";
                subLayer.flags = persistent ? FWPM_SUBLAYER_FLAG_PERSISTENT : 0;
                subLayer.providerKey = providerKeyGCHandle.AddrOfPinnedObject();
                // 0xFFFF is the largest ushort, giving this sublayer the highest possible weight
                // among sublayers.
                subLayer.weight = 0xFFFF;

                uint subLayerRc = FwpmSubLayerAdd0(engine, ref subLayer, IntPtr.Zero);
                if (subLayerRc != ERROR_SUCCESS && subLayerRc != FWP_E_ALREADY_EXISTS)
                    throw new InvalidOperationException(FormatWfpError("FwpmSubLayerAdd0 failed", subLayerRc));

                // The one condition requires the loopback bit to be clear in the flags field, so
                // localhost traffic still passes while everything else is blocked.
                FWPM_FILTER_CONDITION0[] conditions = new FWPM_FILTER_CONDITION0[1];
                conditions[0].fieldKey = FWPM_CONDITION_FLAGS;
                conditions[0].matchType = FWP_MATCH_FLAGS_NONE_SET;
                conditions[0].conditionValue.type = FWP_UINT32;
                conditions[0].conditionValue.value.uint32 = FWP_CONDITION_FLAG_IS_LOOPBACK;

                // Pinned so the condition array, shared by all four filters, stays at one address
                // until every FwpmFilterAdd0 call returns.
                loopbackConditionGCHandle = GCHandle.Alloc(conditions, GCHandleType.Pinned);
                IntPtr loopbackConditionPtr = loopbackConditionGCHandle.AddrOfPinnedObject();
                IntPtr providerKeyPtr = providerKeyGCHandle.AddrOfPinnedObject();

                // Outbound and inbound layers for IPv4 and IPv6 each need their own filter for the
                // block to cover all directions and versions.
                AddSingleBlockFilter(engine, persistent, outboundV4Key, FWPM_LAYER_ALE_AUTH_CONNECT_V4, subLayerKey, providerKeyPtr, loopbackConditionPtr, "DecoyBell Block Outbound IPv4");
                AddSingleBlockFilter(engine, persistent, outboundV6Key, FWPM_LAYER_ALE_AUTH_CONNECT_V6, subLayerKey, providerKeyPtr, loopbackConditionPtr, "DecoyBell Block Outbound IPv6");
                AddSingleBlockFilter(engine, persistent, inboundV4Key, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4, subLayerKey, providerKeyPtr, loopbackConditionPtr, "DecoyBell Block Inbound IPv4");
                AddSingleBlockFilter(engine, persistent, inboundV6Key, FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6, subLayerKey, providerKeyPtr, loopbackConditionPtr, "DecoyBell Block Inbound IPv6");

                // Nothing added in this transaction takes effect until commit; an earlier throw
                // skips the commit, and the finally aborts.
                uint commitRc = FwpmTransactionCommit0(engine);
                if (commitRc != ERROR_SUCCESS)
                    throw new InvalidOperationException(FormatWfpError("FwpmTransactionCommit0 failed", commitRc));

                committed = true;
            }
            finally
            {
                // The abort runs before the handles are freed, and freeing happens on every path,
                // so pinned memory never outlives the call.
                if (!committed)
                    FwpmTransactionAbort0(engine);

                if (loopbackConditionGCHandle.IsAllocated)
                    loopbackConditionGCHandle.Free();

                if (providerKeyGCHandle.IsAllocated)
                    providerKeyGCHandle.Free();
            }
        }

        /// <summary>
        /// Builds and adds one block filter on the given layer with the shared loopback condition;
        /// an existing filter with the same key is accepted.
        /// </summary>
        private static void AddSingleBlockFilter(
            IntPtr engine,
            bool persistent,
            Guid filterKey,
            Guid layerKey,
            Guid subLayerKey,
            IntPtr providerKeyPtr,
            IntPtr conditionPtr,
            string displayName)
        {
            FWPM_FILTER0 filter = new FWPM_FILTER0();
            filter.filterKey = filterKey;
            filter.displayData.name = displayName;
            filter.displayData.description = "Blocks all non-loopback network traffic until DecoyBell restores access.";
            // Persistent filters survive reboots; without the flag, a filter lasts as long as the
            // session of the engine handle.
            filter.flags = persistent ? FWPM_FILTER_FLAG_PERSISTENT : 0;
            filter.providerKey = providerKeyPtr;
            filter.layerKey = layerKey;
            filter.subLayerKey = subLayerKey;
            // An empty weight lets the engine assign the filter's weight within the sublayer.
            filter.weight.type = FWP_EMPTY;
            filter.numFilterConditions = 1;
            filter.filterCondition = conditionPtr;
            filter.action.type = FWP_ACTION_BLOCK;

            ulong id;
            uint rc = FwpmFilterAdd0(engine, ref filter, IntPtr.Zero, out id);
            if (rc != ERROR_SUCCESS && rc != FWP_E_ALREADY_EXISTS)
                throw new InvalidOperationException(FormatWfpError("FwpmFilterAdd0 failed (" + displayName + ")", rc));
        }

        /// <summary>
        /// Confirms after commit that each key can be fetched from the engine, throwing on the
        /// first one that cannot.
        /// </summary>
        private static void VerifyFiltersInstalled(IntPtr engine, params Guid[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                Guid key = keys[i];
                IntPtr filter;
                uint rc = FwpmFilterGetByKey0(engine, ref key, out filter);
                if (rc != ERROR_SUCCESS)
                    throw new InvalidOperationException(FormatWfpError("WFP filter verification failed after commit", rc));
                if (filter != IntPtr.Zero)
                    FwpmFreeMemory0(ref filter);
            }
        }

        /// <summary>
        /// Combines the context, the hex code and the system message; for example, "FwpmFilterAdd0
        /// failed" with code 0x80320009 gives "FwpmFilterAdd0 failed (0x80320009: …)", with the
        /// system text in place of the dots.
        /// </summary>
        private static string FormatWfpError(string message, uint errorCode)
        {
            // The uint is cast to int because Win32Exception takes an int, so codes at or above
            // 0x80000000 are passed as negative values.
            string detail = new Win32Exception((int)errorCode).Message;
            // X8 pads the hex code to eight digits.
            return string.Format("{0} (0x{1:X8}: {2})", message, errorCode, detail);
        }

        /// <summary>
        /// Closes the dynamic session, which lifts any session block; persistent filters are left
        /// in place.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_dynamicEngineHandle != IntPtr.Zero)
                {
                    FwpmEngineClose0(_dynamicEngineHandle);
                    _dynamicEngineHandle = IntPtr.Zero;
                }
            }
        }
    }
}
