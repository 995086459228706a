namespace NextUI.Sync.Engine;

/// <summary>
/// Default timing constants for sync lifecycle policies.
/// UI runtimes can override these through <see cref="SyncOptions.LifecyclePolicies"/>.
/// </summary>
public static class SyncTimingDefaults
{
    /// <summary>
    /// Default internal auto-sync interval/upper bound.
    /// </summary>
    public static TimeSpan SyncInterval { get; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Default delay between local save sync hint and sync execution.
    /// </summary>
    public static TimeSpan DebounceDelay { get; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Default minimum interval between automatic sync attempts after failures.
    /// </summary>
    public static TimeSpan MinRetryInterval { get; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Default idle-exit check interval.
    /// </summary>
    public static TimeSpan IdleCheckInterval { get; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Default internal app timer interval: every five minutes.
    /// </summary>
    public static TimeSpan PeriodicMinInterval { get; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Default remote-change probe cadence for periodic auto-sync.
    /// </summary>
    public static TimeSpan PeriodicRemoteChangeCheckInterval { get; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Default min time between app-foreground sync checks.
    /// </summary>
    public static TimeSpan ResumeMinInterval { get; } = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Default backoff after a resume sync fails unexpectedly.
    /// </summary>
    public static TimeSpan ResumeFailureBackoff { get; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Default minimum interval between automatic cloud sign-in prompts.
    /// </summary>
    public static TimeSpan RemoteLoginPromptRetryInterval { get; } = TimeSpan.FromMinutes(5);
}
