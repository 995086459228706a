/*
 * Registers SyncAgentDirectory as the singleton agent directory, wrapping a fallback built by the
 * caller's factory. The agent entity type is registered with the syncable storage unless a
 * matching registration instance is already present.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using NextUI.AI.Abstractions;
using NextUI.Sync.Storage;

namespace NextUI.Sync.Agents;

public static class SyncAgentDirectoryServiceCollectionExtensions
{
    /// <summary>
    /// Registers the per-user sync-entity table and the <see cref="SyncAgentDirectory"/> as the
    /// <see cref="INextUIAgentDirectory"/> implementation.
    /// </summary>
    public static IServiceCollection AddSyncAgentDirectory(this IServiceCollection services,
        Func<IServiceProvider, INextUIAgentDirectory> fallbackFactory, bool seedFromFallback = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(fallbackFactory);

        // Only registrations added as instances are detected, which keeps repeated calls from
        // registering the entity type twice.
        if (!services.Any(descriptor =>
                descriptor.ServiceType == typeof(SyncableEntityRegistration) &&
                descriptor.ImplementationInstance is SyncableEntityRegistration registration &&
                registration.EntityType == typeof(SyncAgentDefinitionEntity)))
        {
            services.AddSyncableEntity<SyncAgentDefinitionEntity>();
        }

        // TryAdd leaves an existing INextUIAgentDirectory registration in place, in which case
        // fallbackFactory is never called; a missing accessor resolves to null, and the directory
        // then always uses the fallback.
        services.TryAddSingleton<INextUIAgentDirectory>(sp => new SyncAgentDirectory(
            sp.GetService<ISyncableDbContextAccessor>(),
            fallbackFactory(sp),
            seedFromFallback));
        return services;
    }
}
