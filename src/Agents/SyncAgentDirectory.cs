/*
 * Keeps agent definitions as JSON rows in the current user's syncable store, and hands every
 * operation to the wrapped fallback directory when there is no accessor or no current context.
 * Each public call first resolves the store through GetStoreAsync. When seeding is enabled, that
 * step copies the fallback's definitions into the store once per context. It also subscribes to
 * the store's entity changes once per store. Both bookkeeping tables hold their keys weakly, so
 * they do not keep contexts or stores alive. Changed is raised for local saves and deletes, store
 * entity changes, fallback changes and seeding that added rows.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NextUI.AI.Abstractions;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Agents;

/// <summary>
/// <see cref="INextUIAgentDirectory"/> backed by a per-user <see cref="SyncableStore{TEntity}"/> so UI-managed agents reuse
/// the existing per-user SQLite storage. Falls back to the wrapped directory when no user database is available.
/// </summary>
public sealed class SyncAgentDirectory : INextUIAgentDirectory
{
    /// <summary>
    /// Enums are written as their names and null properties are omitted, so the stored JSON depends
    /// on these options and the same options must be used to read it back.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerOptions.Default)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ISyncableDbContextAccessor? _dbContexts;
    private readonly INextUIAgentDirectory _fallback;
    private readonly bool _seedFromFallback;
    /// <summary>
    /// Serializes seeding across concurrent callers; EnsureSeededAsync checks _seededContexts
    /// before and again after waiting on it.
    /// </summary>
    private readonly SemaphoreSlim _seedGate = new(1, 1);
    private readonly object _registrationGate = new();
    /// <summary>
    /// Records which stores already have OnStoreEntityChanged attached, so each store gets the
    /// handler only once.
    /// </summary>
    private readonly ConditionalWeakTable<SyncableStore<SyncAgentDefinitionEntity>, object> _subscribedStores = new();
    private readonly ConditionalWeakTable<SyncableDbContext, object> _seededContexts = new();
    private static readonly object Marker = new();

    public SyncAgentDirectory(ISyncableDbContextAccessor? dbContexts, INextUIAgentDirectory fallback,
        bool seedFromFallback = false)
    {
        _dbContexts = dbContexts;
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        _seedFromFallback = seedFromFallback;
        // Fallback changes are forwarded for the whole lifetime of this instance, even while calls
        // are served from the user store.
        _fallback.Changed += RaiseChanged;
    }

    public event Action? Changed;

    public async ValueTask<IReadOnlyList<NextUIAgentDefinition>> ListAsync(CancellationToken cancellationToken = default)
    {
        if (await GetStoreAsync(cancellationToken).ConfigureAwait(false) is not { } store)
            return await _fallback.ListAsync(cancellationToken).ConfigureAwait(false);

        var rows = await store.QueryAsync().ConfigureAwait(false);
        // Soft-deleted rows are skipped, and rows whose JSON fails to parse or lacks an AgentId
        // are silently dropped; ordinal ordering by AgentId gives a stable list.
        return rows.Where(row => !row.IsDeleted)
            .Select(TryDeserialize)
            .Where(definition => definition is not null)
            .Select(definition => definition!)
            .OrderBy(definition => definition.AgentId, StringComparer.Ordinal)
            .ToArray();
    }

    public async ValueTask<NextUIAgentDefinition?> GetAsync(string agentId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        if (await GetStoreAsync(cancellationToken).ConfigureAwait(false) is not { } store)
            return await _fallback.GetAsync(agentId, cancellationToken).ConfigureAwait(false);

        // The lookup uses the sanitized id, so "a.b" and "a_b" resolve to the same row.
        var row = await store.GetAsync(SanitizeId(agentId)).ConfigureAwait(false);
        return row is null || row.IsDeleted ? null : TryDeserialize(row);
    }

    public async ValueTask SaveAsync(NextUIAgentDefinition definition, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentException.ThrowIfNullOrWhiteSpace(definition.AgentId, nameof(definition.AgentId));
        if (await GetStoreAsync(cancellationToken).ConfigureAwait(false) is not { } store)
        {
            await _fallback.SaveAsync(definition, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The row Id is the sanitized AgentId, so two definitions whose ids sanitize alike get the
        // same Id.
        await store.SaveAsync(ToEntity(definition)).ConfigureAwait(false);
        RaiseChanged();
    }

    public async ValueTask DeleteAsync(string agentId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(agentId);
        if (await GetStoreAsync(cancellationToken).ConfigureAwait(false) is not { } store)
        {
            await _fallback.DeleteAsync(agentId, cancellationToken).ConfigureAwait(false);
            return;
        }

        var id = SanitizeId(agentId);
        var existing = await store.GetAsync(id).ConfigureAwait(false);
        // A missing or already deleted row returns without deleting or raising Changed, so a
        // repeated delete does nothing.
        if (existing is null || existing.IsDeleted)
            return;

        await store.DeleteAsync(id).ConfigureAwait(false);
        RaiseChanged();
    }

    private async ValueTask<SyncableStore<SyncAgentDefinitionEntity>?> GetStoreAsync(CancellationToken cancellationToken)
    {
        if (_dbContexts is null)
            return null;

        var context = await _dbContexts.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (context is null)
            return null;

        var store = context.GetStore<SyncAgentDefinitionEntity>();
        if (_seedFromFallback)
            await EnsureSeededAsync(context, store, cancellationToken).ConfigureAwait(false);

        lock (_registrationGate)
        {
            // Checking and adding under the lock keeps two concurrent first calls from both
            // attaching the handler; adding a duplicate key to the table would throw.
            if (!_subscribedStores.TryGetValue(store, out _))
            {
                _subscribedStores.Add(store, Marker);
                store.EntityChanged += OnStoreEntityChanged;
            }
        }

        return store;
    }

    private async Task EnsureSeededAsync(SyncableDbContext context, SyncableStore<SyncAgentDefinitionEntity> store,
        CancellationToken cancellationToken)
    {
        // Fast path without the gate once this context has been seeded.
        if (_seededContexts.TryGetValue(context, out _))
            return;

        var seededCount = 0;
        await _seedGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-checked under the gate because another caller may have finished seeding while
            // this one waited.
            if (_seededContexts.TryGetValue(context, out _))
                return;

            var fallbackDefinitions = await _fallback.ListAsync(cancellationToken).ConfigureAwait(false);
            // With an empty fallback list, the context is still marked seeded and the fallback is
            // not asked again.
            if (fallbackDefinitions.Count > 0)
            {
                var existing = await store.QueryAsync().ConfigureAwait(false);
                var presentIds = new HashSet<string>(existing.Select(row => row.Id), StringComparer.Ordinal);
                foreach (var definition in fallbackDefinitions)
                {
                    if (definition is null || string.IsNullOrWhiteSpace(definition.AgentId))
                        continue;

                    var entityId = SanitizeId(definition.AgentId);
                    // Skips ids already in the store or seen earlier in this loop, so the first
                    // definition per sanitized id wins: "my.agent" and "my_agent" both map to
                    // "my_agent", and only the first is saved.
                    if (!presentIds.Add(entityId))
                        continue;

                    // Imported/seeded rows are always installation-scoped so they never strand in a per-user database.
                    var seeded = definition with { Scope = NextUIAgentDefinitionScope.Installation, ScopeId = null };
                    await store.SaveAsync(ToEntity(seeded)).ConfigureAwait(false);
                    seededCount++;
                }
            }

            // Reached only on success; after a failure or cancellation the context stays unmarked,
            // so a later call retries, and rows saved before the failure are then skipped by
            // presentIds.
            _seededContexts.Add(context, Marker);
        }
        finally
        {
            _seedGate.Release();
            // Changed is raised after the gate is released, so a handler that calls back into this
            // directory does not wait on the non-reentrant semaphore.
            if (seededCount > 0)
                RaiseChanged();
        }
    }

    private void OnStoreEntityChanged(SyncAgentDefinitionEntity _) => RaiseChanged();

    private void RaiseChanged() => Changed?.Invoke();

    private static SyncAgentDefinitionEntity ToEntity(NextUIAgentDefinition definition) => new()
    {
        Id = SanitizeId(definition.AgentId),
        AgentId = definition.AgentId,
        DefinitionJson = JsonSerializer.Serialize(definition, SerializerOptions),
    };

    private static NextUIAgentDefinition? TryDeserialize(SyncAgentDefinitionEntity row)
    {
        try
        {
            var definition = JsonSerializer.Deserialize<NextUIAgentDefinition>(row.DefinitionJson, SerializerOptions);
            // A definition that parses but has a blank AgentId is treated as unreadable.
            return definition is null || string.IsNullOrWhiteSpace(definition.AgentId) ? null : definition;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each character other than a letter, a digit, '-' or '_' becomes '_' and the length is kept,
    /// so "team/agent.v2" becomes "team_agent_v2".
    /// </summary>
    private static string SanitizeId(string value) => new(value
        .Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_')
        .ToArray());
}
