namespace NextUI.Sync.Engine;

/// <summary>
/// Configuration options for the sync engine.
/// </summary>
public class SyncOptions
{
    /// <summary>
    /// Sync namespace to operate within. Each namespace maintains independent sync state.
    /// Default is "_default".
    /// </summary>
    public string Namespace { get; set; } = "_default";

    /// <summary>
    /// Whether automatic sync is enabled.
    /// </summary>
    public bool AutoSyncEnabled { get; set; } = true;

    /// <summary>
    /// How often to check for changes and sync. Default is 5 minutes.
    /// </summary>
    public TimeSpan SyncInterval { get; set; } = SyncTimingDefaults.SyncInterval;

    /// <summary>
    /// Delay between save and sync trigger (debouncing).
    /// Allows multiple rapid saves to be batched into one sync.
    /// </summary>
    public TimeSpan DebounceDelay { get; set; } = SyncTimingDefaults.DebounceDelay;

    /// <summary>
    /// Minimum time between sync attempts after a failure.
    /// Prevents rapid retry loops when offline.
    /// </summary>
    public TimeSpan MinRetryInterval { get; set; } = SyncTimingDefaults.MinRetryInterval;

    /// <summary>
    /// Minimum time between interactive remote-login prompts triggered by auto-sync.
    /// </summary>
    public TimeSpan RemoteLoginPromptRetryInterval { get; set; } = SyncTimingDefaults.RemoteLoginPromptRetryInterval;

    /// <summary>
    /// Maximum retry attempts for failed syncs. Default is 3.
    /// </summary>
    public int MaxRetryCount { get; set; } = 3;

    /// <summary>
    /// How often to check if idle exit should occur.
    /// </summary>
    public TimeSpan IdleCheckInterval { get; set; } = SyncTimingDefaults.IdleCheckInterval;

    /// <summary>
    /// Declarative sync timing policies for app and UI lifecycle events.
    /// </summary>
    public SyncLifecyclePolicySet LifecyclePolicies { get; } = SyncLifecyclePolicySet.CreateDefault();

    /// <summary>
    /// Maximum number of log entries to retain in the synchronization log.
    /// Default is 100.
    /// </summary>
    public int MaxSyncLogEntries { get; set; } = 100;

    /// <summary>
    /// Whether cloud sync requires a verified remote account email.
    /// </summary>
    public bool RequireVerifiedRemoteEmailForSync { get; set; } = true;

    /// <summary>
    /// Trigger the host's interactive remote-login callback when automatic cloud sync needs a login.
    /// </summary>
    public bool AutoPromptForRemoteLogin { get; set; } = true;

    /// <summary>
    /// Whether the runtime uses its own internal timer for periodic auto-sync.
    /// </summary>
    public bool UseInternalAutoSyncTimer { get; set; } = true;

    /// <summary>
    /// Enables optional realtime sync-hint receival through the active authenticated remote channel.
    /// </summary>
    public bool RealtimeHintsEnabled { get; set; } = true;

    /// <summary>
    /// Initial delay before reconnecting a realtime sync-hint worker after disconnect/error.
    /// </summary>
    public TimeSpan RealtimeReconnectInitialDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Maximum delay between realtime sync-hint reconnect attempts.
    /// </summary>
    public TimeSpan RealtimeReconnectMaxDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Short debounce for remote hint-triggered sync so repeated hints collapse into one useful sync.
    /// </summary>
    public TimeSpan RealtimeSyncDebounce { get; set; } = TimeSpan.FromMilliseconds(500);
}
