/*
 * Holds a read-only list of syncable entities, empty by default, and its count.
 */
using System.Collections.Generic;

namespace NextUI.Sync.Storage;

public class ChangeSet<T> where T : SyncableEntity
{
    public IReadOnlyList<T> Items { get; init; } = System.Array.Empty<T>();
    public int Count => Items.Count;
}
