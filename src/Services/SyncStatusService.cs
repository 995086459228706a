/*
 * Combines sync engine events, the current user's state and per-table pending counts from the
 * current syncable database context into one status view for the UI. The constructor subscribes to
 * engine completion and progress events, and to user state changes when the provider supports
 * them. It then starts an entity status refresh and, when a log store is present, a recent-log
 * load, without awaiting either. Mutable state is guarded by _stateGate. Entity statuses are
 * rebuilt by reflection and swapped in as a whole list. Remote pending info comes from
 * UpdateRemotePendingChangesAsync and is cleared after a successful sync or a user change.
 * Refreshes end by raising StateChanged, and Dispose detaches every handler, including the
 * database context subscription.
 */
using System.Diagnostics;
using System.Reflection;
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Services;

/// <summary>
/// 同步状态服务实现 - 聚合 SyncEngine 和当前用户状态，提供完整的同步状态视图
/// 支持可选的 SyncLogStore 持久化日志模式
/// </summary>
public class SyncStatusService : ISyncStatusService, ISyncPendingStatusReporter, IDisposable
{
    private readonly ISyncEngine _engine;
    private readonly ICurrentUserProvider _userProvider;
    /// <summary>
    /// When null, logs live only in memory, and only manual syncs add entries there, capped at 50.
    /// </summary>
    private readonly SyncLogStore? _logStore;
    private readonly ISyncableDbContextAccessor _dbContextAccessor;
    /// <summary>
    /// Optional; when present, its pending writes are flushed before each manual sync.
    /// </summary>
    private readonly IUserPreferenceSyncFlush? _preferenceSyncFlush;
    /// <summary>
    /// Guards only _subscribedDbContext and its Changed handler, separately from _stateGate.
    /// </summary>
    private readonly object _subscriptionGate = new();
    private readonly object _stateGate = new();
    private SyncResult? _lastResult;
    private SyncProgress? _currentProgress;
    private List<SyncLogEntry> _recentLogs = new();
    /// <summary>
    /// Table names the server reported as changed; case-insensitive, so "Notes" and "notes" count
    /// once.
    /// </summary>
    private readonly HashSet<string> _remotePendingTables = new(StringComparer.OrdinalIgnoreCase);
    private List<SyncEntityStatus> _entityStatusesCache = new();
    private SyncableDbContext? _subscribedDbContext;
    /// <summary>
    /// Set when the server reports changes without naming tables; the next refresh then marks every
    /// entity as having remote changes.
    /// </summary>
    private bool _hasUnknownRemotePendingChanges;
    /// <summary>Numbers each entity status refresh; only the latest one started stores its list.</summary>
    private long _entityStatusesRefreshId;

    public event Action? StateChanged;

    /// <summary>
    /// 传统构造函数（保持兼容）
    /// </summary>
    public SyncStatusService(
        ISyncEngine engine,
        ICurrentUserProvider userProvider,
        SyncLogStore? logStore,
        Lazy<SyncableDbContext>? lazyDbContext = null)
        : this(
            engine,
            userProvider,
            logStore,
            lazyDbContext is null ? null : new FixedSyncableDbContextAccessor(lazyDbContext))
    {
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    public SyncStatusService(ISyncEngine engine, ICurrentUserProvider userProvider, SyncLogStore? logStore, ISyncableDbContextAccessor dbContextAccessor, IUserPreferenceSyncFlush? preferenceSyncFlush = null)
    {
        _engine = engine;
        _userProvider = userProvider;
        _logStore = logStore;
        _dbContextAccessor = dbContextAccessor;
        _preferenceSyncFlush = preferenceSyncFlush;

        // These handlers are removed again in Dispose.
        _engine.SyncCompleted += OnSyncCompleted;
        _engine.SyncProgressChanged += OnSyncProgressChanged;

        if (_userProvider is ICurrentUserStateNotifier stateNotifier)
        {
            stateNotifier.UserStateChanged += OnUserStateChanged;
        }

        if (_logStore != null)
        {
            // Not awaited; LoadRecentLogsAsync swallows its own failures.
            _ = LoadRecentLogsAsync();
        }

        // Not awaited; the status cache stays empty until this finishes and raises StateChanged.
        _ = RefreshEntityStatusesAndNotifyAsync();
    }

    /// <summary>
    /// 当前同步状态
    /// </summary>
    public SyncDisplayState DisplayState
    {
        get
        {
            // The order of checks sets priority. Blocking precondition issues beat an active sync,
            // which beats offline, then last failure, then pending. For example, syncing while the
            // network is lost shows Syncing, because NoNetwork is only tested after IsSyncing.
            var pre = CheckPreconditions();
            if (!pre.CanSync && pre.Issue is SyncPrecheckIssue.GuestMode
                or SyncPrecheckIssue.EmailNotVerified
                or SyncPrecheckIssue.NotAuthenticated
                or SyncPrecheckIssue.NoServer
                or SyncPrecheckIssue.LocalMode)
                return SyncDisplayState.Disabled;
            if (_engine.IsSyncing) return SyncDisplayState.Syncing;
            if (!pre.CanSync && pre.Issue == SyncPrecheckIssue.NoNetwork) return SyncDisplayState.Offline;
            if (_lastResult is { Success: false }) return SyncDisplayState.Error;
            if (HasPendingChanges) return SyncDisplayState.HasPending;
            return SyncDisplayState.Idle;
        }
    }

    /// <summary>
    /// 当前进度（仅在 Syncing 状态时有值）
    /// </summary>
    public SyncProgress? CurrentProgress => _currentProgress;

    /// <summary>
    /// 上次同步时间
    /// </summary>
    public DateTimeOffset? LastSyncAt => _engine.LastSyncAt;

    /// <summary>
    /// 上次同步结果
    /// </summary>
    public SyncResult? LastResult => _lastResult;

    /// <summary>
    /// 禁用原因（如果不可用）
    /// </summary>
    public string? DisabledReason
    {
        get
        {
            var pre = CheckPreconditions();
            if (pre.CanSync)
                return null;
            // Returns the enum name, such as "NoNetwork", for whichever check failed first.
            return pre.Issue == SyncPrecheckIssue.None ? null : pre.Issue.ToString();
        }
    }

    /// <summary>
    /// 是否有待同步的变更
    /// </summary>
    public bool HasPendingChanges =>
        HasLocalPendingChanges || HasRemotePendingChanges;

    public bool HasLocalPendingChanges
    {
        get
        {
            lock (_stateGate)
            {
                // Reads the cached statuses, so it reflects the last finished refresh, not the
                // stores right now.
                return _entityStatusesCache.Any(status => status.PendingCount > 0);
            }
        }
    }

    public bool HasRemotePendingChanges
    {
        get
        {
            lock (_stateGate)
            {
                // The cache term can stay true after the set and flag are cleared, until the next
                // refresh replaces the cache.
                return _hasUnknownRemotePendingChanges
                    || _remotePendingTables.Count > 0
                    || _entityStatusesCache.Any(status => status.HasRemoteChanges);
            }
        }
    }

    /// <summary>
    /// 最近的同步日志
    /// </summary>
    public IReadOnlyList<SyncLogEntry> RecentLogs
    {
        get
        {
            lock (_stateGate)
            {
                // Returns a copy, so callers can enumerate it while the list is replaced or
                // edited.
                return _recentLogs.ToList();
            }
        }
    }

    /// <summary>
    /// 检查同步的前置条件
    /// </summary>
    public SyncPrecheck CheckPreconditions()
    {
        // Checks run in a fixed order and the first failure is returned. Email verification is
        // tested only when the provider implements that interface, and before authentication.
        if (_userProvider.IsGuest)
            return SyncPrecheck.Blocked(SyncPrecheckIssue.GuestMode);

        if (_userProvider is ISyncEmailVerificationStateProvider verificationStateProvider
            && verificationStateProvider.RequiresRemoteEmailVerification)
        {
            return SyncPrecheck.Blocked(
                SyncPrecheckIssue.EmailNotVerified,
                verificationStateProvider.RemoteEmailVerificationUrl,
                verificationStateProvider.RemoteEmailChangeUrl);
        }

        if (!_userProvider.IsAuthenticated)
            return SyncPrecheck.Blocked(SyncPrecheckIssue.NotAuthenticated);

        if (!_userProvider.HasServerConfigured)
            return SyncPrecheck.Blocked(SyncPrecheckIssue.NoServer);

        if (_userProvider.IsLocalMode)
            return SyncPrecheck.Blocked(SyncPrecheckIssue.LocalMode);

        if (!_userProvider.IsNetworkAvailable)
            return SyncPrecheck.Blocked(SyncPrecheckIssue.NoNetwork);

        return SyncPrecheck.Ok();
    }

    /// <summary>
    /// 获取各实体的同步状态
    /// </summary>
    public IReadOnlyList<SyncEntityStatus> GetEntityStatuses()
    {
        lock (_stateGate)
        {
            return _entityStatusesCache.ToList();
        }
    }

    private async Task RefreshEntityStatusesAsync()
    {
        // Tries the synchronous lookup first and awaits GetCurrentAsync only when it yields null.
        var dbContext = _dbContextAccessor?.TryGetCurrent()
            ?? (_dbContextAccessor is null ? null : await _dbContextAccessor.GetCurrentAsync());
        if (dbContext is null)
        {
            // Without a context, any existing Changed subscription is dropped and the cache is
            // emptied.
            EnsureDbContextSubscription(null);
            lock (_stateGate)
            {
                _entityStatusesCache = new List<SyncEntityStatus>();
            }

            return;
        }

        EnsureDbContextSubscription(dbContext);

        var statuses = new List<SyncEntityStatus>();
        bool hasUnknownRemote;
        HashSet<string> remotePendingSnapshot;
        long refreshId;
        lock (_stateGate)
        {
            // The id is taken before the awaits below, and the remote flags are copied under the
            // lock so the loop uses one consistent snapshot.
            refreshId = ++_entityStatusesRefreshId;
            hasUnknownRemote = _hasUnknownRemotePendingChanges;
            remotePendingSnapshot = new HashSet<string>(_remotePendingTables, StringComparer.OrdinalIgnoreCase);
        }

        foreach (var entityType in dbContext.RegisteredEntityTypes)
        {
            var tableName = SyncableSerializer.GetTableName(entityType);
            var attr = entityType.GetCustomAttribute<SyncableAttribute>();
            // Entities without the attribute default to LastWriteWins.
            var strategy = attr?.Strategy ?? SyncStrategy.LastWriteWins;

            // 获取本地待同步数量
            int pendingCount = 0;
            try
            {
                // GetStore is generic but the entity type is known only at runtime. It is closed
                // with MakeGenericMethod, and the store's GetPendingCountAsync is found by name
                // and cast to Task<int>.
                var storeMethod = typeof(SyncableDbContext).GetMethod(nameof(SyncableDbContext.GetStore))!;
                var genericMethod = storeMethod.MakeGenericMethod(entityType);
                var store = genericMethod.Invoke(dbContext, null)!;
                var pendingTask = (Task<int>)store.GetType().GetMethod("GetPendingCountAsync")!.Invoke(store, null)!;
                pendingCount = await pendingTask;
            }
            catch { /* 获取失败时使用 0 */ }

            // The unknown flag marks every table. Otherwise the snapshot {"notes"} matches the
            // table "Notes" case-insensitively.
            var hasRemoteChanges = hasUnknownRemote || remotePendingSnapshot.Contains(tableName);

            // LastSyncAt is the engine-wide time, identical for every entity, and HasError is
            // always false here.
            statuses.Add(new SyncEntityStatus
            {
                TableName = tableName,
                Strategy = strategy,
                LastSyncAt = _engine.LastSyncAt,
                PendingCount = pendingCount,
                HasRemoteChanges = hasRemoteChanges,
                HasError = false,
                ErrorMessage = null
            });
        }

        // The whole list is replaced rather than changed in place. Readers copy it under the same
        // lock. A refresh that a later one overtook holds an older remote snapshot and is dropped.
        lock (_stateGate)
        {
            // Example: refresh A takes id 1 and B takes id 2. If A finishes last, its list is
            // discarded because 1 != 2.
            if (refreshId == _entityStatusesRefreshId)
                _entityStatusesCache = statuses;
        }
    }

    private async Task RefreshEntityStatusesAndNotifyAsync()
    {
        await RefreshEntityStatusesAsync();
        // Raised even when the refresh returned early for lack of a context.
        StateChanged?.Invoke();
    }

    public async Task UpdateRemotePendingChangesAsync(SyncRemotePendingChanges remoteChanges, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(remoteChanges);
        ct.ThrowIfCancellationRequested();

        lock (_stateGate)
        {
            // Each report fully replaces the previous one. No changes clears both; changes without
            // table names set only the flag; table-specific changes add each non-blank name.
            _remotePendingTables.Clear();
            _hasUnknownRemotePendingChanges = remoteChanges.HasChanges && !remoteChanges.IsTableSpecific;

            if (remoteChanges.HasChanges && remoteChanges.IsTableSpecific)
            {
                foreach (var table in remoteChanges.TableNames)
                {
                    if (!string.IsNullOrWhiteSpace(table))
                        _remotePendingTables.Add(table);
                }
            }
        }

        // The refresh folds the new remote info into the cached statuses before listeners are
        // notified.
        await RefreshEntityStatusesAndNotifyAsync().ConfigureAwait(false);
    }

    public Task RefreshPendingChangesAsync(CancellationToken ct = default)
    {
        // The token is checked once before starting; the refresh itself does not observe it.
        ct.ThrowIfCancellationRequested();
        return RefreshEntityStatusesAndNotifyAsync();
    }

    /// <summary>
    /// 获取完整日志（支持过滤和 SQLite 持久化）
    /// </summary>
    public IReadOnlyList<SyncLogEntry> GetFullLog(SyncLogFilter? filter = null)
    {
        if (_logStore != null)
        {
            try
            {
                // Runs the store query on the thread pool and blocks on it to keep this method
                // synchronous. On any failure it falls back to the in-memory list.
                return Task.Run(() => _logStore.GetFilteredAsync(filter)).GetAwaiter().GetResult();
            }
            catch
            {
                lock (_stateGate)
                {
                    return _recentLogs.ToList();
                }
            }
        }

        lock (_stateGate)
        {
            return _recentLogs.ToList();
        }
    }

    /// <summary>
    /// 手动触发同步（带日志记录）
    /// </summary>
    public async Task<SyncResult> ManualSyncAsync()
    {
        // The measured duration includes the preference flush as well as the engine sync.
        var sw = Stopwatch.StartNew();

        if (_preferenceSyncFlush is not null)
        {
            // Flushed first so that pending preference writes are part of this sync.
            await _preferenceSyncFlush.FlushPendingWritesAsync().ConfigureAwait(false);
        }

        var result = await _engine.SyncAsync();
        sw.Stop();

        var logEntry = new SyncLogEntry
        {
            Timestamp = result.Timestamp,
            Success = result.Success,
            PushedCount = result.PushedCount,
            PulledCount = result.PulledCount,
            ErrorMessage = result.ErrorMessage,
            Duration = sw.Elapsed,
            Trigger = SyncTrigger.Manual
        };

        // 持久化日志或写入内存
        if (_logStore != null)
        {
            // Stored first, then the cache is reloaded from the store, so RecentLogs includes the
            // new entry.
            await _logStore.AddAsync(logEntry);
            // 重新加载缓存
            await LoadRecentLogsAsync();
        }
        else
        {
            // 无日志存储时缓存到内存
            lock (_stateGate)
            {
                // Newest first. With 51 entries after the insert, RemoveRange(50, 1) drops the
                // oldest one.
                _recentLogs.Insert(0, logEntry);
                if (_recentLogs.Count > 50)
                    _recentLogs.RemoveRange(50, _recentLogs.Count - 50);
            }
        }

        return result;
    }

    public void Dispose()
    {
        _engine.SyncCompleted -= OnSyncCompleted;
        _engine.SyncProgressChanged -= OnSyncProgressChanged;
        if (_userProvider is ICurrentUserStateNotifier stateNotifier)
        {
            stateNotifier.UserStateChanged -= OnUserStateChanged;
        }

        // Passing null detaches OnDbContextChanged from whatever context is currently subscribed.
        EnsureDbContextSubscription(null);
    }

    // === 事件处理 ===

    private void OnSyncCompleted(SyncResult result)
    {
        _lastResult = result;
        // Cleared so CurrentProgress is null once a sync ends.
        _currentProgress = null;
        // Only a success clears remote pending knowledge; after a failure the tables remain
        // pending.
        if (result.Success)
        {
            lock (_stateGate)
            {
                _remotePendingTables.Clear();
                _hasUnknownRemotePendingChanges = false;
            }
        }
        // Not awaited; this refresh raises StateChanged again when it ends, after the immediate
        // notification below.
        _ = RefreshEntityStatusesAndNotifyAsync();

        // 同步完成后刷新日志
        if (_logStore != null)
        {
            _ = LoadRecentLogsAsync();
        }

        StateChanged?.Invoke();
    }

    private void OnSyncProgressChanged(SyncProgress progress)
    {
        _currentProgress = progress;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// 异步加载最近日志到内存缓存
    /// </summary>
    private async Task LoadRecentLogsAsync()
    {
        if (_logStore == null) return;
        try
        {
            // Takes the 20 newest entries and replaces the whole list; on failure the previous
            // list stays.
            var logs = await _logStore.GetRecentAsync(20);
            lock (_stateGate)
            {
                _recentLogs = [.. logs];
            }
        }
        catch { /* 加载失败时使用现有缓存 */ }
    }

    private void OnUserStateChanged()
    {
        lock (_stateGate)
        {
            // Remote pending info from the previous user state is discarded. The refresh
            // re-resolves the context and moves the Changed subscription if the instance differs.
            _remotePendingTables.Clear();
            _hasUnknownRemotePendingChanges = false;
        }

        _ = RefreshEntityStatusesAndNotifyAsync();
        StateChanged?.Invoke();
    }

    private void EnsureDbContextSubscription(SyncableDbContext? dbContext)
    {
        lock (_subscriptionGate)
        {
            // The same instance, including null and null, is a no-op, so the handler is never
            // attached twice to one context.
            if (ReferenceEquals(_subscribedDbContext, dbContext))
                return;

            if (_subscribedDbContext is not null)
            {
                _subscribedDbContext.Changed -= OnDbContextChanged;
            }

            _subscribedDbContext = dbContext;

            if (_subscribedDbContext is not null)
            {
                _subscribedDbContext.Changed += OnDbContextChanged;
            }
        }
    }

    private void OnDbContextChanged()
    {
        // Each change starts a full refresh; overlapping refreshes are settled by the refresh id.
        _ = RefreshEntityStatusesAndNotifyAsync();
    }
}
