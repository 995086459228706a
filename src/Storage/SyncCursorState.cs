namespace NextUI.Sync.Storage;

/// <summary>
/// Internal server-sync cursor metadata for a single table.
/// </summary>
internal readonly record struct SyncCursorState(
    long ServerRevision,
    DateTime? ServerTimestamp);
