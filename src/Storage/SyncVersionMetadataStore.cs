/*
 * Stores version metadata for synced rows (physical ticks, logical counter, node id and an
 * optional deletion time) in a SQLite side table keyed by table name and row id. EnsureSchemaAsync
 * creates the table and adds the deleted_at_utc column when it is absent. GetAsync and
 * GetManyAsync map stored rows to SyncRowMetadata, and UpsertAsync replaces a row's whole record.
 */
using NextUI.Core.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace NextUI.Sync.Storage;

internal static class SyncVersionMetadataStore
{
    /// <summary>
    /// GetAsync and UpsertAsync spell the table name out in their SQL rather than using this
    /// constant, so a rename must change them too.
    /// </summary>
    private const string MetadataTableName = "__sync_versions";

    public static async Task EnsureSchemaAsync(SQLiteAsyncConnection db)
    {
        await db.ExecuteAsync($"""
            CREATE TABLE IF NOT EXISTS {MetadataTableName} (
                table_name TEXT NOT NULL,
                row_id TEXT NOT NULL,
                physical_ticks INTEGER NOT NULL,
                logical_counter INTEGER NOT NULL,
                node_id INTEGER NOT NULL,
                deleted_at_utc TEXT NULL,
                PRIMARY KEY (table_name, row_id)
            )
            """).ConfigureAwait(false);

        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a table without
        // deleted_at_utc gets it added here, with NULL in its existing rows.
        var columns = await db.QueryAsync<PragmaColumnInfo>($"PRAGMA table_info({MetadataTableName})")
            .ConfigureAwait(false);
        if (columns.All(x => !string.Equals(x.Name, "deleted_at_utc", StringComparison.OrdinalIgnoreCase)))
        {
            await db.ExecuteAsync($"ALTER TABLE {MetadataTableName} ADD COLUMN deleted_at_utc TEXT NULL")
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns null when the pair has no row.
    /// </summary>
    public static async Task<SyncRowMetadata?> GetAsync(SQLiteAsyncConnection db, string tableName, string rowId)
    {
        var row = (await db.QueryAsync<SyncVersionMetadataRow>(
                """
                SELECT
                    table_name AS TableName,
                    row_id AS RowId,
                    physical_ticks AS PhysicalTicks,
                    logical_counter AS LogicalCounter,
                    node_id AS NodeId,
                    deleted_at_utc AS DeletedAtUtc
                FROM __sync_versions
                WHERE table_name = ? AND row_id = ?
                LIMIT 1
                """,
                tableName,
                rowId)
            .ConfigureAwait(false)).FirstOrDefault();

        return row?.ToSyncRowMetadata();
    }

    public static async Task<IReadOnlyDictionary<string, SyncRowMetadata>> GetManyAsync(
        SQLiteAsyncConnection db,
        string tableName,
        IEnumerable<string> rowIds)
    {
        // Blank ids are dropped and duplicates removed; for example ["a", "a", ""] becomes one "?"
        // placeholder with parameters [tableName, "a"].
        var ids = rowIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // An empty id list returns an empty map without querying.
        if (ids.Length == 0)
            return new Dictionary<string, SyncRowMetadata>(StringComparer.Ordinal);

        var idPlaceholders = string.Join(", ", Enumerable.Repeat("?", ids.Length));
        var rows = await db.QueryAsync<SyncVersionMetadataRow>(
                $"""
                SELECT
                    table_name AS TableName,
                    row_id AS RowId,
                    physical_ticks AS PhysicalTicks,
                    logical_counter AS LogicalCounter,
                    node_id AS NodeId,
                    deleted_at_utc AS DeletedAtUtc
                FROM {MetadataTableName}
                WHERE table_name = ? AND row_id IN ({idPlaceholders})
                """,
                new object[] { tableName }.Concat(ids.Cast<object>()).ToArray())
            .ConfigureAwait(false);

        // The primary key makes RowId unique within one table name, so keys cannot collide; ids
        // with no row are absent from the map.
        return rows.ToDictionary(
            x => x.RowId,
            x => x.ToSyncRowMetadata(),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites any existing row for the pair; the deletion time is stored as a
    /// round-trip "O" UTC string or NULL, and a DateTime of Unspecified kind is treated as local by
    /// ToUniversalTime.
    /// </summary>
    public static Task UpsertAsync(SQLiteAsyncConnection db, string tableName, string rowId, SyncVersion version, DateTime? syncDeletedAt) =>
        db.ExecuteAsync(
            """
            INSERT OR REPLACE INTO __sync_versions
                (table_name, row_id, physical_ticks, logical_counter, node_id, deleted_at_utc)
            VALUES (?, ?, ?, ?, ?, ?)
            """,
            tableName,
            rowId,
            version.PhysicalTicksUtc,
            version.LogicalCounter,
            version.NodeId,
            syncDeletedAt?.ToUniversalTime().ToString("O"));

    /// <summary>
    /// Property names match the column aliases in the SELECT statements.
    /// </summary>
    private sealed class SyncVersionMetadataRow
    {
        public string TableName { get; set; } = "";
        public string RowId { get; set; } = "";
        public long PhysicalTicks { get; set; }
        public int LogicalCounter { get; set; }
        public long NodeId { get; set; }
        public string? DeletedAtUtc { get; set; }

        /// <summary>
        /// The checked context makes the narrowing casts throw OverflowException, for example when
        /// LogicalCounter is 70000 or NodeId is negative; a blank deletion time maps to null.
        /// </summary>
        public SyncRowMetadata ToSyncRowMetadata() =>
            new(
                checked(new SyncVersion(PhysicalTicks, (ushort)LogicalCounter, (uint)NodeId)),
                SyncDeletedAt: string.IsNullOrWhiteSpace(DeletedAtUtc)
                    ? null
                    : DateTime.Parse(DeletedAtUtc!).ToUniversalTime());
    }

    private sealed class PragmaColumnInfo
    {
        public string Name { get; set; } = "";
    }
}
