/*
 * Copies data from older SQLite files into the current store, once per legacy file. The app
 * variant moves rows from the preferences and identity_storage tables into __kv under the "core"
 * and "identity" namespaces. The sync variant copies each given entity type's table by name. Both
 * open the old file read-only, then rename it with a ".migrated" suffix so the next start finds
 * nothing to do. Both swallow any failure so that a broken legacy file does not block startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace NextUI.Sync.Storage;

public static class DataStoreMigration
{
    public static async Task MigrateAppStorageAsync(SQLiteAsyncConnection db, string appDataRoot)
    {
        var legacyPath = Path.Combine(appDataRoot, "app-storage.db");
        // Returns at once when the legacy file is absent, which is also the case after a
        // successful rename.
        if (!File.Exists(legacyPath)) return;

        try
        {
            using var legacyDb = new SQLiteConnection(legacyPath, SQLiteOpenFlags.ReadOnly);

            if (TableExists(legacyDb, "preferences"))
            {
                var rows = legacyDb.Query<LegacyKv>("SELECT key, value FROM preferences");
                foreach (var row in rows)
                {
                    if (row.Key is null) continue;
                    // INSERT OR IGNORE keeps any value already stored for the same namespace and
                    // key, so existing rows win over legacy rows.
                    await db.ExecuteAsync(
                        "INSERT OR IGNORE INTO __kv (ns, key, value) VALUES (?, ?, ?)",
                        "core", row.Key, row.Value);
                }
            }

            if (TableExists(legacyDb, "identity_storage"))
            {
                var rows = legacyDb.Query<LegacyKv>("SELECT key, value FROM identity_storage");
                foreach (var row in rows)
                {
                    if (row.Key is null) continue;
                    await db.ExecuteAsync(
                        "INSERT OR IGNORE INTO __kv (ns, key, value) VALUES (?, ?, ?)",
                        "identity", row.Key, row.Value);
                }
            }

            // Windows can't rename a file that is still open.
            legacyDb.Close();
            var archivePath = legacyPath + ".migrated";
            // If an archive already exists, the legacy file stays in place and is migrated again
            // on the next start. Existing keys are unaffected because of INSERT OR IGNORE.
            if (!File.Exists(archivePath))
                File.Move(legacyPath, archivePath);
        }
        catch (Exception)
        {
            // Legacy migration is best-effort; a failure here should not block normal startup.
        }
    }

    public static async Task MigrateSyncDbAsync(SQLiteAsyncConnection db, string userDir, IReadOnlyList<Type> entityTypes)
    {
        var legacyPath = Path.Combine(userDir, "sync.db");
        if (!File.Exists(legacyPath)) return;

        try
        {
            using var legacyDb = new SQLiteConnection(legacyPath, SQLiteOpenFlags.ReadOnly);

            foreach (var entityType in entityTypes)
            {
                var tableName = entityType.Name;
                if (!TableExists(legacyDb, tableName)) continue;

                // Creates the target table from the entity mapping first, so the inserts below
                // have a table to write into.
                await db.CreateTableAsync(entityType);

                var mapping = new TableMapping(entityType);
                // The table name is the CLR type name, quoted as an identifier. Rows are read
                // through the same mapping that is used to insert them.
                var rows = legacyDb.Query(mapping, $"SELECT * FROM \"{tableName}\"");
                foreach (var row in rows)
                {
                    // Each row is upserted on its own and any failure is dropped, so one bad row
                    // does not stop the rest. Unlike the app migration, legacy rows here replace
                    // existing rows with the same primary key.
                    try { await db.InsertOrReplaceAsync(row); }
                    catch { }
                }
            }

            // Windows can't rename a file that is still open.
            legacyDb.Close();
            var archivePath = legacyPath + ".migrated";
            if (!File.Exists(archivePath))
                File.Move(legacyPath, archivePath);
        }
        catch (Exception)
        {
            // Legacy migration is best-effort; a failure here should not block normal startup.
        }
    }

    /// <summary>
    /// Counts sqlite_master entries of type table with exactly this name.
    /// </summary>
    static bool TableExists(SQLiteConnection db, string tableName) =>
        db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?",
            tableName) > 0;

    class LegacyKv
    {
        [Column("key")] public string? Key { get; set; }
        [Column("value")] public string? Value { get; set; }
    }
}
