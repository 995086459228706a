using NextUI.Core.Sync;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Agents;

/// <summary>
/// A user-defined agent definition persisted for cross-device sync.
/// </summary>
[Syncable("agentDefinitions", Strategy = SyncStrategy.Crdt)]
public sealed class SyncAgentDefinitionEntity : SyncableEntity
{
    /// <summary>
    /// Stable agent identifier.
    /// </summary>
    public string AgentId { get; set; } = string.Empty;

    /// <summary>
    /// JSON-serialized agent definition payload.
    /// </summary>
    public string DefinitionJson { get; set; } = string.Empty;
}
