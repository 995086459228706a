using NextUI.Core.Storage;
using NextUI.Core.Sync;
using SQLite;

namespace NextUI.Sync.Storage;

/// <summary>
/// Base of every row kept in a <see cref="SyncableDbContext"/>. The version and deletion time live
/// in __sync_versions rather than in the entity's table; the stores hydrate them on read.
/// </summary>
public abstract class SyncableEntity : ISyncableEntity
{
    [PrimaryKey]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The stored column behind <see cref="SyncState"/>. Its default is Pending, so a first save
    /// is found by the next push.
    /// </summary>
    public int SyncStateValue { get; set; }

    [Ignore]
    public SyncState SyncState
    {
        get => (SyncState)SyncStateValue;
        set => SyncStateValue = (int)value;
    }

    [Ignore]
    public SyncVersion SyncVersion { get; set; }

    [Ignore]
    public DateTime? SyncDeletedAt { get; set; }

    [Ignore]
    public bool IsDeleted => SyncDeletedAt.HasValue;
}
