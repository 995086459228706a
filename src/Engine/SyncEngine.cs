/*
 * Runs a two-phase sync for the signed-in user: each run takes a single-slot lock, obtains the
 * current data context, builds per-table scopes with realtime tables first, pushes each table's
 * pending rows through the transport and marks them synced, then pulls every table whose push did
 * not fail, applies the rows and advances the stored cursor. Entity stores and the serializer are
 * generic, so they are reached through reflection, and the closed generic methods are cached per
 * entity type. Runs start from the internal timer, from debounced change notices or from explicit
 * calls. A realtime run cancels an in-flight non-realtime run so that it gets the lock sooner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Engine;

/// <summary>
/// 同步引擎（核心调度器）。
/// 自动发现已注册的 Syncable 实体，逐实体调用 ISyncTransport（推送/拉取），
/// 通过 SyncableStore&lt;T&gt; 读写数据。
/// </summary>
public class SyncEngine : ISyncEngine, IDisposable
{
    // 反射方法缓存（按 entityType）
    private static readonly ConcurrentDictionary<Type, MethodInfo> _getStoreMethodCache = new();
    /// <summary>
    /// These caches are static, so every engine instance shares them; each entry holds a closed
    /// generic method for a single entity type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, MethodInfo> _toJsonMethodCache = new();
    private static readonly ConcurrentDictionary<Type, MethodInfo> _fromJsonMethodCache = new();

    private readonly ISyncableDbContextAccessor _dbContextAccessor;
    private readonly ISyncTransport _transport;
    private readonly Func<string?> _getUserId;
    private readonly SyncOptions _options;
    private readonly IReadOnlyDictionary<Type, string> _entityNamespaceOverrides;
    /// <summary>
    /// Only one run may work at a time; later runs wait in WaitAsync until the current one releases
    /// the lock.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked, so timer ticks never queue a second
    /// timer-driven run.
    /// </summary>
    private int _timerSyncPending;
    /// <summary>
    /// Replaced on each NotifyChanged call; cancelling it drops the previous pending debounce.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Guards _currentSyncCts and _currentSyncKind together, so preemption always sees a matching
    /// pair.
    /// </summary>
    private readonly object _currentSyncGate = new();
    private CancellationTokenSource? _currentSyncCts;
    private SyncRunKind _currentSyncKind = SyncRunKind.None;

    /// <summary>
    /// Wraps a single fixed context in an accessor, so every run uses that same context.
    /// </summary>
    public SyncEngine(
        SyncableDbContext dbContext,
        ISyncTransport transport,
        Func<string?> getUserId,
        SyncOptions options,
        IEnumerable<SyncableEntityRegistration>? entityRegistrations = null)
        : this(
            new FixedSyncableDbContextAccessor(dbContext),
            transport,
            getUserId,
            options,
            entityRegistrations)
    {
    }

    public SyncEngine(
        ISyncableDbContextAccessor dbContextAccessor,
        ISyncTransport transport,
        Func<string?> getUserId,
        SyncOptions options,
        IEnumerable<SyncableEntityRegistration>? entityRegistrations = null)
    {
        // Only the accessor is null-checked here; the other arguments are stored as given.
        _dbContextAccessor = dbContextAccessor ?? throw new ArgumentNullException(nameof(dbContextAccessor));
        _transport = transport;
        _getUserId = getUserId;
        _options = options;
        // Computed once, so registrations cannot change after construction.
        _entityNamespaceOverrides = BuildEntityNamespaceOverrides(entityRegistrations);

        // 自动同步定时器
        if (_options.AutoSyncEnabled && _options.UseInternalAutoSyncTimer)
        {
            // The first tick fires after one SyncInterval and then repeats at that interval.
            _timer = new System.Threading.Timer(
                _ =>
                {
                    // The task is discarded; TimerTickAsync's own flag keeps ticks from
                    // overlapping.
                    _ = TimerTickAsync();
                },
                null,
                _options.SyncInterval,
                _options.SyncInterval);
        }
    }

    public bool IsEnabled => _options.AutoSyncEnabled;
    public bool IsSyncing { get; private set; }
    /// <summary>
    /// Set only by a run that finishes with no table errors.
    /// </summary>
    public DateTimeOffset? LastSyncAt { get; private set; }

    public event Action<SyncResult>? SyncCompleted;
    public event Action<SyncProgress>? SyncProgressChanged;

    public Task<SyncResult> SyncAsync(CancellationToken ct = default)
    {
        // The filter accepts every scope, so all registered tables are pushed and pulled.
        return SyncAsync(_ => true, SyncRunKind.Full, ct);
    }

    internal async Task TimerTickAsync()
    {
        // If the flag is already 1, the previous tick's sync is still running or waiting. For
        // example, with a 30 s interval and a 45 s sync, the tick at 60 s returns here.
        if (Interlocked.CompareExchange(ref _timerSyncPending, 1, 0) != 0)
        {
            return;
        }

        try
        {
            await SyncAsync().ConfigureAwait(false);
        }
        finally
        {
            // Reset in finally, so a sync that throws does not block every later tick.
            Interlocked.Exchange(ref _timerSyncPending, 0);
        }
    }

    private async Task<SyncResult> SyncAsync(Func<SyncEntityScope, bool> scopeFilter, SyncRunKind runKind, CancellationToken ct = default)
    {
        // Checked before the lock is taken; this early failure does not raise SyncCompleted.
        var userId = _getUserId();
        if (string.IsNullOrEmpty(userId))
        {
            return new SyncResult { Success = false, ErrorMessage = "No user signed in." };
        }

        if (runKind == SyncRunKind.Realtime)
        {
            // Preempts before waiting. Otherwise a realtime run would wait behind the whole
            // periodic or full pass.
            RequestRealtimePreemption();
        }

        // This wait sits outside the try, so cancelling the caller's token here throws to the
        // caller instead of producing a result.
        await _syncLock.WaitAsync(ct);
        // The linked source is cancelled either by the caller's token or by
        // RequestRealtimePreemption through _currentSyncCts.
        var operationCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var operationToken = operationCts.Token;
        try
        {
            IsSyncing = true;
            SyncResult? syncResult = null;
            // Publishes this run's kind and token source, so a realtime caller can find and cancel
            // it.
            lock (_currentSyncGate)
            {
                _currentSyncKind = runKind;
                _currentSyncCts = operationCts;
            }

            try
            {
                int totalPushed = 0;
                int totalPulled = 0;
                var errors = new List<string>();
                // Tables whose push failed are skipped in the pull phase, so their cursor stays
                // put and their pending rows are read again next run.
                var pushFailedTables = new HashSet<SyncTableKey>();

                // When no context is available, the return below leaves the method before
                // SyncCompleted is raised, though the finally still releases the lock.
                var dbContext = await _dbContextAccessor.GetCurrentAsync(operationToken);
                if (dbContext == null)
                {
                    syncResult = new SyncResult
                    {
                        Success = false,
                        ErrorMessage = "No current user data store is available.",
                        Timestamp = DateTimeOffset.UtcNow
                    };
                    return syncResult;
                }

                // Scopes are rebuilt on each run from the context's registered types and then
                // narrowed by the caller's filter.
                var entityScopes = BuildEntityScopes(dbContext)
                    .Where(scopeFilter)
                    .ToList();

                // 推送阶段：逐实体推送
                SyncProgressChanged?.Invoke(new SyncProgress { Phase = SyncPhase.Pushing });
                // Each table is pushed in its own request holding just that table.
                foreach (var scope in entityScopes)
                {
                    SyncProgressChanged?.Invoke(new SyncProgress
                    {
                        Phase = SyncPhase.Pushing,
                        CurrentTable = scope.TableName
                    });

                    var (json, pushedVersions) = await GetPendingJsonAsync(dbContext, scope.EntityType);
                    // A table with no pending rows sends no request.
                    if (json.Count > 0)
                    {
                        var req = new SyncPushRequest
                        {
                            UserId = userId,
                            Namespace = scope.Namespace,
                            Tables = new Dictionary<string, JsonArray>(StringComparer.Ordinal)
                            {
                                [scope.TableName] = json
                            }
                        };

                        var result = await _transport.PushAsync(req, operationToken);
                        if (!result.Success)
                        {
                            // Recorded by namespace and table, matching how the pull loop checks
                            // it.
                            pushFailedTables.Add(scope.Key);
                            errors.Add(FormatTableError("push", scope, result.ErrorMessage));
                        }
                        else
                        {
                            // Passes the Id and version pairs captured while the rows were read,
                            // not a fresh read of the store.
                            await MarkSyncedAsync(dbContext, scope.EntityType, pushedVersions);
                            // Counts rows, not requests: two tables with 3 and 4 pending rows give
                            // 7.
                            totalPushed += pushedVersions.Count;
                        }
                    }
                }

                // 拉取阶段：逐实体拉取
                SyncProgressChanged?.Invoke(new SyncProgress { Phase = SyncPhase.Pulling });

                // Per-run cache, so each namespace's cursors are read once even when several
                // tables share it.
                var cursorStatesByNamespace = new Dictionary<string, IReadOnlyDictionary<string, SyncCursorState>>(StringComparer.Ordinal);
                foreach (var scope in entityScopes)
                {
                    if (pushFailedTables.Contains(scope.Key))
                    {
                        continue;
                    }

                    SyncProgressChanged?.Invoke(new SyncProgress
                    {
                        Phase = SyncPhase.Pulling,
                        CurrentTable = scope.TableName
                    });

                    var cursorStates = await GetCursorStatesAsync(dbContext, scope.Namespace, cursorStatesByNamespace);
                    // Without a stored cursor the pull starts from DateTime.MinValue and revision
                    // 0.
                    var sinceTimestamp = DateTime.MinValue;
                    var serverRevision = 0L;
                    if (cursorStates.TryGetValue(scope.TableName, out var cursorState))
                    {
                        sinceTimestamp = NormalizeSinceTimestamp(cursorState) ?? DateTime.MinValue;
                        serverRevision = cursorState.ServerRevision;
                    }

                    var pullReq = new SyncPullRequest
                    {
                        UserId = userId,
                        Namespace = scope.Namespace,
                        SinceTimestamps = new Dictionary<string, DateTime>(StringComparer.Ordinal)
                        {
                            [scope.TableName] = sinceTimestamp
                        },
                        ServerRevisions = new Dictionary<string, long>(StringComparer.Ordinal)
                        {
                            [scope.TableName] = serverRevision
                        }
                    };
                    var pullResult = await _transport.PullAsync(pullReq, operationToken);
                    // A failed pull leaves this table's cursor unchanged, so the next run asks for
                    // the same range.
                    if (!pullResult.Success)
                    {
                        errors.Add(FormatTableError("pull", scope, pullResult.ErrorMessage));
                        continue;
                    }

                    // If the response lacks this table, nothing is applied, but the cursor update
                    // below still runs.
                    if (pullResult.Tables.TryGetValue(scope.TableName, out var jsonArray))
                    {
                        totalPulled += await ApplyPulledTableAsync(dbContext, scope.EntityType, jsonArray);
                    }

                    // 更新游标
                    var nextServerRevision = pullResult.ServerRevisions.TryGetValue(scope.TableName, out var nextRevision)
                        ? nextRevision
                        : serverRevision;
                    // Values the server omits fall back to the ones just sent. For example, a
                    // reply with a revision but no timestamp keeps the old timestamp and stores
                    // the new revision.
                    var nextTimestamp = pullResult.ServerTimestamps.TryGetValue(scope.TableName, out var nextTimestampValue)
                        ? nextTimestampValue
                        : sinceTimestamp;
                    // Written per table right away, so tables already pulled keep their progress
                    // if a later table fails or the run is cancelled.
                    await dbContext.UpdateSyncCursorStateAsync(
                        scope.TableName,
                        nextServerRevision,
                        nextTimestamp,
                        scope.Namespace);
                }

                SyncProgressChanged?.Invoke(new SyncProgress { Phase = SyncPhase.Completed });

                var now = DateTimeOffset.UtcNow;
                if (errors.Count == 0)
                {
                    LastSyncAt = now;
                }
                // Counts are reported even on partial failure; ErrorMessage joins one line per
                // failed table.
                syncResult = new SyncResult
                {
                    Success = errors.Count == 0,
                    PushedCount = totalPushed,
                    PulledCount = totalPulled,
                    ErrorMessage = errors.Count == 0 ? null : string.Join(Environment.NewLine, errors),
                    Timestamp = now
                };
            }
            catch (OperationCanceledException ex)
            {
                // If the caller's token was not cancelled, the linked token must have been
                // cancelled by a realtime preemption, so the preemption message is reported.
                syncResult = new SyncResult
                {
                    Success = false,
                    ErrorMessage = ct.IsCancellationRequested ? ex.Message : RealtimePreemptionMessage,
                    Timestamp = DateTimeOffset.UtcNow
                };
            }
            catch (Exception ex)
            {
                // Any other exception, such as a reflection or transport failure, ends the run
                // with zero counts.
                syncResult = new SyncResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    Timestamp = DateTimeOffset.UtcNow
                };
            }
            finally
            {
                IsSyncing = false;
                lock (_currentSyncGate)
                {
                    // Clears the shared state only if it still points at this run's source.
                    if (ReferenceEquals(_currentSyncCts, operationCts))
                    {
                        _currentSyncCts = null;
                        _currentSyncKind = SyncRunKind.None;
                    }
                }
                // The lock is released before SyncCompleted fires, so a handler can start another
                // sync without waiting on this one.
                _syncLock.Release();
            }

            SyncCompleted?.Invoke(syncResult);
            return syncResult;
        }
        finally
        {
            // The linked source is disposed only after the shared state stops pointing at it.
            operationCts?.Dispose();
        }
    }

    /// <summary>
    /// The strategy selects both the scope filter and the run kind; Realtime maps to
    /// SyncRunKind.Realtime, which preempts a running lower-priority pass.
    /// </summary>
    public Task<SyncResult> SyncAsync(SyncStrategy strategyFilter, CancellationToken ct = default)
    {
        // 通过 EntityType 查找 Strategy，过滤需要同步的实体
        return SyncAsync(
            scope => scope.Strategy == strategyFilter,
            strategyFilter == SyncStrategy.Realtime
                ? SyncRunKind.Realtime
                : strategyFilter == SyncStrategy.Periodic
                    ? SyncRunKind.Periodic
                    : strategyFilter == SyncStrategy.Manual
                        ? SyncRunKind.Manual
                        : SyncRunKind.Full,
            ct);
    }

    public Task<SyncResult> SyncRealtimeAsync(string tableName, CancellationToken ct = default)
    {
        // Rejected before the lock is taken, so no SyncCompleted is raised.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            return Task.FromResult(new SyncResult
            {
                Success = false,
                ErrorMessage = "Table name is required.",
                Timestamp = DateTimeOffset.UtcNow
            });
        }

        // A name that matches no realtime table gives an empty scope list; that run sends nothing
        // and still reports success.
        return SyncAsync(
            scope => scope.Strategy == SyncStrategy.Realtime &&
                string.Equals(scope.TableName, tableName, StringComparison.Ordinal),
            SyncRunKind.Realtime,
            ct);
    }

    private void RequestRealtimePreemption()
    {
        lock (_currentSyncGate)
        {
            // Returns when nothing is running or the run is already realtime, so a realtime run
            // waits its turn behind another realtime run.
            if (_currentSyncKind == SyncRunKind.None || _currentSyncKind == SyncRunKind.Realtime)
            {
                return;
            }

            // The periodic or full pass may be blocked in transport IO. Cancellation
            // lets that lower-priority work release the single sync slot immediately.
            _currentSyncCts?.Cancel();
        }
    }

    public void NotifyChanged(string tableName)
    {
        // Notices are ignored when auto sync is off.
        if (!_options.AutoSyncEnabled) return;

        // Each call cancels the previous delay, so three calls within DebounceDelay lead to a
        // single sync after the last call.
        _debounceCts?.Cancel();
        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_options.DebounceDelay, token);
                if (!token.IsCancellationRequested)
                {
                    // Passing the debounce token means a later notice also cancels this sync,
                    // whether it is still waiting for the lock or already running.
                    await SyncAsync(token);
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    #region 辅助方法

    /// <summary>
    /// Blank namespaces are ignored, and for a repeated entity type the last registration wins:
    /// A→"x" then A→"y" gives A→"y".
    /// </summary>
    private static IReadOnlyDictionary<Type, string> BuildEntityNamespaceOverrides(
        IEnumerable<SyncableEntityRegistration>? entityRegistrations)
    {
        if (entityRegistrations == null)
        {
            return new Dictionary<Type, string>();
        }

        return entityRegistrations
            .Where(registration => !string.IsNullOrWhiteSpace(registration.Namespace))
            .GroupBy(registration => registration.EntityType)
            .ToDictionary(
                group => group.Key,
                group => NormalizeNamespace(group.Last().Namespace));
    }

    /// <summary>
    /// Realtime scopes come first and every group keeps its registration order: [A periodic, B
    /// realtime, C manual] becomes [B, A, C].
    /// </summary>
    private IReadOnlyList<SyncEntityScope> BuildEntityScopes(SyncableDbContext dbContext)
    {
        return dbContext.RegisteredEntityTypes
            .Select((entityType, index) => new
            {
                Scope = new SyncEntityScope(
                    entityType,
                    SyncableSerializer.GetTableName(entityType),
                    GetEntityNamespace(entityType),
                    GetEntityStrategy(entityType)),
                Index = index
            })
            // 按 Strategy 排序：Realtime 组优先，然后按原始顺序
            .OrderBy(entry => entry.Scope.Strategy == SyncStrategy.Realtime ? 0 : 1)
            .ThenBy(entry => entry.Index)
            .Select(entry => entry.Scope)
            .ToList();
    }

    /// <summary>
    /// Types without a SyncableAttribute default to Periodic.
    /// </summary>
    private static SyncStrategy GetEntityStrategy(Type entityType)
    {
        var attr = entityType.GetCustomAttribute<SyncableAttribute>();
        return attr?.Strategy ?? SyncStrategy.Periodic;
    }

    /// <summary>
    /// A per-type registration overrides the options namespace; either value goes through
    /// NormalizeNamespace.
    /// </summary>
    private string GetEntityNamespace(Type entityType)
    {
        return _entityNamespaceOverrides.TryGetValue(entityType, out var syncNamespace)
            ? syncNamespace
            : NormalizeNamespace(_options.Namespace);
    }

    /// <summary>
    /// Null, empty or whitespace namespaces become DefaultNamespace.
    /// </summary>
    private static string NormalizeNamespace(string? syncNamespace)
    {
        return string.IsNullOrWhiteSpace(syncNamespace)
            ? DefaultNamespace
            : syncNamespace;
    }

    /// <summary>
    /// Produces lines such as "pull _default.Orders: Unknown sync error." when the transport gave
    /// no message.
    /// </summary>
    private static string FormatTableError(string operation, SyncEntityScope scope, string? errorMessage)
    {
        var error = string.IsNullOrWhiteSpace(errorMessage) ? "Unknown sync error." : errorMessage;
        return $"{operation} {scope.Namespace}.{scope.TableName}: {error}";
    }

    private static async Task<IReadOnlyDictionary<string, SyncCursorState>> GetCursorStatesAsync(
        SyncableDbContext dbContext,
        string syncNamespace,
        Dictionary<string, IReadOnlyDictionary<string, SyncCursorState>> cache)
    {
        // Reads the store only on the first request for a namespace during this run.
        if (!cache.TryGetValue(syncNamespace, out var cursorStates))
        {
            cursorStates = await dbContext.GetSyncCursorStatesAsync(syncNamespace);
            cache[syncNamespace] = cursorStates;
        }

        return cursorStates;
    }

    private static DateTime? NormalizeSinceTimestamp(SyncCursorState cursorState)
    {
        if (!cursorState.ServerTimestamp.HasValue)
            return null;

        // 修复游标污染：若 ServerRevision=0 但 ServerTimestamp 是明显异常的
        // 未来时间（超过当前时间 1 分钟），视为脏游标，重置为不限时间拉全量
        if (cursorState.ServerRevision <= 0 &&
            cursorState.ServerTimestamp.Value > DateTime.UtcNow.AddMinutes(1))
        {
            // For example, revision 0 with a timestamp two hours ahead returns null, so the caller
            // pulls from DateTime.MinValue.
            return null;
        }

        return cursorState.ServerTimestamp;
    }

    /// <summary>
    /// 获取某实体类型对应的 SyncableDbContext.GetStore&lt;T&gt; 泛型方法（带缓存）。
    /// 调用方通过反射调用该方法得到 store 实例。
    /// </summary>
    private static MethodInfo GetStoreMethodFor(Type entityType)
    {
        // GetOrAdd may run the factory more than once under contention; each result is an equal
        // closed method, so whichever is stored works.
        return _getStoreMethodCache.GetOrAdd(entityType, t =>
            typeof(SyncableDbContext)
                .GetMethod(nameof(SyncableDbContext.GetStore))!
                .MakeGenericMethod(t));
    }

    /// <summary>
    /// Closes ToJsonObject over the entity type; it is invoked with a null target, as a static
    /// method.
    /// </summary>
    private static MethodInfo ToJsonMethodFor(Type entityType)
    {
        return _toJsonMethodCache.GetOrAdd(entityType, t =>
            typeof(SyncableSerializer)
                .GetMethod(nameof(SyncableSerializer.ToJsonObject))!
                .MakeGenericMethod(t));
    }

    private static MethodInfo FromJsonMethodFor(Type entityType)
    {
        return _fromJsonMethodCache.GetOrAdd(entityType, t =>
            typeof(SyncableSerializer)
                .GetMethod(nameof(SyncableSerializer.FromJsonObject))!
                .MakeGenericMethod(t));
    }

    /// <summary>
    /// 通过反射获取某实体类型的待推送数据。
    /// 返回 (JSON 数组, 已推送行的 Id+Version 列表)。
    /// </summary>
    private async Task<(JsonArray json, List<KeyValuePair<string, SyncVersion>> pushedVersions)>
        GetPendingJsonAsync(SyncableDbContext dbContext, Type entityType)
    {
        // The store is looked up again on every call, not kept between calls.
        var storeMethod = GetStoreMethodFor(entityType);
        var store = storeMethod.Invoke(dbContext, null)!;

        // The method is found by name on the store's runtime type, since its closed generic type
        // is not known at compile time.
        var getPendingMethod = store.GetType().GetMethod("GetPendingChangesAsync")!;
        var changeSetTask = (Task)getPendingMethod.Invoke(store, null)!;
        await changeSetTask.ConfigureAwait(false);
        // Result is read by reflection because the task's closed Task<T> type is only known at
        // runtime.
        var changeSet = changeSetTask.GetType().GetProperty("Result")!.GetValue(changeSetTask)!;

        var itemsProp = changeSet.GetType().GetProperty("Items")!;
        var items = (System.Collections.IEnumerable)itemsProp.GetValue(changeSet)!;

        var json = new JsonArray();
        var pushedVersions = new List<KeyValuePair<string, SyncVersion>>();

        var toJson = ToJsonMethodFor(entityType);

        foreach (var item in items)
        {
            // The JSON array and the version list are filled in the same order, one entry per
            // pending item.
            var jsonObj = (JsonObject)toJson.Invoke(null, new[] { item })!;
            json.Add(jsonObj);

            // Each item must be a SyncableEntity so that its Id and SyncVersion can be recorded
            // for MarkSyncedAsync.
            var entity = (SyncableEntity)item;
            pushedVersions.Add(new KeyValuePair<string, SyncVersion>(
                entity.Id, entity.SyncVersion));
        }

        return (json, pushedVersions);
    }

    /// <summary>
    /// 推送成功后标记已同步。
    /// </summary>
    private async Task MarkSyncedAsync(
        SyncableDbContext dbContext,
        Type entityType,
        List<KeyValuePair<string, SyncVersion>> pushedVersions)
    {
        var storeMethod = GetStoreMethodFor(entityType);
        var store = storeMethod.Invoke(dbContext, null)!;

        // The overload is picked by its parameter type, so another MarkSyncedAsync overload on the
        // store is not chosen.
        var markMethod = store.GetType().GetMethod(
            "MarkSyncedAsync",
            [typeof(IEnumerable<KeyValuePair<string, SyncVersion>>)])!;

        await ((Task)markMethod.Invoke(store, [pushedVersions])!);
    }

    /// <summary>
    /// 将 JSON 数据反序列化并应用到远程变更里（通过反射调用 ApplyRemoteChangesAsync）。
    /// </summary>
    private async Task<int> ApplyPulledTableAsync(SyncableDbContext dbContext, Type entityType, JsonArray jsonArray)
    {
        // 1. 反序列化 JSON → 实体列表（使用强类型）
        var fromJson = FromJsonMethodFor(entityType);
        // Builds ChangeSet<T> and List<T> at runtime, so the store gets instances of the exact
        // closed types.
        var changeSetType = typeof(ChangeSet<>).MakeGenericType(entityType);
        var listType = typeof(List<>).MakeGenericType(entityType);
        var items = (System.Collections.IList)Activator.CreateInstance(listType)!;

        foreach (var jsonNode in jsonArray)
        {
            // Nodes that are not objects, including null entries, are skipped and not counted.
            if (jsonNode is not JsonObject jsonObject)
                continue;

            var entity = fromJson.Invoke(null, [jsonObject])!;
            items.Add(entity);
        }

        // 2. 构造强类型 ChangeSet<TEntity>
        var changeSet = Activator.CreateInstance(changeSetType)!;
        changeSetType.GetProperty("Items")!.SetValue(changeSet, items);

        // 3. 获取 store 并调用 ApplyRemoteChangesAsync
        var storeMethod = GetStoreMethodFor(entityType);
        var store = storeMethod.Invoke(dbContext, null)!;

        var applyMethod = store.GetType().GetMethod("ApplyRemoteChangesAsync")!;

        await ((Task)applyMethod.Invoke(store, [changeSet])!);
        // Returns the number of deserialized items: four objects plus one null node give 4.
        return items.Count;
    }

    /// <summary>
    /// Holds everything one table needs for a run: the entity type, table name, namespace and
    /// strategy.
    /// </summary>
    private sealed record SyncEntityScope(
        Type EntityType,
        string TableName,
        string Namespace,
        SyncStrategy Strategy)
    {
        /// <summary>
        /// The key compares by value, so scopes with the same namespace and table match in
        /// pushFailedTables.
        /// </summary>
        public SyncTableKey Key => new(Namespace, TableName);
    }

    private readonly record struct SyncTableKey(string Namespace, string TableName);

    /// <summary>
    /// None means no run holds the lock; the others record what kind of run is in flight.
    /// </summary>
    private enum SyncRunKind
    {
        None,
        Full,
        Realtime,
        Periodic,
        Manual
    }

    #endregion
    /// <summary>
    /// Stops the timer and any pending debounce before releasing the lock.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        // A run still holding the lock releases it when it ends, so the lock is disposed only
        // while it is free.
        if (_syncLock.Wait(0))
            _syncLock.Dispose();
    }
    /// <summary>
    /// Used whenever neither a registration nor the options supply a non-blank namespace.
    /// </summary>
    private const string DefaultNamespace = "_default";
    /// <summary>
    /// Reported when a realtime request cancelled this run and the caller's own token was not
    /// cancelled.
    /// </summary>
    private const string RealtimePreemptionMessage = "Sync was canceled to let realtime tables run.";
}
