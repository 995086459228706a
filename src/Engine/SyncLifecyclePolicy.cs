using NextUI.Core.Sync;

namespace NextUI.Sync.Engine;

/// <summary>
/// Declarative timing/gating policy for one app lifecycle or UI event trigger.
/// The engine still owns execution; policies decide whether an event is eligible and how the
/// event timestamp should count for interval checks and failure backoff.
/// </summary>
public sealed record SyncTriggerPolicy
{
    public SyncLifecycleTrigger Trigger { get; init; }

    /// <summary>Short diagnostic reason, e.g. "app resume" or "page closing".</summary>
    public string Reason { get; init; } = "";

    /// <summary>
    /// Minimum elapsed time since the last attempt for this trigger before execution.
    /// Zero means immediate.
    /// </summary>
    public TimeSpan MinInterval { get; init; } = TimeSpan.Zero;

    /// <summary>Require auto sync to be enabled before this event sync runs.</summary>
    public bool RequiresAutoSync { get; init; } = true;

    /// <summary>Have the remote controller refresh/verify its session before sync.</summary>
    public bool RefreshRemoteSessionBeforeSync { get; init; } = true;

    /// <summary>Let the runtime prompt the user for cloud login if the session cannot refresh.</summary>
    public bool RequestInteractiveRemoteLogin { get; init; } = true;

    /// <summary>
    /// Skip when the local outbox has no pending changes.
    /// </summary>
    public bool RequiresPendingChanges { get; init; } = true;

    /// <summary>Ask ISyncProvider for pending local changes before running sync.</summary>
    public bool CheckLocalChanges { get; init; } = true;

    /// <summary>Ask ISyncProvider for remote changes before running sync.</summary>
    public bool CheckRemoteChanges { get; init; } = true;

    /// <summary>Override for the remote-change check interval; zero restores engine default.</summary>
    public TimeSpan RemoteChangeCheckInterval { get; init; } = TimeSpan.Zero;

    /// <summary>Backoff after this trigger fails; zero restores engine MinRetryInterval.</summary>
    public TimeSpan FailureBackoff { get; init; } = TimeSpan.Zero;

    /// <summary>Optional strategy allowlist for triggers which should sync only some data types.</summary>
    public SyncStrategy? StrategyFilter { get; init; }

    /// <summary>
    /// A null, empty or whitespace reason falls back to the trigger's name. Null intervals become
    /// zero, which means immediate, the engine's remote-check default, or MinRetryInterval
    /// respectively.
    /// </summary>
    public static SyncTriggerPolicy Create(
        SyncLifecycleTrigger trigger,
        string? reason = null,
        TimeSpan? minInterval = null,
        bool requiresAutoSync = true,
        bool refreshRemoteSessionBeforeSync = true,
        bool requestInteractiveRemoteLogin = true,
        bool requiresPendingChanges = true,
        bool checkLocalChanges = true,
        bool checkRemoteChanges = true,
        TimeSpan? remoteChangeCheckInterval = null,
        TimeSpan? failureBackoff = null,
        SyncStrategy? strategyFilter = null) => new()
    {
        Trigger = trigger,
        Reason = string.IsNullOrWhiteSpace(reason) ? trigger.ToString() : reason,
        MinInterval = minInterval ?? TimeSpan.Zero,
        RequiresAutoSync = requiresAutoSync,
        RefreshRemoteSessionBeforeSync = refreshRemoteSessionBeforeSync,
        RequestInteractiveRemoteLogin = requestInteractiveRemoteLogin,
        RequiresPendingChanges = requiresPendingChanges,
        CheckLocalChanges = checkLocalChanges,
        CheckRemoteChanges = checkRemoteChanges,
        RemoteChangeCheckInterval = remoteChangeCheckInterval ?? TimeSpan.Zero,
        FailureBackoff = failureBackoff ?? TimeSpan.Zero,
        StrategyFilter = strategyFilter
    };
}

/// <summary>
/// Lifecycle/UI policy map used by hosts when emitting events.
/// </summary>
public sealed class SyncLifecyclePolicySet
{
    private readonly Dictionary<SyncLifecycleTrigger, SyncTriggerPolicy> _policies = new();

    /// <summary>
    /// This is a live view of the map, so it includes fallbacks that Get added after construction.
    /// </summary>
    public IReadOnlyDictionary<SyncLifecycleTrigger, SyncTriggerPolicy> Policies => _policies;

    public SyncTriggerPolicy this[SyncLifecycleTrigger trigger]
    {
        get => Get(trigger);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The copy's Trigger is overwritten with the key, so a policy built for another
            // trigger still ends up matching the slot it is stored in. The caller's record
            // instance is left unchanged.
            _policies[trigger] = value with { Trigger = trigger };
        }
    }

    public SyncTriggerPolicy Get(SyncLifecycleTrigger trigger)
    {
        if (_policies.TryGetValue(trigger, out var policy))
            return policy;

        // An unknown trigger gets Create's defaults: immediate, gated on auto-sync and pending
        // changes, with both change checks on.
        var fallback = SyncTriggerPolicy.Create(trigger);
        // The fallback is cached, so later reads return the same instance. Reading therefore grows
        // the map, and Policies will then list that trigger.
        _policies[trigger] = fallback;
        return fallback;
    }

    public static SyncLifecyclePolicySet CreateDefault()
    {
        var set = new SyncLifecyclePolicySet();

        // Startup and login ignore AutoSyncEnabled and run even with an empty outbox, so a fresh
        // session always pulls.
        set[SyncLifecycleTrigger.Startup] = SyncTriggerPolicy.Create(
            SyncLifecycleTrigger.Startup,
            "initial startup",
            minInterval: TimeSpan.Zero,
            requiresAutoSync: false,
            requiresPendingChanges: false);
        set[SyncLifecycleTrigger.UserLogin] = SyncTriggerPolicy.Create(
            SyncLifecycleTrigger.UserLogin,
            "user login/switch",
            minInterval: TimeSpan.Zero,
            requiresAutoSync: false,
            requiresPendingChanges: false);
        // The timer keeps the default gates: it needs auto-sync enabled and pending changes, and
        // runs at most every five minutes.
        set[SyncLifecycleTrigger.AutoSyncTimer] = SyncTriggerPolicy.Create(
            SyncLifecycleTrigger.AutoSyncTimer,
            "auto sync timer",
            minInterval: SyncTimingDefaults.PeriodicMinInterval,
            remoteChangeCheckInterval: SyncTimingDefaults.PeriodicRemoteChangeCheckInterval);
        // Resume is limited to once an hour. After a failure it waits five minutes instead of
        // MinRetryInterval.
        set[SyncLifecycleTrigger.AppResume] = SyncTriggerPolicy.Create(
            SyncLifecycleTrigger.AppResume,
            "app resume",
            minInterval: SyncTimingDefaults.ResumeMinInterval,
            requiresAutoSync: false,
            requiresPendingChanges: false,
            failureBackoff: SyncTimingDefaults.ResumeFailureBackoff);
        // Backgrounding only pushes local pending changes. It skips the remote check and never
        // prompts for login, since no user interaction is expected.
        set[SyncLifecycleTrigger.AppBackground] = SyncTriggerPolicy.Create(
            SyncLifecycleTrigger.AppBackground,
            "app background",
            minInterval: TimeSpan.Zero,
            requiresAutoSync: false,
            requestInteractiveRemoteLogin: false,
            checkRemoteChanges: false);
        // Same gating as background: push-only and no login prompt while the page is closing.
        set[SyncLifecycleTrigger.AppUnload] = SyncTriggerPolicy.Create(
            SyncLifecycleTrigger.AppUnload,
            "page closing",
            minInterval: TimeSpan.Zero,
            requiresAutoSync: false,
            requestInteractiveRemoteLogin: false,
            checkRemoteChanges: false);

        return set;
    }
}
