// Stand-in for the NextUI.AI.Abstractions agent contracts: only the members NextUI.Sync calls or
// implements.
namespace NextUI.AI.Abstractions;

public enum NextUIAgentDefinitionScope
{
    Installation,
}

public sealed record NextUIAgentDefinition
{
    public string AgentId { get; init; } = "";
    public NextUIAgentDefinitionScope Scope { get; init; }
    public string? ScopeId { get; init; }
}

public interface INextUIAgentDirectory
{
    event Action? Changed;
    ValueTask<IReadOnlyList<NextUIAgentDefinition>> ListAsync(CancellationToken cancellationToken = default);
    ValueTask<NextUIAgentDefinition?> GetAsync(string agentId, CancellationToken cancellationToken = default);
    ValueTask SaveAsync(NextUIAgentDefinition definition, CancellationToken cancellationToken = default);
    ValueTask DeleteAsync(string agentId, CancellationToken cancellationToken = default);
}
