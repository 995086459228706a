// Stand-in for the data server's storage: rows in memory per user, namespace and table.
using System.Text.Json;
using System.Text.Json.Nodes;
using NextUI.Core.Sync;

namespace NextUI.DataServer;

/// <summary>A row as a push sends it, compact or legacy.</summary>
public sealed record IncomingRow(string RowId, JsonObject Data, JsonObject? SyncVersion, bool Deleted, string? DeletedAt)
{
    private static readonly string[] ReservedKeys = ["id", "rowId", "ts", "deletedTs", "deleted", "deletedAt", "syncVersion"];

    /// <summary>Null when the table isn't {dataColumns, compactRows}.</summary>
    public static IReadOnlyList<IncomingRow>? FromCompact(JsonObject table)
    {
        if (table["dataColumns"] is not JsonArray columns || table["compactRows"] is not JsonArray compactRows)
            return null;

        var names = columns.Select(column => column?.GetValue<string>() ?? "").ToArray();
        return compactRows.OfType<JsonObject>().Select(row =>
        {
            var values = row["values"] as JsonArray ?? [];
            var data = new JsonObject();
            for (var i = 0; i < names.Length; i++)
                data[names[i]] = i < values.Count ? values[i]?.DeepClone() : null;
            return Create(row, data);
        }).ToArray();
    }

    public static IReadOnlyList<IncomingRow> FromLegacy(JsonArray rows) =>
        rows.OfType<JsonObject>().Select(row =>
        {
            var data = row["data"]?.DeepClone() as JsonObject ?? new JsonObject(row
                .Where(property => !ReservedKeys.Contains(property.Key))
                .Select(property => KeyValuePair.Create(property.Key, property.Value?.DeepClone())));
            return Create(row, data);
        }).ToArray();

    private static IncomingRow Create(JsonObject row, JsonObject data)
    {
        var deletedAt = row["deletedAt"]?.GetValue<string>();
        return new IncomingRow(
            (row["rowId"] ?? row["id"])?.GetValue<string>() ?? "",
            data,
            row["syncVersion"]?.DeepClone() as JsonObject,
            row["deleted"]?.GetValue<bool>() ?? deletedAt is not null,
            deletedAt);
    }
}

public sealed record StoredRow(
    string RowId,
    JsonObject Data,
    JsonObject? SyncVersion,
    bool Deleted,
    string? DeletedAt,
    DateTime ServerTs,
    long ServerRevision);

public sealed class RowStore
{
    public const string DefaultNamespace = "_default";

    private readonly object _gate = new();
    private readonly Dictionary<(string User, string Namespace, string Table), Dictionary<string, StoredRow>> _tables = new();
    private TaskCompletionSource _nextChange = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _revision;
    private DateTime _lastServerTs;

    /// <summary>Completes at the next push that stores a row.</summary>
    public Task NextChange
    {
        get { lock (_gate) return _nextChange.Task; }
    }

    public void Push(string userId, string ns, IEnumerable<(string Table, IncomingRow Row)> rows)
    {
        TaskCompletionSource? changed = null;
        lock (_gate)
        {
            foreach (var (table, row) in rows)
            {
                if (string.IsNullOrWhiteSpace(row.RowId))
                    continue;

                var key = (userId, ns, table);
                if (!_tables.TryGetValue(key, out var tableRows))
                    _tables[key] = tableRows = new Dictionary<string, StoredRow>(StringComparer.Ordinal);

                // When two devices' writes of one row meet, the newer version stays.
                if (tableRows.TryGetValue(row.RowId, out var stored) && IsOlder(row.SyncVersion, stored.SyncVersion))
                    continue;

                // Timestamps keep rising with the revisions, even when the wall clock doesn't.
                var now = DateTime.UtcNow;
                _lastServerTs = now > _lastServerTs ? now : _lastServerTs.AddTicks(1);
                tableRows[row.RowId] = new StoredRow(row.RowId, row.Data, row.SyncVersion, row.Deleted, row.DeletedAt, _lastServerTs, ++_revision);
                changed = _nextChange;
            }

            if (changed is not null)
                _nextChange = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        changed?.SetResult();
    }

    /// <summary>Rows past the revision, or past the time where the revision is 0, oldest first.</summary>
    public IReadOnlyList<StoredRow> Since(string userId, string ns, string table, long sinceRevision, DateTime sinceTime)
    {
        lock (_gate)
        {
            if (!_tables.TryGetValue((userId, ns, table), out var tableRows))
                return [];

            return tableRows.Values
                .Where(row => sinceRevision > 0 ? row.ServerRevision > sinceRevision : row.ServerTs > sinceTime)
                .OrderBy(row => row.ServerRevision)
                .ToArray();
        }
    }

    public IReadOnlyDictionary<string, IReadOnlyList<StoredRow>> Tables(string userId, string ns)
    {
        lock (_gate)
        {
            return _tables
                .Where(entry => entry.Key.User == userId && entry.Key.Namespace == ns && entry.Value.Count > 0)
                .ToDictionary(entry => entry.Key.Table, entry => (IReadOnlyList<StoredRow>)entry.Value.Values.ToArray());
        }
    }

    /// <summary>The table's highest revision in the namespace, or in any of the user's where it's null.</summary>
    public long LatestRevision(string userId, string? ns, string table)
    {
        lock (_gate)
        {
            return _tables
                .Where(entry => entry.Key.User == userId && entry.Key.Table == table && (ns is null || entry.Key.Namespace == ns))
                .SelectMany(entry => entry.Value.Values)
                .Select(row => row.ServerRevision)
                .DefaultIfEmpty(0)
                .Max();
        }
    }

    private static bool IsOlder(JsonObject? incoming, JsonObject? stored) =>
        incoming is not null && stored is not null
        && incoming.Deserialize<SyncVersion>().CompareTo(stored.Deserialize<SyncVersion>()) < 0;
}
