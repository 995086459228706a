using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NextUI.Core.Sync;

namespace NextUI.Sync.Transport;

/// <summary>
/// Long-polls POST {base}/sync/hints with the revisions the caller has seen,
/// <c>{userId, tables: [{tableName, namespace, revision}]}</c>. The server answers
/// <c>{hints: [..]}</c> as soon as a table moved past its revision, or no hints when its bounded
/// wait ends.
/// </summary>
public class HttpSyncRealtimeHintTransport : ISyncRealtimeHintTransport
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly Func<CancellationToken, Task<string?>> _getBaseUrlAsync;
    private readonly Func<CancellationToken, Task<string?>> _getAccessTokenAsync;

    public HttpSyncRealtimeHintTransport(
        HttpClient httpClient,
        Func<CancellationToken, Task<string?>> getBaseUrlAsync,
        Func<CancellationToken, Task<string?>> getAccessTokenAsync)
    {
        _httpClient = httpClient;
        _getBaseUrlAsync = getBaseUrlAsync;
        _getAccessTokenAsync = getAccessTokenAsync;
    }

    public async Task<IReadOnlyList<SyncRealtimeHint>> WaitForHintsAsync(
        string userId,
        IReadOnlyList<SyncRealtimeHint> seen,
        CancellationToken ct = default)
    {
        var baseUrl = await _getBaseUrlAsync(ct).ConfigureAwait(false);
        // Thrown rather than answered with no hints, so the caller backs off instead of asking
        // again at once.
        if (string.IsNullOrEmpty(baseUrl))
            throw new InvalidOperationException("Data server not configured.");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/sync/hints")
        {
            Content = JsonContent.Create(new { userId, tables = seen }, options: JsonOptions),
        };
        // Sent as HttpSyncTransport sends it: no header without a token.
        var token = await _getAccessTokenAsync(ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<HintResponse>(JsonOptions, ct).ConfigureAwait(false);
        return body?.Hints ?? [];
    }

    private sealed record HintResponse(List<SyncRealtimeHint>? Hints);
}
