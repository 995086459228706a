using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NextUI.Core.Sync;
using System.Text.Json;

namespace NextUI.Sync.Storage;

/// <summary>
/// Validates sync entity contracts and reserved key usage.
/// </summary>
/// <remarks>
/// Call <see cref="ValidateEntityType{T}()"/> when registering a custom table or
/// <see cref="SyncEntityMapping"/> so misconfigured syncable properties are rejected early.
/// </remarks>
public static class SyncContractValidator
{
    private static readonly string[] ReservedSyncKeysArray =
    [
        "rowId",
        "syncVersion",
        "deleted",
        "deletedAt",
        "serverRevision",
        "serverReceivedAt"
    ];

    /// <summary>
    /// Matching ignores case, so "RowId" or "DELETED" collide with a reserved key just as the exact
    /// spelling does.
    /// </summary>
    private static readonly HashSet<string> ReservedSyncKeysSet = new(ReservedSyncKeysArray, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Types that passed validation, so reflection runs once per type. The byte value is never
    /// read.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, byte> ValidatedTypes = new();

    /// <summary>
    /// The reserved sync keys that entities must not map syncable properties to.
    /// </summary>
    public static IReadOnlyCollection<string> ReservedSyncKeys => ReservedSyncKeysArray;

    /// <summary>
    /// Validates that <typeparamref name="T"/> follows sync entity conventions.
    /// </summary>
    /// <typeparam name="T">Entity type to validate.</typeparam>
    /// <exception cref="InvalidOperationException">
    /// Thrown when a syncable property uses a reserved sync key.
    /// </exception>
    public static void ValidateEntityType<T>() where T : SyncableEntity
    {
        ValidateEntityType(typeof(T));
    }

    /// <summary>
    /// Validates the provided entity type follows sync entity conventions.
    /// </summary>
    /// <param name="entityType">Entity type to validate.</param>
    /// <exception cref="InvalidOperationException">
    /// Thrown when a syncable property uses a reserved sync key.
    /// </exception>
    public static void ValidateEntityType(Type entityType)
    {
        ArgumentNullException.ThrowIfNull(entityType);

        // Checked before the cache lookup, so a non-syncable type is rejected on every call and
        // never cached.
        if (!typeof(SyncableEntity).IsAssignableFrom(entityType))
        {
            throw new InvalidOperationException(
                $"Type '{entityType.FullName}' must inherit from {nameof(SyncableEntity)} to be validated as a syncable entity.");
        }

        // GetOrAdd stores nothing when the factory throws, so a failing type keeps throwing on
        // every call. Under concurrency the factory may run more than once; this has no side
        // effects.
        _ = ValidatedTypes.GetOrAdd(entityType, static type =>
        {
            ValidateEntityTypeCore(type);
            return 0;
        });
    }

    private static void ValidateEntityTypeCore(Type entityType)
    {
        var properties = SyncableSerializer.GetSyncableProperties(entityType);

        foreach (var property in properties)
        {
            var key = GetSyncKey(property);
            if (!ReservedSyncKeysSet.Contains(key))
            {
                continue;
            }

            throw new InvalidOperationException(
                $"Syncable entity '{entityType.FullName}' maps property '{property.Name}' to reserved sync key '{key}'. " +
                $"Reserved keys: {string.Join(", ", ReservedSyncKeysArray)}.");
        }
    }

    internal static string GetSyncKey(PropertyInfo property)
    {
        ArgumentNullException.ThrowIfNull(property);
        // An explicit Syncable key wins. Without one the camelCase name is used, e.g. property
        // "DeletedAt" maps to "deletedAt", which is reserved.
        return property.GetCustomAttribute<SyncableAttribute>()?.Key ?? JsonNamingPolicy.CamelCase.ConvertName(property.Name);
    }
}
