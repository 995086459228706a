using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using NextUI.Core.Sync;

namespace NextUI.Sync.Storage;

/// <summary>
/// Maps entities to the rows HttpSyncTransport sends and parses: rowId, data keyed by each
/// property's sync key, syncVersion, deleted and deletedAt.
/// </summary>
public static class SyncableSerializer
{
    /// <summary>
    /// The class's [Syncable] key, such as "agentDefinitions"; the type's name without one.
    /// </summary>
    public static string GetTableName(Type entityType) =>
        entityType.GetCustomAttribute<SyncableAttribute>()?.Key ?? entityType.Name;

    /// <summary>
    /// The entity's own public read-write properties. SyncableEntity's members are the row's
    /// metadata and travel beside the data, not in it.
    /// </summary>
    public static IReadOnlyList<PropertyInfo> GetSyncableProperties(Type entityType) =>
        entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.DeclaringType != typeof(SyncableEntity)
                && property.CanRead
                && property.CanWrite
                && property.GetIndexParameters().Length == 0)
            .ToArray();

    public static JsonObject ToJsonObject<T>(T entity) where T : SyncableEntity
    {
        var data = new JsonObject();
        foreach (var property in GetSyncableProperties(typeof(T)))
        {
            data[SyncContractValidator.GetSyncKey(property)] =
                JsonSerializer.SerializeToNode(property.GetValue(entity), property.PropertyType);
        }

        var row = new JsonObject
        {
            ["rowId"] = entity.Id,
            ["data"] = data,
            ["deleted"] = entity.IsDeleted,
        };
        // A row never versioned locally goes without one; the transport then stamps it with the
        // push time.
        if (!entity.SyncVersion.IsDefault)
            row["syncVersion"] = JsonSerializer.SerializeToNode(entity.SyncVersion);
        if (entity.SyncDeletedAt is { } deletedAt)
            row["deletedAt"] = deletedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        return row;
    }

    public static T FromJsonObject<T>(JsonObject row) where T : SyncableEntity, new()
    {
        var entity = new T { Id = (row["rowId"] ?? row["id"])?.GetValue<string>() ?? string.Empty };
        // Rows without a "data" object carry their fields beside the reserved keys, which no
        // property may map to.
        var data = row["data"] as JsonObject ?? row;
        foreach (var property in GetSyncableProperties(typeof(T)))
        {
            if (!data.TryGetPropertyValue(SyncContractValidator.GetSyncKey(property), out var value))
                continue;

            // A null can't go into a non-nullable value type, so that property keeps its default.
            if (value is null && property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) is null)
                continue;

            property.SetValue(entity, value?.Deserialize(property.PropertyType));
        }

        if (row["syncVersion"] is JsonObject version)
            entity.SyncVersion = version.Deserialize<SyncVersion>();
        if (row["deletedAt"] is JsonValue deletedAt)
        {
            entity.SyncDeletedAt = DateTimeOffset.Parse(
                deletedAt.GetValue<string>(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal).UtcDateTime;
        }

        return entity;
    }

    /// <summary>
    /// The version of a row that has only a time, such as a tombstone written before versions
    /// existed. Node 0 is never a clock's, so such a version loses a tie to any minted one.
    /// </summary>
    public static SyncVersion CreateLegacySyncVersion(DateTime utcTime) =>
        new(utcTime.ToUniversalTime().Ticks, 0, 0);
}
