/*
 * Network blocks through WfpFirewall and the WFP stand-in, and the command-line restore.
 */
using System;
using Xunit;

namespace DecoyBell.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test and calls Dispose after each one, so each test starts
    /// with its own firewall object and leaves no block behind.
    /// </summary>
    public class WfpFirewallTests : IDisposable
    {
        private readonly WfpFirewall _wfp = new WfpFirewall();

        [Fact]
        public void PersistentBlock_IsSeenByAnotherInstanceAndRemovedOnce()
        {
            // Passing true requests the persistent block; false requests the session block.
            _wfp.EnableNetworkBlock(true);
            // A second install over the first finds every object present and still succeeds.
            _wfp.EnableNetworkBlock(true);

            using (WfpFirewall other = new WfpFirewall())
            {
                WfpStatus status = other.GetStatus();
                Assert.True(status.PersistentFiltersPresent);
                // A fresh instance counts four persistent filters, so the block is visible beyond
                // the object that installed it.
                Assert.Equal(4, status.PersistentFilterCount);
                Assert.False(status.DynamicFiltersPresent);

                // Removal reports true only when something was removed, so the second call finds
                // nothing and returns false.
                Assert.True(other.RemoveAllBlocks());
                Assert.False(other.RemoveAllBlocks());
            }
            // The first instance sees the removal made through the other one.
            Assert.False(_wfp.GetStatus().IsAnyBlockActive);
        }

        [Fact]
        public void SessionBlock_IsOwnedUntilDisposed()
        {
            _wfp.EnableNetworkBlock(false);
            // A repeated session install still leaves four filters, not eight.
            _wfp.EnableNetworkBlock(false);

            WfpStatus owned = _wfp.GetStatus();
            Assert.True(owned.DynamicSessionOwnedByCurrentProcess);
            Assert.Equal(4, owned.DynamicFilterCount);
            Assert.False(owned.PersistentFiltersPresent);

            using (WfpFirewall other = new WfpFirewall())
            {
                WfpStatus seen = other.GetStatus();
                Assert.True(seen.DynamicFiltersPresent);
                // Another instance sees the session filters but is not their owner.
                Assert.False(seen.DynamicSessionOwnedByCurrentProcess);

                // Disposing the owning instance lifts its session filters.
                _wfp.Dispose();
                Assert.False(other.GetStatus().IsAnyBlockActive);
            }
        }

        [Fact]
        public void RestoreNetwork_WithNoRunningInstance_LiftsTheBlockDirectly()
        {
            _wfp.EnableNetworkBlock(true);

            // With no other instance running, RestoreNetwork removes the block itself.
            NetworkRestoreResult result = Program.RestoreNetwork();

            // The result message becomes the failure text if Success is false.
            Assert.True(result.Success, result.Message);
            Assert.True(result.RemovedAny);
            Assert.False(_wfp.GetStatus().IsAnyBlockActive);
        }

        public void Dispose()
        {
            // Leftover blocks are removed before disposal so that a failed test does not affect
            // the next one.
            _wfp.RemoveAllBlocks();
            _wfp.Dispose();
        }
    }
}
