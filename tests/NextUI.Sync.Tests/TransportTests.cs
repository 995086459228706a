using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using NextUI.Core.Sync;
using NextUI.Sync.Transport;

namespace NextUI.Sync.Tests;

public class TransportTests
{
    [Fact]
    public async Task Push_RejectedWithHttp400_IsSentAgainInTheLegacyShape()
    {
        await using var server = await StandInServer.StartAsync();
        // Only bodies containing "compactRows" get 400; the retried body lacks that marker, so the
        // handler returns null and forwards it to the running server.
        var handler = new RecordingHandler(request => request.Contains("compactRows") ? HttpStatusCode.BadRequest : null);
        var transport = new HttpSyncTransport(new HttpClient(handler), () => server.Url, () => "token-1");
        var row = new JsonObject
        {
            ["rowId"] = "n1",
            ["data"] = new JsonObject { ["title"] = "legacy" },
            ["syncVersion"] = new JsonObject { ["physicalTicksUtc"] = 5, ["logicalCounter"] = 0, ["nodeId"] = 1 },
            ["deleted"] = false,
        };

        var pushed = await transport.PushAsync(new SyncPushRequest
        {
            UserId = "alice",
            Namespace = "_default",
            Tables = { ["notes"] = [row] },
        });
        var pulled = await transport.PullAsync(new SyncPullRequest
        {
            UserId = "alice",
            Namespace = "_default",
            ServerRevisions = { ["notes"] = 0 },
        });

        Assert.True(pushed.Success);
        // Both the rejected compact push and the legacy retry carry a "tables" key, which makes
        // two; the pull request body has no "tables" key.
        Assert.Equal(2, handler.Requests.Count(body => body.Contains("\"tables\"")));
        Assert.All(handler.Authorizations, header => Assert.Equal("Bearer token-1", header));
        var received = Assert.Single(pulled.Tables["notes"])!;
        Assert.Equal("legacy", received["data"]!["title"]!.GetValue<string>());
        Assert.Equal(5, received["syncVersion"]!["physicalTicksUtc"]!.GetValue<long>());
        // The server's revision for "notes" rises from 0 to 1 after the one stored row.
        Assert.Equal(1, pulled.ServerRevisions["notes"]);
    }

    [Fact]
    public async Task Pull_ReadsTablesSentAsRowListsOrArrays()
    {
        // "plain" sends its rows as a bare array, while "wrapped" nests them under "rows" and
        // marks its row deleted.
        var response = """
            {"success": true, "serverTs": "2026-01-02T00:00:00Z", "tables": {
              "plain": [{"rowId": "a", "serverTs": "2026-01-01T10:00:00Z", "serverRevision": 5, "data": {"title": "A"}}],
              "wrapped": {"rows": [{"rowId": "b", "serverTs": "2026-01-01T11:00:00+01:00", "serverRevision": 7,
                                    "deleted": true, "data": {}}]}}}
            """;
        var transport = new HttpSyncTransport(new HttpClient(new RecordingHandler(_ => null, response)), () => "http://server", () => "");

        var pulled = await transport.PullAsync(new SyncPullRequest { UserId = "alice" });

        Assert.True(pulled.Success);
        Assert.Equal("A", pulled.Tables["plain"][0]!["data"]!["title"]!.GetValue<string>());
        // A deleted row gets deletedAt from its own serverTs converted to UTC: 11:00 at +01:00
        // becomes 10:00Z, written in the round-trip "O" form.
        Assert.Equal("2026-01-01T10:00:00.0000000Z", pulled.Tables["wrapped"][0]!["deletedAt"]!.GetValue<string>());
        // Per-table revisions come from each row's serverRevision, not from a top-level field.
        Assert.Equal((5, 7), (pulled.ServerRevisions["plain"], pulled.ServerRevisions["wrapped"]));
        Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc), pulled.ServerTimestamps["wrapped"]);
    }

    [Fact]
    public async Task Push_FailureOtherThan400_ReturnsTheServersMessage()
    {
        var handler = new RecordingHandler(_ => HttpStatusCode.InternalServerError, "disk full");
        var transport = new HttpSyncTransport(new HttpClient(handler), () => "http://server", () => "");

        var pushed = await transport.PushAsync(new SyncPushRequest { Tables = { ["notes"] = [new JsonObject { ["rowId"] = "x" }] } });

        // On a failure other than 400, the response body becomes ErrorMessage and the push is not
        // retried, so only one request is recorded.
        Assert.Equal((false, "disk full"), (pushed.Success, pushed.ErrorMessage));
        Assert.Single(handler.Requests);
    }

    /// <summary>Answers with the given status, or the given body; forwards when both are null.</summary>
    private sealed class RecordingHandler(Func<string, HttpStatusCode?> status, string? body = null)
        : DelegatingHandler(new HttpClientHandler())
    {
        public List<string> Requests { get; } = [];
        public List<string?> Authorizations { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var content = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            Requests.Add(content);
            Authorizations.Add(request.Headers.Authorization?.ToString());
            // The status callback sees the request body, so a test can pick failures by request
            // shape; a matched status is answered with the given body, or an empty one.
            if (status(content) is { } code)
                return new HttpResponseMessage(code) { Content = new StringContent(body ?? "") };
            if (body is not null)
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            return await base.SendAsync(request, ct);
        }
    }
}
