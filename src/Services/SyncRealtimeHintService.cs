using System.Collections.Concurrent;
using NextUI.Core.Sync;
using NextUI.Sync.Engine;

namespace NextUI.Sync.Services;

/// <summary>
/// Once started, waits on the data server for hints on the tables registered with
/// AddSyncRealtimeHintTable and runs a realtime sync of each hinted table.
/// </summary>
public sealed class SyncRealtimeHintService : ISyncRealtimeHintService, IDisposable
{
    private readonly ISyncRealtimeHintTransport _transport;
    private readonly ISyncEngine _engine;
    private readonly SyncOptions _options;
    private readonly IReadOnlyList<SyncRealtimeHintRegistration> _registrations;
    private readonly ICurrentUserProvider? _userProvider;
    private readonly ISyncUserIdProvider? _syncUserIdProvider;
    private readonly object _gate = new();
    /// <summary>Tables waiting out the debounce; a further hint for one of them adds no run.</summary>
    private readonly ConcurrentDictionary<string, byte> _scheduledTables = new(StringComparer.Ordinal);
    private CancellationTokenSource? _loopCts;
    private Task? _loop;

    public SyncRealtimeHintService(
        ISyncRealtimeHintTransport transport,
        ISyncEngine engine,
        SyncOptions options,
        IEnumerable<SyncRealtimeHintRegistration> registrations,
        ICurrentUserProvider? userProvider,
        ISyncUserIdProvider? syncUserIdProvider)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _registrations = registrations.ToArray();
        _userProvider = userProvider;
        _syncUserIdProvider = syncUserIdProvider;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // With no hint tables there is nothing to wait on.
            if (_loop is null && _registrations.Count > 0)
            {
                _loopCts = new CancellationTokenSource();
                var token = _loopCts.Token;
                _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
            }
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        Task? loop;
        lock (_gate)
        {
            loop = _loop;
            _loopCts?.Cancel();
            _loop = null;
            _loopCts = null;
        }

        if (loop is not null)
            await loop.WaitAsync(ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _loopCts?.Cancel();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var reconnectDelay = _options.RealtimeReconnectInitialDelay;
        var seenRevisions = new Dictionary<SyncRealtimeHintRegistration, long>();
        string? seenUserId = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var userId = GetUserId();
                if (!_options.RealtimeHintsEnabled || string.IsNullOrWhiteSpace(userId))
                {
                    // Looked at again after a pause: hints may be enabled or a user sign in later.
                    await Task.Delay(_options.RealtimeReconnectInitialDelay, ct).ConfigureAwait(false);
                    continue;
                }

                // Revisions seen for one user say nothing about another's tables.
                if (!string.Equals(userId, seenUserId, StringComparison.Ordinal))
                {
                    seenRevisions.Clear();
                    seenUserId = userId;
                }

                var seen = _registrations
                    .Select(registration => new SyncRealtimeHint(
                        registration.TableName,
                        registration.Namespace,
                        seenRevisions.GetValueOrDefault(registration)))
                    .ToArray();
                var hints = await _transport.WaitForHintsAsync(userId, seen, ct).ConfigureAwait(false);
                foreach (var hint in hints)
                {
                    var registration = new SyncRealtimeHintRegistration(hint.TableName, hint.Namespace);
                    seenRevisions[registration] = Math.Max(seenRevisions.GetValueOrDefault(registration), hint.Revision);
                    ScheduleSync(hint.TableName, ct);
                }

                reconnectDelay = _options.RealtimeReconnectInitialDelay;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // The server or the network failed: reconnect after a delay that doubles up to
                // the maximum while failures go on.
                try
                {
                    await Task.Delay(reconnectDelay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                reconnectDelay = TimeSpan.FromTicks(Math.Min(reconnectDelay.Ticks * 2, _options.RealtimeReconnectMaxDelay.Ticks));
            }
        }
    }

    private void ScheduleSync(string tableName, CancellationToken ct)
    {
        if (!_scheduledTables.TryAdd(tableName, 0))
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_options.RealtimeSyncDebounce, ct).ConfigureAwait(false);
                // Cleared before the run, so a hint that lands during it gets a run of its own.
                _scheduledTables.TryRemove(tableName, out _);
                await _engine.SyncRealtimeAsync(tableName, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Stopped while waiting; the run is dropped with the loop.
            }
            finally
            {
                _scheduledTables.TryRemove(tableName, out _);
            }
        }, CancellationToken.None);
    }

    private string? GetUserId()
    {
        var syncUserId = _syncUserIdProvider?.SyncUserId;
        return string.IsNullOrWhiteSpace(syncUserId) ? _userProvider?.UserId : syncUserId;
    }
}
