using NextUI.Core.Sync;

namespace NextUI.Sync.Storage;

/// <summary>
/// Internal machine metadata attached to a synced domain row.
/// </summary>
internal readonly record struct SyncRowMetadata(
    SyncVersion SyncVersion,
    DateTime? SyncDeletedAt);
