/*
 * Sends sync push, pull and status calls over HTTP, fetching the base URL, bearer token and
 * namespace through delegates on each call. Push turns the caller's row-shaped request into a
 * column-compacted body, and on a 400 response resends the caller's request once as it is. Pull
 * always asks for the compact format and reads either a body that deserializes straight into
 * SyncPullResult or a per-table body whose rows come as an array, a "rows" list or
 * dataColumns/compactRows. It rebuilds those rows as JSON objects and records the highest
 * timestamp and revision per table. Status reads either a direct SyncStatus body or a per-table
 * summary. Errors raised after the base URL is read are returned as failed results, or as an empty
 * SyncStatus, and are not thrown.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NextUI.Core.Sync;

namespace NextUI.Sync.Transport;

/// <summary>
/// HTTP transport for API-versioned synchronization requests.
/// </summary>
public class HttpSyncTransport : ISyncTransport
{
	/// <summary>
	/// Shared client; each call builds its own request message and disposes it.
	/// </summary>
	private readonly HttpClient _httpClient;
	/// <summary>
	/// Invoked at the start of every public call, so a changed tenant URL takes effect on the next
	/// request without rebuilding the transport.
	/// </summary>
	private readonly Func<CancellationToken, Task<string>> _getBaseUrlAsync;
	/// <summary>
	/// Invoked once per request message, so a push that falls back to the second contract fetches
	/// the token twice.
	/// </summary>
	private readonly Func<CancellationToken, Task<string>> _getAccessTokenAsync;
	/// <summary>
	/// Consulted only by CheckAsync; push and pull take the namespace from the request object.
	/// </summary>
	private readonly Func<CancellationToken, Task<string>> _getNamespaceAsync;

	/// <summary>
	/// Used when no namespace delegate is given, when that delegate yields blank text for status
	/// calls, and as the initial value of the wire request Namespace properties.
	/// </summary>
	private const string DefaultNamespace = "_default";

	/// <summary>
	/// Initializes a new instance of the <see cref="HttpSyncTransport"/> class.
	/// </summary>
	/// <param name="httpClient">The HTTP client.</param>
	/// <param name="getBaseUrl">Function to get the base URL.</param>
	/// <param name="getAccessToken">Function to get the access token.</param>
	/// <param name="getNamespace">Optional function to get the sync namespace key.</param>
	public HttpSyncTransport(
		HttpClient httpClient,
		Func<string> getBaseUrl,
		Func<string> getAccessToken,
		Func<string>? getNamespace = null)
		: this(
			httpClient,
			_ => Task.FromResult(getBaseUrl()),
			_ => Task.FromResult(getAccessToken()),
			_ => Task.FromResult(getNamespace?.Invoke() ?? DefaultNamespace))
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="HttpSyncTransport"/> class with async credentials.
	/// </summary>
	/// <param name="httpClient">The HTTP client.</param>
	/// <param name="getBaseUrlAsync">Async function to get the selected tenant base URL.</param>
	/// <param name="getAccessTokenAsync">Async function to get the tenant-scoped access token.</param>
	/// <param name="getNamespaceAsync">Optional function to get the sync namespace key.</param>
	public HttpSyncTransport(
		HttpClient httpClient,
		Func<CancellationToken, Task<string>> getBaseUrlAsync,
		Func<CancellationToken, Task<string>> getAccessTokenAsync,
		Func<CancellationToken, Task<string>>? getNamespaceAsync = null)
	{
		_httpClient = httpClient;
		_getBaseUrlAsync = getBaseUrlAsync;
		_getAccessTokenAsync = getAccessTokenAsync;
		// A null delegate becomes a constant "_default" supplier, so the field is never null.
		_getNamespaceAsync = getNamespaceAsync ?? (_ => Task.FromResult(DefaultNamespace));
	}

	/// <inheritdoc />
	public async Task<SyncPushResult> PushAsync(
		SyncPushRequest request,
		CancellationToken ct = default)
	{
		// Read before the try block, so an exception from the URL delegate reaches the caller
		// instead of becoming a failed result.
		var baseUrl = await _getBaseUrlAsync(ct).ConfigureAwait(false);

		if (string.IsNullOrEmpty(baseUrl))
			return new SyncPushResult { Success = false, ErrorMessage = "Data server not configured." };

		try
		{
			// Builds the compacted wire shape first; the caller's request stays unchanged for a
			// possible second attempt.
			var dataServerRequest = ToDataServerPushRequest(request);
			using var dataServerHttpRequest = await CreateRequestAsync(HttpMethod.Post, $"{baseUrl}/sync/push", dataServerRequest, ct)
				.ConfigureAwait(false);
			using var dataServerResponse = await _httpClient.SendAsync(dataServerHttpRequest, ct);
			var dataServerResponseBody = await dataServerResponse.Content.ReadAsStringAsync(ct);

			if (dataServerResponse.IsSuccessStatusCode)
				return ParsePushResponse(dataServerResponseBody);

			// Only 400 Bad Request triggers the second attempt; any other non-success status
			// returns a failure carrying the body or status code.
			if (!ShouldFallbackToLegacyContract(dataServerResponse.StatusCode, dataServerResponseBody))
				return CreateFailedPushResult(dataServerResponse.StatusCode, dataServerResponseBody);

			// A new message is built because an HttpRequestMessage cannot be sent twice; this one
			// serializes the caller's SyncPushRequest with camelCase names to the same endpoint.
			using var legacyRequest = await CreateRequestAsync(HttpMethod.Post, $"{baseUrl}/sync/push", request, ct)
				.ConfigureAwait(false);
			using var legacyResponse = await _httpClient.SendAsync(legacyRequest, ct);
			var legacyResponseBody = await legacyResponse.Content.ReadAsStringAsync(ct);

			if (!legacyResponse.IsSuccessStatusCode)
				return CreateFailedPushResult(legacyResponse.StatusCode, legacyResponseBody);

			return ParsePushResponse(legacyResponseBody);
		}
		catch (Exception ex)
		{
			// Covers transport errors, cancellation, JSON parse errors and conversion errors from
			// ToDataServerPushRequest alike; only the message text survives.
			return new SyncPushResult { Success = false, ErrorMessage = ex.Message };
		}
	}

	/// <inheritdoc />
	public async Task<SyncPullResult> PullAsync(
		SyncPullRequest request,
		CancellationToken ct = default)
	{
		var baseUrl = await _getBaseUrlAsync(ct).ConfigureAwait(false);

		if (string.IsNullOrEmpty(baseUrl))
			return new SyncPullResult { Success = false, ErrorMessage = "Data server not configured." };

		try
		{
			// The namespace here is request.Namespace, not the namespace delegate.
			var dataServerRequest = ToDataServerPullRequest(request);
			using var msg = await CreateRequestAsync(
				HttpMethod.Post,
				$"{baseUrl}/sync/pull",
				dataServerRequest,
				ct).ConfigureAwait(false);

			using var response = await _httpClient.SendAsync(msg, ct);
			// A non-success status throws HttpRequestException, which the catch below turns into a
			// failed result.
			response.EnsureSuccessStatusCode();

			var json = await response.Content.ReadAsStringAsync(ct);
			return ParsePullResponse(json);
		}
		catch (Exception ex)
		{
			return new SyncPullResult { Success = false, ErrorMessage = ex.Message };
		}
	}

	/// <inheritdoc />
	public async Task<SyncStatus> CheckAsync(string userId, CancellationToken ct = default)
	{
		var baseUrl = await _getBaseUrlAsync(ct).ConfigureAwait(false);

		if (string.IsNullOrEmpty(baseUrl))
			return new SyncStatus();

		try
		{
			// Unlike push and pull, status sends the delegate's namespace, with blank values
			// replaced by "_default".
			var ns = await GetSyncNamespaceAsync(ct).ConfigureAwait(false);
			// Both query values are percent-escaped so spaces, ampersands or slashes in ids cannot
			// break the query string.
			var url = $"{baseUrl}/sync/status?userId={Uri.EscapeDataString(userId)}&ns={Uri.EscapeDataString(ns)}";
			using var msg = await CreateRequestAsync(HttpMethod.Get, url, cancellationToken: ct).ConfigureAwait(false);

			using var response = await _httpClient.SendAsync(msg, ct);
			response.EnsureSuccessStatusCode();

			var json = await response.Content.ReadAsStringAsync(ct);
			return ParseStatusResponse(json);
		}
		catch
		{
			// Any failure, including a bad status code or malformed JSON, yields a default
			// SyncStatus that looks the same as "nothing pending".
			return new SyncStatus();
		}
	}

	/// <summary>
	/// Builds a message the caller owns and must dispose. Omits the Authorization header when the
	/// token is null or empty, and leaves Content unset when body is null, which is the case for
	/// the GET status call.
	/// </summary>
	private async Task<HttpRequestMessage> CreateRequestAsync(
		HttpMethod method,
		string url,
		object? body = null,
		CancellationToken cancellationToken = default)
	{
		var msg = new HttpRequestMessage(method, url);

		var token = await _getAccessTokenAsync(cancellationToken).ConfigureAwait(false);
		if (!string.IsNullOrEmpty(token))
			msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

		if (body != null)
			msg.Content = JsonContent.Create(body, options: JsonOptions);

		return msg;
	}

	private async Task<string> GetSyncNamespaceAsync(CancellationToken cancellationToken)
	{
		var syncNamespace = await _getNamespaceAsync(cancellationToken).ConfigureAwait(false);
		return NormalizeNamespace(syncNamespace);
	}

	/// <summary>
	/// Null, empty or whitespace-only input maps to "_default"; any other value is returned
	/// unchanged, without trimming.
	/// </summary>
	private static string NormalizeNamespace(string? syncNamespace)
	{
		return string.IsNullOrWhiteSpace(syncNamespace)
			? DefaultNamespace
			: syncNamespace;
	}

	/// <summary>
	/// Parses the <c>POST /sync/push</c> response.
	/// </summary>
	/// <param name="responseBody">Raw JSON, root-level <see cref="SyncPushResult"/> wire shape
	/// (<c>success</c>, <c>errorMessage</c>). Empty body maps to success.</param>
	private static SyncPushResult ParsePushResponse(string responseBody)
	{
		// A success status with an empty or whitespace body counts as a successful push.
		if (string.IsNullOrWhiteSpace(responseBody))
			return new SyncPushResult { Success = true };

		using var doc = JsonDocument.Parse(responseBody);
		var root = doc.RootElement;

		// A missing "success" property gives false even on HTTP success; a non-boolean value makes
		// GetBoolean throw, which PushAsync catches.
		var success = root.TryGetProperty("success", out var successElement) && successElement.GetBoolean();
		var errorMessage = root.TryGetProperty("errorMessage", out var errorElement)
			? errorElement.GetString()
			: null;

		return new SyncPushResult
		{
			Success = success,
			ErrorMessage = errorMessage,
		};
	}

	/// <summary>
	/// Converts a pull body into SyncPullResult. A body without root "serverTs" is taken as the
	/// result shape itself. Otherwise each table's rows are rebuilt by ParseLegacyPullRow or
	/// ParseCompactPullRow, and per-table maxima of row timestamps and revisions are collected.
	/// </summary>
	private static SyncPullResult ParsePullResponse(string responseBody)
	{
		if (string.IsNullOrWhiteSpace(responseBody))
			return new SyncPullResult { Success = false, ErrorMessage = "Empty response" };

		using var doc = JsonDocument.Parse(responseBody);
		var root = doc.RootElement;
		// The body is deserialized case-insensitively in this case; a literal JSON null maps to
		// the "Empty response" failure.
		if (!root.TryGetProperty("serverTs", out _))
			return JsonSerializer.Deserialize<SyncPullResult>(responseBody, JsonOptions) ?? new SyncPullResult
			{
				Success = false,
				ErrorMessage = "Empty response"
			};

		// Ordinal comparers make table names case-sensitive.
		var tables = new Dictionary<string, JsonArray>(StringComparer.Ordinal);
		var serverTimestamps = new Dictionary<string, DateTime>(StringComparer.Ordinal);
		var serverRevisions = new Dictionary<string, long>(StringComparer.Ordinal);
		if (root.TryGetProperty("tables", out var tablesElement))
		{
			foreach (var tableProperty in tablesElement.EnumerateObject())
			{
				var rows = new JsonArray();
				// default(DateTime) acts as "no timestamp seen"; a table keeps it only when it has
				// no rows.
				var latestServerTs = default(DateTime);
				long latestServerRevision = 0;
				if (tableProperty.Value.ValueKind == JsonValueKind.Array)
				{
					foreach (var rowElement in tableProperty.Value.EnumerateArray())
					{
						var row = ParseLegacyPullRow(rowElement, out var rowServerTs, out var rowServerRevision);
						latestServerTs = rowServerTs > latestServerTs ? rowServerTs : latestServerTs;
						// Keeps the largest positive revision; for rows with revisions 5, 0 and 7
						// the result is 7. A missing serverRevision reads as 0 and never wins.
						latestServerRevision = rowServerRevision > 0 && rowServerRevision > latestServerRevision
							? rowServerRevision
							: latestServerRevision;
						rows.Add(row);
					}
				}
				else if (tableProperty.Value.ValueKind == JsonValueKind.Object)
				{
					var compactTable = tableProperty.Value;
					// An object-valued table is read through "rows" first; the compact
					// dataColumns/compactRows pair is only checked when "rows" is absent or not an
					// array.
					if (compactTable.TryGetProperty("rows", out var legacyRows) && legacyRows.ValueKind == JsonValueKind.Array)
					{
						foreach (var rowElement in legacyRows.EnumerateArray())
						{
							var row = ParseLegacyPullRow(rowElement, out var rowServerTs, out var rowServerRevision);
							latestServerTs = rowServerTs > latestServerTs ? rowServerTs : latestServerTs;
							latestServerRevision = rowServerRevision > latestServerRevision
								? rowServerRevision
								: latestServerRevision;
							rows.Add(row);
						}
					}
					else if (compactTable.TryGetProperty("dataColumns", out var dataColumns)
							 && dataColumns.ValueKind == JsonValueKind.Array
							 && compactTable.TryGetProperty("compactRows", out var compactRows)
							 && compactRows.ValueKind == JsonValueKind.Array)
					{
						// Column order matters: each compact row's values are matched to these
						// names by index. Null names become empty strings.
						var compactColumns = dataColumns.EnumerateArray().Select(property => property.GetString() ?? string.Empty).ToList();
						foreach (var compactRow in compactRows.EnumerateArray())
						{
							var row = ParseCompactPullRow(compactRow, compactColumns, out var rowServerTs, out var rowServerRevision);
							latestServerTs = rowServerTs > latestServerTs ? rowServerTs : latestServerTs;
							latestServerRevision = rowServerRevision > latestServerRevision
								? rowServerRevision
								: latestServerRevision;
							rows.Add(row);
						}
					}
				}

				// Every table present in the body gets an entry, even an empty array when its
				// shape matched none of the branches above.
				tables[tableProperty.Name] = rows;
				if (latestServerTs != default)
				{
					serverTimestamps[tableProperty.Name] = latestServerTs;
				}

				if (latestServerRevision > 0)
				{
					serverRevisions[tableProperty.Name] = latestServerRevision;
				}
			}
		}

		// Success comes only from the root "success" flag; parsed tables are returned even when it
		// is false or missing.
		return new SyncPullResult
		{
			Success = root.TryGetProperty("success", out var successElement) && successElement.GetBoolean(),
			ErrorMessage = root.TryGetProperty("errorMessage", out var errorElement) ? errorElement.GetString() : null,
			Tables = tables,
			ServerTimestamps = serverTimestamps,
			ServerRevisions = serverRevisions,
		};
	}

	private static SyncStatus ParseStatusResponse(string responseBody)
	{
		if (string.IsNullOrWhiteSpace(responseBody))
			return new SyncStatus();

		using var doc = JsonDocument.Parse(responseBody);
		var root = doc.RootElement;
		// The property-name check ignores case, matching the case-insensitive deserialization that
		// follows.
		if (TryGetPropertyIgnoreCase(root, "hasPendingPull", out _))
			return JsonSerializer.Deserialize<SyncStatus>(responseBody, JsonOptions) ?? new SyncStatus();

		var serverTimestamps = new Dictionary<string, DateTime>(StringComparer.Ordinal);
		var serverRevisions = new Dictionary<string, long>(StringComparer.Ordinal);
		var hasPendingPull = false;
		if (TryGetPropertyIgnoreCase(root, "tables", out var tablesElement))
		{
			foreach (var tableProperty in tablesElement.EnumerateObject())
			{
				// Any table with rowCount above zero marks a pull as pending; a non-numeric
				// rowCount throws in GetInt32, which CheckAsync catches.
				if (TryGetPropertyIgnoreCase(tableProperty.Value, "rowCount", out var rowCountElement)
					&& rowCountElement.GetInt32() > 0)
				{
					hasPendingPull = true;
				}

				if (TryGetPropertyIgnoreCase(tableProperty.Value, "lastModified", out var lastModifiedElement)
					&& lastModifiedElement.ValueKind == JsonValueKind.String)
				{
					var lastModified = ParseWireDateTime(lastModifiedElement);
					serverTimestamps[tableProperty.Name] = lastModified;
				}

				if (TryGetPropertyIgnoreCase(tableProperty.Value, "lastRevision", out var lastRevisionElement)
					&& lastRevisionElement.ValueKind == JsonValueKind.Number)
				{
					serverRevisions[tableProperty.Name] = lastRevisionElement.GetInt64();
				}
			}
		}

		return new SyncStatus
		{
			HasPendingPull = hasPendingPull,
			ServerTimestamps = serverTimestamps,
			ServerRevisions = serverRevisions,
		};
	}

	/// <summary>
	/// Linear scan that returns the first property whose name matches ignoring case;
	/// EnumerateObject throws if the element is not a JSON object.
	/// </summary>
	private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
	{
		foreach (var property in element.EnumerateObject())
		{
			if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
			{
				value = property.Value;
				return true;
			}
		}

		value = default;
		return false;
	}

	/// <summary>
	/// Decides whether PushAsync should resend in the second contract; only HTTP 400 qualifies.
	/// </summary>
	private static bool ShouldFallbackToLegacyContract(System.Net.HttpStatusCode statusCode, string responseBody)
	{
		return statusCode == System.Net.HttpStatusCode.BadRequest;
	}

	/// <summary>
	/// An empty body becomes a generic message, e.g. status 503 gives "Sync push failed with HTTP
	/// 503."; otherwise the raw body text is the error message.
	/// </summary>
	private static SyncPushResult CreateFailedPushResult(System.Net.HttpStatusCode statusCode, string responseBody)
	{
		var errorMessage = string.IsNullOrWhiteSpace(responseBody)
			? $"Sync push failed with HTTP {(int)statusCode}."
			: responseBody;

		return new SyncPushResult
		{
			Success = false,
			ErrorMessage = errorMessage,
		};
	}

	/// <summary>
	/// Wire shape of the compacted push, serialized as userId, namespace and tables.
	/// </summary>
	private sealed class DataServerSyncPushRequest
	{
		public string UserId { get; init; } = "";

		public string Namespace { get; init; } = DefaultNamespace;

		public Dictionary<string, DataServerSyncTablePush> Tables { get; init; } = new(StringComparer.Ordinal);
	}

	private sealed class DataServerSyncTablePush
	{
		public List<string>? DataColumns { get; init; }

		public List<DataServerSyncCompactRow>? CompactRows { get; init; }
	}

	/// <summary>
	/// Intermediate per-row record used while columns are collected; it is not serialized, only
	/// projected into DataServerSyncCompactRow.
	/// </summary>
	private sealed class DataServerSyncRow
	{
		public string RowId { get; init; } = "";

		public JsonObject Data { get; init; } = new();

		public DateTime Ts { get; init; }

		public SyncVersion? SyncVersion { get; init; }

		public bool Deleted { get; init; }

		public DateTime? DeletedAt { get; init; }
	}

	/// <summary>
	/// Values lines up by index with the table's DataColumns; a column the row lacks holds null.
	/// </summary>
	private sealed class DataServerSyncCompactRow
	{
		public string RowId { get; init; }= "";

		public List<JsonNode?> Values { get; init; } = new();

		public DateTime Ts { get; init; }

		public SyncVersion? SyncVersion { get; init; }

		public bool Deleted { get; init; }

		public DateTime? DeletedAt { get; init; }
	}

	/// <summary>
	/// For each table, skips non-object rows and rows without a non-blank "rowId" or "id". It
	/// gathers each row's data and metadata, builds the union of data keys in first-seen order, and
	/// projects every row onto that column list. A non-string id or timestamp makes GetValue throw,
	/// which PushAsync reports as a failed push.
	/// </summary>
	private static DataServerSyncPushRequest ToDataServerPushRequest(SyncPushRequest request)
	{
		var tables = new Dictionary<string, DataServerSyncTablePush>(StringComparer.Ordinal);
		foreach (var (tableName, rows) in request.Tables)
		{
			var dataRows = new List<DataServerSyncRow>();
			var dataColumns = new List<string>();
			var dataColumnSet = new HashSet<string>(StringComparer.Ordinal);

			foreach (JsonNode? rowNode in rows)
			{
				if (rowNode is not JsonObject row)
					continue;

				var rowId = row["rowId"]?.GetValue<string>() ?? row["id"]?.GetValue<string>();
				if (string.IsNullOrWhiteSpace(rowId))
					continue;

				// Data is deep-cloned because a JsonNode can belong to only one parent, and the
				// caller's request must stay usable for the second push attempt.
				var sanitizedData = (row["data"] as JsonObject)?.DeepClone()?.AsObject()
					?? new JsonObject();

				// A row with no "data" object is treated as flat: every property except the listed
				// metadata keys becomes a data column.
				if (row["data"] is not JsonObject)
				{
					foreach (var property in row)
					{
						if (property.Key is "id" or "rowId" or "ts" or "deletedTs" or "deleted" or "deletedAt" or "syncVersion")
							continue;

						sanitizedData[property.Key] = property.Value?.DeepClone();
					}
				}

				var syncVersion = row["syncVersion"] is JsonObject versionObject ? ReadSyncVersion(versionObject) : null;
				// "deletedAt" takes precedence over "deletedTs" when both are present.
				var deletedAt = row["deletedAt"] is JsonValue deletedAtElement
					? ParseWireDateTime(deletedAtElement.GetValue<string>())
					: row["deletedTs"] is JsonValue deletedTsElement
						? ParseWireDateTime(deletedTsElement.GetValue<string>())
						: (DateTime?)null;
				// Timestamp fallback order: explicit "ts", then the sync version's physical time,
				// then the deletion time, then the current UTC time.
				var ts = row["ts"] is JsonValue tsElement
					? ParseWireDateTime(tsElement.GetValue<string>())
					: syncVersion?.PhysicalTimeUtc ?? deletedAt ?? DateTime.UtcNow;
				// Without an explicit "deleted" flag, a row counts as deleted exactly when it has
				// a deletion time.
				var deleted = row["deleted"] is JsonValue deletedElement
					? deletedElement.GetValue<bool>()
					: deletedAt.HasValue;

				dataRows.Add(new DataServerSyncRow
				{
					RowId = rowId,
					Data = sanitizedData,
					Ts = ts,
					SyncVersion = syncVersion,
					Deleted = deleted,
					DeletedAt = deletedAt
				});

				// Rows {a,b} then {b,c} give columns [a,b,c]. HashSet membership keeps the order
				// of the list and prevents duplicates.
				foreach (var dataProperty in sanitizedData.Select(property => property.Key))
				{
					if (dataColumnSet.Add(dataProperty))
						dataColumns.Add(dataProperty);
				}
			}

			// Projection runs only after all rows are read, so every row is padded to the full
			// column list; the rows above become [a,b,null] and [null,b,c].
			tables[tableName] = new DataServerSyncTablePush
			{
				DataColumns = dataColumns,
				CompactRows = dataRows
					.Select(row => new DataServerSyncCompactRow
					{
						RowId = row.RowId,
						Ts = row.Ts,
						SyncVersion = row.SyncVersion,
						Deleted = row.Deleted,
						DeletedAt = row.DeletedAt,
						Values = dataColumns.Select(key => row.Data[key]?.DeepClone()).ToList()
					})
					.ToList(),
			};
		}

		return new DataServerSyncPushRequest
		{
			UserId = request.UserId,
			Namespace = request.Namespace,
			Tables = tables
		};
	}

	private sealed class DataServerSyncPullRequest
	{
		public string UserId { get; init; } = "";

		public string Namespace { get; init; } = DefaultNamespace;

		public Dictionary<string, DateTime> SinceTimestamps { get; init; } = new(StringComparer.Ordinal);

		public Dictionary<string, long> ServerRevisions { get; init; } = new(StringComparer.Ordinal);

		public bool PreferCompactFormat { get; init; }
	}

	/// <summary>
	/// Always requests the compact format; the caller's timestamp and revision dictionaries are
	/// assigned as they are, not copied.
	/// </summary>
	private static DataServerSyncPullRequest ToDataServerPullRequest(SyncPullRequest request)
	{
		return new DataServerSyncPullRequest
		{
			UserId = request.UserId,
			Namespace = request.Namespace,
			SinceTimestamps = request.SinceTimestamps,
			ServerRevisions = request.ServerRevisions,
			PreferCompactFormat = true
		};
	}

	/// <summary>
	/// Returns null when "physicalTicksUtc" is missing; a missing counter or node id defaults to 0.
	/// The checked casts throw OverflowException when, for example, logicalCounter is 70000 (beyond
	/// ushort) or nodeId is negative.
	/// </summary>
	private static SyncVersion? ReadSyncVersion(JsonObject versionObject)
	{
		var physicalTicksUtc = versionObject["physicalTicksUtc"];
		if (physicalTicksUtc is null)
			return null;

		var physicalTicks = JsonSerializer.Deserialize<long>(physicalTicksUtc, JsonOptions);
		var logicalCounter = versionObject["logicalCounter"] is { } logicalCounterElement
			? JsonSerializer.Deserialize<int>(logicalCounterElement, JsonOptions)
			: 0;
		var nodeId = versionObject["nodeId"] is { } nodeIdElement
			? JsonSerializer.Deserialize<long>(nodeIdElement, JsonOptions)
			: 0;

		return new SyncVersion(physicalTicks, checked((ushort)logicalCounter), checked((uint)nodeId));
	}

	/// <summary>
	/// Unwraps a JSON string element; GetString throws if the element is not a string or null.
	/// </summary>
	private static DateTime ParseWireDateTime(JsonElement element)
	{
		return ParseWireDateTime(element.GetString());
	}

	/// <summary>
	/// Parses a wire timestamp into a UTC DateTime. A value with an offset is shifted to UTC, and
	/// one without an offset is taken as UTC. Blank input throws FormatException, as does
	/// unparsable input through DateTime.Parse.
	/// </summary>
	private static DateTime ParseWireDateTime(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
			throw new FormatException("Expected an ISO-8601 timestamp.");

		if (DateTimeOffset.TryParse(
				value,
				System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
				out var dateTimeOffset))
		{
			return dateTimeOffset.UtcDateTime;
		}

		var dateTime = DateTime.Parse(
			value,
			System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
		// Forces Kind to Utc so comparisons against other parsed timestamps are consistent.
		return dateTime.Kind == DateTimeKind.Utc ? dateTime : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
	}

	/// <summary>
	/// Rebuilds a server row as an object with rowId, syncVersion, deleted, deletedAt and data.
	/// "rowId" and "serverTs" are required; GetProperty throws KeyNotFoundException when either is
	/// missing, which PullAsync reports as a failed pull.
	/// </summary>
	private static JsonObject ParseLegacyPullRow(JsonElement rowElement, out DateTime rowServerTs, out long rowServerRevision)
	{
		var row = new JsonObject
		{
			["rowId"] = rowElement.GetProperty("rowId").GetString(),
		};

		var serverTs = ParseWireDateTime(rowElement.GetProperty("serverTs"));
		rowServerTs = serverTs;
		rowServerRevision = rowElement.TryGetProperty("serverRevision", out var serverRevisionElement)
			? serverRevisionElement.GetInt64()
			: 0;

		if (rowElement.TryGetProperty("syncVersion", out var syncVersionElement))
		{
			// Re-parsed from raw text so the node does not depend on the JsonDocument, which is
			// disposed when ParsePullResponse returns.
			row["syncVersion"] = JsonNode.Parse(syncVersionElement.GetRawText());
		}

		var deleted = rowElement.TryGetProperty("deleted", out var deletedElement) && deletedElement.GetBoolean();
		row["deleted"] = deleted;
		if (rowElement.TryGetProperty("deletedAt", out var deletedAtElement) && deletedAtElement.ValueKind == JsonValueKind.String)
		{
			row["deletedAt"] = deletedAtElement.GetString();
		}
		else if (deleted)
		{
			// A deleted row without its own deletion time gets the server timestamp in round-trip
			// "O" format.
			row["deletedAt"] = serverTs.ToString("O");
		}

		row["data"] = rowElement.TryGetProperty("data", out var dataElement)
			? JsonNode.Parse(dataElement.GetRawText())
			: new JsonObject();

		return row;
	}

	/// <summary>
	/// Rebuilds a compact row by pairing values with dataColumns by index. Missing trailing values
	/// become null, extra values are ignored, and a missing "values" array yields empty data.
	/// Metadata handling is the same as in ParseLegacyPullRow.
	/// </summary>
	private static JsonObject ParseCompactPullRow(JsonElement rowElement, IReadOnlyList<string> dataColumns, out DateTime rowServerTs, out long rowServerRevision)
	{
		var row = new JsonObject
		{
			["rowId"] = rowElement.GetProperty("rowId").GetString(),
		};

		var data = new JsonObject();
		if (rowElement.TryGetProperty("values", out var valuesElement) && valuesElement.ValueKind == JsonValueKind.Array)
		{
			var values = valuesElement.EnumerateArray().ToList();
			for (var i = 0; i < dataColumns.Count; i++)
			{
				data[dataColumns[i]] = i < values.Count
					? JsonNode.Parse(values[i].GetRawText())
					: null;
			}
		}

		row["data"] = data;

		var serverTs = ParseWireDateTime(rowElement.GetProperty("serverTs"));
		rowServerTs = serverTs;
		rowServerRevision = rowElement.TryGetProperty("serverRevision", out var serverRevisionElement)
			? serverRevisionElement.GetInt64()
			: 0;

		if (rowElement.TryGetProperty("syncVersion", out var syncVersionElement))
		{
			row["syncVersion"] = JsonNode.Parse(syncVersionElement.GetRawText());
		}

		var deleted = rowElement.TryGetProperty("deleted", out var deletedElement) && deletedElement.GetBoolean();
		row["deleted"] = deleted;
		if (rowElement.TryGetProperty("deletedAt", out var deletedAtElement) && deletedAtElement.ValueKind == JsonValueKind.String)
		{
			row["deletedAt"] = deletedAtElement.GetString();
		}
		else if (deleted)
		{
			row["deletedAt"] = serverTs.ToString("O");
		}

		return row;
	}

	/// <summary>
	/// Shared options: camelCase names when writing, case-insensitive names when reading; used for
	/// request bodies and all deserialization here.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
	};
}
