/*
 * Keeps each table's server sync cursor, a revision number plus an optional server timestamp, in a
 * SQLite table keyed by namespace and table name. EnsureSchemaAsync has to run before the other
 * calls, since they read and write that table. UpsertAsync stores timestamps as UTC round-trip
 * strings, and GetAllAsync maps one namespace's rows through SyncCursorMetadataRow into
 * SyncCursorState values.
 */
using SQLite;

namespace NextUI.Sync.Storage;

internal static class SyncCursorMetadataStore
{
    private const string MetadataTableName = "__sync_cursors";
    private const string DefaultNamespace = "_default";

    public static Task EnsureSchemaAsync(SQLiteAsyncConnection db)
    {
        // IF NOT EXISTS makes repeated calls harmless and leaves existing cursors untouched.
        return db.ExecuteAsync(
            $"""
            CREATE TABLE IF NOT EXISTS {MetadataTableName} (
                namespace TEXT NOT NULL,
                table_name TEXT NOT NULL,
                server_revision INTEGER NOT NULL DEFAULT 0,
                server_timestamp TEXT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY (namespace, table_name)
            )
            """);
    }

    public static async Task<IReadOnlyDictionary<string, SyncCursorState>> GetAllAsync(
        SQLiteAsyncConnection db,
        string ns = DefaultNamespace)
    {
        var rows = await db.QueryAsync<SyncCursorMetadataRow>(
            $"""
            SELECT
                namespace AS Namespace,
                table_name AS TableName,
                server_revision AS ServerRevision,
                server_timestamp AS ServerTimestamp,
                updated_at AS UpdatedAt
            FROM {MetadataTableName}
            WHERE namespace = ?
            """,
            ns).ConfigureAwait(false);

        // The (namespace, table_name) primary key means each table name appears at most once here,
        // so ToDictionary meets no duplicate keys.
        return rows.ToDictionary(
            static x => x.TableName,
            static x => x.ToState(),
            StringComparer.Ordinal);
    }

    public static Task UpsertAsync(
        SQLiteAsyncConnection db,
        string tableName,
        long serverRevision,
        DateTime? serverTimestamp,
        string ns = DefaultNamespace)
    {
        // A null timestamp is stored as SQL NULL; otherwise it is converted to UTC first, so "O"
        // output ends in Z.
        var ts = serverTimestamp?.ToUniversalTime().ToString("O");
        var updatedAt = DateTime.UtcNow.ToString("O");

        // On a primary key clash, INSERT OR REPLACE overwrites the whole row, including
        // updated_at.
        return db.ExecuteAsync(
            $"""
            INSERT OR REPLACE INTO {MetadataTableName}
                (namespace, table_name, server_revision, server_timestamp, updated_at)
            VALUES (?, ?, ?, ?, ?)
            """,
            ns, tableName, serverRevision, ts, updatedAt);
    }

    // SQLite-net maps snake_case via ColumnAttribute only, so we use explicit names
    // that match the aliased column names from the SELECT.
    internal sealed class SyncCursorMetadataRow
    {
        public string Namespace { get; set; } = DefaultNamespace;
        public string TableName { get; set; } = "";
        public long ServerRevision { get; set; }
        public string? ServerTimestamp { get; set; }
        public string UpdatedAt { get; set; } = "";

        public SyncCursorState ToState()
        {
            // Empty or whitespace text means no timestamp; the parsed value is turned back into
            // UTC, matching what UpsertAsync wrote.
            var ts = string.IsNullOrWhiteSpace(ServerTimestamp)
                ? (DateTime?)null
                : DateTime.Parse(ServerTimestamp).ToUniversalTime();

            return new SyncCursorState(ServerRevision, ts);
        }
    }
}
