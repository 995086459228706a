using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NextUI.Core.Sync;
using SQLite;

namespace NextUI.Sync.Storage;

/// <summary>
/// Stores sync diagnostics rows in a dedicated SQLite table.
/// </summary>
public class SyncLogStore
{
    private readonly SQLiteAsyncConnection _db;
    private readonly int _maxEntries;
    /// <summary>
    /// Operations wait on this only after BeginInitialize has run. Otherwise they assume
    /// InitializeAsync was already awaited.
    /// </summary>
    private Task? _initTask;

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncLogStore"/> class.
    /// </summary>
    /// <param name="dbPath">SQLite database file path.</param>
    /// <param name="maxEntries">Maximum number of entries retained after cleanup.</param>
    public SyncLogStore(string dbPath, int maxEntries = 200)
    {
        SQLitePclRuntime.EnsureInitialized();
        _db = new SQLiteAsyncConnection(dbPath, true);
        _maxEntries = maxEntries;
    }

    /// <summary>
    /// Ensures sync log storage exists.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _db.CreateTableAsync<SyncLogRow>();
    }

    /// <summary>
    /// Starts storage initialization in background without blocking the caller.
    /// </summary>
    public Task BeginInitialize()
    {
        // Repeated calls return the same task, so table creation is not restarted.
        _initTask ??= Task.Run(InitializeAsync);
        return _initTask;
    }

    private Task EnsureInitializedAsync()
    {
        return _initTask ?? Task.CompletedTask;
    }

    /// <summary>
    /// Adds a log entry and trims old records based on <see cref="SyncLogStore"/> maximum size.
    /// </summary>
    /// <param name="entry">Log entry to persist.</param>
    public async Task AddAsync(SyncLogEntry entry)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        var row = ToRow(entry);
        await _db.InsertAsync(row);
        // Trimming after every insert keeps the table at no more than _maxEntries rows.
        await CleanupAsync();
    }

    /// <summary>
    /// Gets most recent log entries, newest-first.
    /// </summary>
    /// <param name="count">Max number of rows to return.</param>
    public async Task<IReadOnlyList<SyncLogEntry>> GetRecentAsync(int count)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        // A negative count means no limit in SQLite, so every row is returned.
        var rows = await _db.QueryAsync<SyncLogRow>("SELECT * FROM SyncLogRow ORDER BY TimestampTicks DESC LIMIT ?", count);
        return rows.Select(ToEntry).ToList().AsReadOnly();
    }

    /// <summary>
    /// Gets filtered log entries from the store.
    /// </summary>
    /// <param name="filter">Filter options and limits.</param>
    public async Task<IReadOnlyList<SyncLogEntry>> GetFilteredAsync(SyncLogFilter? filter)
    {
        await EnsureInitializedAsync().ConfigureAwait(false);
        // The always-true clause lets each optional filter be appended as " AND ...".
        var sql = "SELECT * FROM SyncLogRow WHERE 1=1";
        var parameters = new List<object?>();

        if (filter?.SuccessOnly is bool success)
        {
            sql += " AND Success = ?";
            // SQLite-net stores bools as 0 or 1.
            parameters.Add(success ? 1 : 0);
        }

        if (filter?.Since is DateTimeOffset since)
        {
            sql += " AND TimestampTicks >= ?";
            // UTC ticks are compared, so the offset on Since does not change the result.
            parameters.Add(since.UtcTicks);
        }

        sql += " ORDER BY TimestampTicks DESC";

        if (filter?.Limit is int limit)
        {
            sql += " LIMIT ?";
            parameters.Add(limit);
        }

        var rows = await _db.QueryAsync<SyncLogRow>(sql, parameters.ToArray());
        return rows.Select(ToEntry).ToList().AsReadOnly();
    }

    private async Task CleanupAsync()
    {
        var count = await _db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM SyncLogRow");
        if (count > _maxEntries)
        {
            // Keeps the newest _maxEntries rows by timestamp. With 200 allowed and 203 stored, the
            // 3 oldest are deleted. With 0 allowed, everything is deleted.
            await _db.ExecuteAsync(
                "DELETE FROM SyncLogRow WHERE Id NOT IN (SELECT Id FROM SyncLogRow ORDER BY TimestampTicks DESC LIMIT ?)",
                _maxEntries);
        }
    }

    /// <summary>
    /// The instant is stored as UTC ticks plus the offset in minutes. 10:00+02:00 becomes 08:00 UTC
    /// ticks with offset 120, and ToEntry rebuilds 10:00+02:00.
    /// </summary>
    private static SyncLogRow ToRow(SyncLogEntry entry) => new()
    {
        Id = entry.Id,
        TimestampTicks = entry.Timestamp.UtcTicks,
        TimestampOffset = (int)entry.Timestamp.Offset.TotalMinutes,
        Success = entry.Success,
        PushedCount = entry.PushedCount,
        PulledCount = entry.PulledCount,
        ErrorMessage = entry.ErrorMessage,
        DurationTicks = entry.Duration.Ticks,
        Trigger = (int)entry.Trigger
    };

    private static SyncLogEntry ToEntry(SyncLogRow row) => new()
    {
        Id = row.Id,
        Timestamp = new DateTimeOffset(row.TimestampTicks, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(row.TimestampOffset)),
        Success = row.Success,
        PushedCount = row.PushedCount,
        PulledCount = row.PulledCount,
        ErrorMessage = row.ErrorMessage,
        Duration = TimeSpan.FromTicks(row.DurationTicks),
        Trigger = (SyncTrigger)row.Trigger
    };
}

internal class SyncLogRow
{
    /// <summary>
    /// Id comes from the entry, so inserting a duplicate Id fails the primary key constraint.
    /// </summary>
    [PrimaryKey]
    public string Id { get; set; }

    /// <summary>
    /// Indexed because ordering, the Since filter and cleanup all use this column.
    /// </summary>
    [Indexed]
    public long TimestampTicks { get; set; }

    public int TimestampOffset { get; set; }
    public bool Success { get; set; }
    public int PushedCount { get; set; }
    public int PulledCount { get; set; }
    public string? ErrorMessage { get; set; }
    public long DurationTicks { get; set; }
    public int Trigger { get; set; }
}
