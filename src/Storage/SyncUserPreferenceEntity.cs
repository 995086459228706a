using NextUI.Core;
using NextUI.Core.Sync;

namespace NextUI.Sync.Storage;

/// <summary>
/// Sync-only row shape for normalized <c>UserPreference</c> entries.
/// </summary>
/// <remarks>
/// This type intentionally lives in NextUI.Sync so NextUI.Core remains free of SQLite attributes.
/// </remarks>
[Syncable("userPreferences", Strategy = SyncStrategy.Merge)]
public sealed class SyncUserPreferenceEntity : SyncableEntity
{
    /// <summary>
    /// Builds the sync row id deterministically from the public sync slot identity.
    /// </summary>
    public static string BuildId(UserPreferenceSyncSlot slot) => slot.RecordId;

    /// <summary>
    /// None of these keys is reserved, so SyncContractValidator accepts this type.
    /// </summary>
    [Syncable("scopeKind")]
    public string ScopeKind { get; set; } = UserPreferenceSyncScopeKind.Anonymous.ToString();

    [Syncable("scopeId")]
    public string ScopeId { get; set; } = string.Empty;

    [Syncable("key")]
    public string PreferenceKey { get; set; } = string.Empty;

    [Syncable("value")]
    public string Value { get; set; } = string.Empty;
}
