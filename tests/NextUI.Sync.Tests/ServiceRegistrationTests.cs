/*
 * Checks service registration. AddNextUISync must resolve the expected concrete type for each sync
 * interface and must not register the preference entity twice. AddSyncableEntity must reject an
 * entity with a property mapped to a reserved key before it adds anything.
 * AddSyncRealtimeHintTable must reject blank names and collapse duplicate tables. The nested
 * entity types each trip the reserved-key check in a different way.
 */
using Microsoft.Extensions.DependencyInjection;
using NextUI.Core;
using NextUI.Core.Sync;
using NextUI.Sync.Clock;
using NextUI.Sync.Engine;
using NextUI.Sync.Services;
using NextUI.Sync.Storage;
using NextUI.Sync.Transport;

namespace NextUI.Sync.Tests;

public class ServiceRegistrationTests
{
    [Fact]
    public async Task AddNextUISync_ResolvesEveryService()
    {
        // Also registers "notes" as a realtime hint table so the hint services have a table to
        // serve.
        await using var device = new Device(configure: services => services.AddNextUISync().AddSyncRealtimeHintTable("notes"));

        Assert.IsType<SyncEngine>(device.Get<ISyncEngine>());
        Assert.IsType<HttpSyncTransport>(device.Get<ISyncTransport>());
        Assert.IsType<HybridLogicalSyncClock>(device.Get<ISyncClock>());
        Assert.IsType<SyncUserPreferenceStore>(device.Get<IUserPreferenceSyncStore>());
        Assert.IsType<SyncChangeDetector>(device.Get<ISyncChangeDetector>());
        Assert.IsType<HttpSyncRealtimeHintTransport>(device.Get<ISyncRealtimeHintTransport>());
        Assert.IsType<SyncRealtimeHintService>(device.Get<ISyncRealtimeHintService>());
        Assert.NotNull(device.Get<SyncLogStore>());
        var status = Assert.IsType<SyncStatusService>(device.Get<ISyncStatusService>());
        // The status service and the pending-status reporter resolve to one shared instance, so
        // pending updates reach the displayed status.
        Assert.Same(status, device.Get<ISyncPendingStatusReporter>());
        // A second AddNextUISync adds the preference entity no second time.
        Assert.Equal(
            [typeof(SyncUserPreferenceEntity), typeof(Note)],
            device.Services.GetServices<SyncableEntityRegistration>().Select(registration => registration.EntityType));
        // The database context registers the same entity types in the same order as the service
        // registrations.
        Assert.Equal(
            [typeof(SyncUserPreferenceEntity), typeof(Note)],
            (await device.ContextAsync()).RegisteredEntityTypes);
    }

    [Fact]
    public void AddSyncableEntity_RejectsAPropertyMappedToAReservedKey()
    {
        var services = new ServiceCollection();

        // The DeletedAt property is checked under the key "deletedAt", which the message names as
        // reserved.
        var byName = Assert.Throws<InvalidOperationException>(() => services.AddSyncableEntity<NamedDeletedAt>());
        // Here the reserved key "ROWID" comes from an explicit Syncable attribute and not from the
        // property name.
        var byKey = Assert.Throws<InvalidOperationException>(() => services.AddSyncableEntity<KeyedRowId>());

        Assert.Contains("'deletedAt'", byName.Message);
        Assert.Contains("'ROWID'", byKey.Message);
        // A rejected entity leaves the collection empty, so nothing is half-registered.
        Assert.Empty(services);
    }

    [Fact]
    public void AddSyncRealtimeHintTable_RejectsABlankNameAndAddsATableOnce()
    {
        var services = new ServiceCollection();

        // A name of only whitespace counts as blank.
        Assert.Throws<ArgumentException>(() => services.AddSyncRealtimeHintTable(" "));
        services.AddSyncRealtimeHintTable("notes").AddSyncRealtimeHintTable("notes").AddSyncRealtimeHintTable("notes", "work");

        // A repeated ("notes") registration collapses to one, while a second argument makes a
        // distinct registration; record equality compares them.
        Assert.Equal(
            [new SyncRealtimeHintRegistration("notes"), new SyncRealtimeHintRegistration("notes", "work")],
            services.Select(descriptor => descriptor.ImplementationInstance));
    }

    public sealed class NamedDeletedAt : SyncableEntity
    {
        public DateTime? DeletedAt { get; set; }
    }

    public sealed class KeyedRowId : SyncableEntity
    {
        [Syncable("ROWID")]
        public string Other { get; set; } = "";
    }
}
