// Stand-in for the data server that HttpSyncTransport and HttpSyncRealtimeHintTransport talk to.
// It keeps rows in memory per user, namespace and table, and checks no bearer token: sign-in is
// not part of it.
using System.Text.Json.Nodes;

namespace NextUI.DataServer;

public static class DataServerApp
{
    /// <summary>How long a hints request is held when no table moves.</summary>
    private static readonly TimeSpan HintWait = TimeSpan.FromSeconds(20);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var app = builder.Build();
        var rows = new RowStore();

        app.MapPost("/sync/push", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            var userId = body?["userId"]?.GetValue<string>();
            if (body?["tables"] is not JsonObject tables || string.IsNullOrWhiteSpace(userId))
                return Results.BadRequest("userId and tables are required.");

            var incoming = new List<(string Table, IncomingRow Row)>();
            foreach (var (table, value) in tables)
            {
                // Compact tables name their columns once; a plain array is the legacy row list.
                var parsed = value switch
                {
                    JsonObject compact => IncomingRow.FromCompact(compact),
                    JsonArray legacy => IncomingRow.FromLegacy(legacy),
                    _ => null,
                };
                if (parsed is null)
                    return Results.BadRequest($"Table '{table}' is neither compact nor a row list.");
                incoming.AddRange(parsed.Select(row => (table, row)));
            }

            rows.Push(userId, Namespace(body["namespace"]), incoming);
            return Results.Json(new { success = true });
        });

        app.MapPost("/sync/pull", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            var userId = body?["userId"]?.GetValue<string>();
            if (body is null || string.IsNullOrWhiteSpace(userId))
                return Results.BadRequest("userId is required.");

            var ns = Namespace(body["namespace"]);
            var since = body["sinceTimestamps"] as JsonObject ?? new JsonObject();
            var revisions = body["serverRevisions"] as JsonObject ?? new JsonObject();
            var tables = new JsonObject();
            foreach (var table in since.Select(p => p.Key).Union(revisions.Select(p => p.Key)))
            {
                var sinceRevision = revisions[table]?.GetValue<long>() ?? 0;
                var sinceTime = since[table]?.GetValue<DateTime>() ?? DateTime.MinValue;
                tables[table] = ToCompact(rows.Since(userId, ns, table, sinceRevision, sinceTime));
            }

            return Results.Json(new JsonObject
            {
                ["success"] = true,
                ["serverTs"] = DateTime.UtcNow,
                ["tables"] = tables,
            });
        });

        app.MapGet("/sync/status", (string userId, string? ns) =>
        {
            var tables = new JsonObject();
            foreach (var (table, tableRows) in rows.Tables(userId, ns ?? RowStore.DefaultNamespace))
            {
                tables[table] = new JsonObject
                {
                    ["rowCount"] = tableRows.Count,
                    ["lastModified"] = tableRows.Max(row => row.ServerTs),
                    ["lastRevision"] = tableRows.Max(row => row.ServerRevision),
                };
            }

            return Results.Json(new JsonObject { ["tables"] = tables });
        });

        app.MapPost("/sync/hints", async (HttpRequest request, CancellationToken ct) =>
        {
            var body = await ReadObjectAsync(request);
            var userId = body?["userId"]?.GetValue<string>();
            if (body?["tables"] is not JsonArray wanted || string.IsNullOrWhiteSpace(userId))
                return Results.BadRequest("userId and tables are required.");

            var deadline = DateTime.UtcNow + HintWait;
            while (true)
            {
                // Taken before reading, so a push between the read and the wait still wakes it.
                var changed = rows.NextChange;
                var hints = new JsonArray();
                foreach (var cursor in wanted.OfType<JsonObject>())
                {
                    var table = cursor["tableName"]?.GetValue<string>() ?? "";
                    var ns = cursor["namespace"]?.GetValue<string>();
                    var latest = rows.LatestRevision(userId, ns, table);
                    if (latest > (cursor["revision"]?.GetValue<long>() ?? 0))
                        hints.Add(new JsonObject { ["tableName"] = table, ["namespace"] = ns, ["revision"] = latest });
                }

                var remaining = deadline - DateTime.UtcNow;
                if (hints.Count > 0 || remaining <= TimeSpan.Zero)
                    return Results.Json(new JsonObject { ["hints"] = hints });

                try
                {
                    await changed.WaitAsync(remaining, ct);
                }
                catch (TimeoutException)
                {
                    // The bounded wait ended; the next pass answers with no hints.
                }
            }
        });

        return app;
    }

    private static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string Namespace(JsonNode? value) =>
        value?.GetValue<string>() is { } ns && !string.IsNullOrWhiteSpace(ns) ? ns : RowStore.DefaultNamespace;

    private static JsonObject ToCompact(IReadOnlyList<StoredRow> tableRows)
    {
        var columns = tableRows.SelectMany(row => row.Data.Select(p => p.Key)).Distinct(StringComparer.Ordinal).ToList();
        var compactRows = new JsonArray();
        foreach (var row in tableRows)
        {
            compactRows.Add(new JsonObject
            {
                ["rowId"] = row.RowId,
                ["values"] = new JsonArray(columns.Select(column => row.Data[column]?.DeepClone()).ToArray()),
                ["serverTs"] = row.ServerTs,
                ["serverRevision"] = row.ServerRevision,
                ["syncVersion"] = row.SyncVersion?.DeepClone(),
                ["deleted"] = row.Deleted,
                ["deletedAt"] = row.DeletedAt,
            });
        }

        return new JsonObject
        {
            ["dataColumns"] = new JsonArray(columns.Select(column => (JsonNode?)column).ToArray()),
            ["compactRows"] = compactRows,
        };
    }
}
