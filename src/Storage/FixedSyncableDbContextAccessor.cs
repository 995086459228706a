/*
 * Serves a single SyncableDbContext whatever user is asked for, creating it lazily through the
 * wrapped Lazy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NextUI.Sync.Storage;

internal sealed class FixedSyncableDbContextAccessor : ISyncableDbContextAccessor
{
    private readonly Lazy<SyncableDbContext> _lazyDbContext;

    public FixedSyncableDbContextAccessor(SyncableDbContext dbContext)
        : this(new Lazy<SyncableDbContext>(() => dbContext))
    {
    }

    public FixedSyncableDbContextAccessor(Lazy<SyncableDbContext> lazyDbContext)
    {
        _lazyDbContext = lazyDbContext ?? throw new ArgumentNullException(nameof(lazyDbContext));
    }

    public SyncableDbContext? TryGetCurrent()
    {
        return _lazyDbContext.IsValueCreated ? _lazyDbContext.Value : null;
    }

    public async Task<SyncableDbContext> GetCurrentAsync(CancellationToken ct = default)
    {
        // Task.Run moves the Lazy factory off the caller's thread. The token only cancels if it
        // fires before that work starts.
        return await Task.Run(() => _lazyDbContext.Value, ct).ConfigureAwait(false);
    }

    public Task<SyncableDbContext> GetForUserAsync(string userId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        // The user id is validated but otherwise ignored.
        return GetCurrentAsync(ct);
    }
}
