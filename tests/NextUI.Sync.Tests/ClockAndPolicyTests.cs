/*
 * Pins the hybrid logical clock's SyncVersion values, shown in the assertions as ticks, counter
 * and a node number, and the lifecycle trigger policies. With node 7 at a fixed instant, the first
 * two versions share the tick with counters 0 and 1. Observing (ticks+1000, 5, 9) gives
 * (ticks+1000, 6, 7): the larger tick, the remote counter plus one, and the clock's own node. A
 * later local version at the earlier wall time still compares above the observed one, and node 0
 * is rejected.
 */
using NextUI.Core.Sync;
using NextUI.Sync.Clock;
using NextUI.Sync.Engine;

namespace NextUI.Sync.Tests;

public class ClockAndPolicyTests
{
    [Fact]
    public void Clock_MintsRisingVersionsInOneTick_AndMovesPastObservedOnes()
    {
        var clock = new HybridLogicalSyncClock(7);
        var now = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        var first = clock.NextLocalVersion(now);
        var second = clock.NextLocalVersion(now);
        var remote = new SyncVersion(now.Ticks + 1000, 5, 9);
        var observed = clock.ObserveRemoteVersion(remote, now);
        var next = clock.NextLocalVersion(now);

        Assert.Equal(new SyncVersion(now.Ticks, 0, 7), first);
        Assert.Equal(new SyncVersion(now.Ticks, 1, 7), second);
        Assert.Equal(new SyncVersion(now.Ticks + 1000, 6, 7), observed);
        Assert.True(next.CompareTo(observed) > 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => new HybridLogicalSyncClock(0));
    }

    [Fact]
    public void Clock_CounterOverflowMovesToTheNextTick()
    {
        var now = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // The seed's counter is already ushort.MaxValue, so the next version cannot raise it. It
        // moves to ticks+1 with counter 0, and the node becomes 7, not the seed's 1.
        var clock = new HybridLogicalSyncClock(7, new SyncVersion(now.Ticks, ushort.MaxValue, 1));

        Assert.Equal(new SyncVersion(now.Ticks + 1, 0, 7), clock.NextLocalVersion(now));
    }

    [Fact]
    public void DefaultPolicies_GateEachTrigger()
    {
        // The default set holds six policies. For example, the auto-sync timer fires at most every
        // 5 minutes and only when auto-sync is on, and page unload skips the remote check.
        var policies = SyncLifecyclePolicySet.CreateDefault();

        Assert.False(policies[SyncLifecycleTrigger.UserLogin].RequiresPendingChanges);
        Assert.Equal(TimeSpan.FromMinutes(5), policies[SyncLifecycleTrigger.AutoSyncTimer].MinInterval);
        Assert.True(policies[SyncLifecycleTrigger.AutoSyncTimer].RequiresAutoSync);
        Assert.Equal(TimeSpan.FromMinutes(5), policies[SyncLifecycleTrigger.AppResume].FailureBackoff);
        Assert.False(policies[SyncLifecycleTrigger.AppUnload].CheckRemoteChanges);
        Assert.Equal("page closing", policies[SyncLifecycleTrigger.AppUnload].Reason);
        Assert.Equal(6, policies.Policies.Count);
    }

    [Fact]
    public void PolicySet_CachesAFallbackAndStoresPoliciesUnderTheirSlot()
    {
        var policies = new SyncLifecyclePolicySet();

        // Get on an empty set builds a fallback, whose Reason is the trigger's name and which
        // requires pending changes. It caches that fallback, so the indexer later returns the same
        // instance.
        var fallback = policies.Get(SyncLifecycleTrigger.AppBackground);
        // A policy created for AppResume but stored in the Startup slot gets Trigger rewritten to
        // Startup. The count of 2 is this policy plus the cached fallback.
        policies[SyncLifecycleTrigger.Startup] = SyncTriggerPolicy.Create(SyncLifecycleTrigger.AppResume, " ");

        Assert.Same(fallback, policies[SyncLifecycleTrigger.AppBackground]);
        Assert.Equal(("AppBackground", true), (fallback.Reason, fallback.RequiresPendingChanges));
        Assert.Equal(SyncLifecycleTrigger.Startup, policies[SyncLifecycleTrigger.Startup].Trigger);
        Assert.Equal(2, policies.Policies.Count);
    }
}
