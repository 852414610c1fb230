using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Net10.Tests;

/// <summary>The AgentHost's routes, run end to end against the LLM provider stand-in and an MCP server.</summary>
public sealed class AgentHostTests : IClassFixture<AgentHostFixture>
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };
    private readonly AgentHostFixture _f;

    public AgentHostTests(AgentHostFixture fixture) => _f = fixture;

    private Task<HttpResponseMessage> PostAsync(string path, object body, string? secret = AgentHostFixture.Secret)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _f.HostUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        if (secret is not null) req.Headers.Add("X-Zenvalor-Ai-Ingress", secret);
        return Http.SendAsync(req);
    }

    private object Turn(string message, string? session = null, bool tools = false) => new
    {
        sessionId = session ?? Guid.NewGuid().ToString("N"),
        userMessage = message,
        modelId = "gpt-4o-mini",
        token = "sk-test",
        serverEndpoint = _f.Llm.BaseUrl,
        mcpEndpoints = tools ? new[] { _f.McpEndpoint } : Array.Empty<string>(),
    };

    [Fact]
    public async Task PlainTurn_ReturnsReplyComputedFromTheMessage()
    {
        using var resp = await PostAsync("/assistant/chat", Turn("how many words are here"));
        var body = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;

        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.True((bool)body["success"]!);
        Assert.Equal("You said (5 words): how many words are here", (string?)body["reply"]);
    }

    [Fact]
    public async Task StreamedAgentTurn_RunsTheNamedToolAndEndsWithItsResult()
    {
        using var resp = await PostAsync("/agent/chat/stream", Turn("please call get_note name=alpha", tools: true));
        var events = (await resp.Content.ReadAsStringAsync())
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToList();

        Assert.Equal("application/x-ndjson", resp.Content.Headers.ContentType?.MediaType);
        Assert.Contains(events, e => (string?)e["stage"] == "tool_call" && (string?)e["functionName"] == "get_note");
        Assert.Contains(events, e => (string?)e["stage"] == "tool_result" && (string?)e["functionName"] == "get_note");
        Assert.Contains("get_note:alpha", _f.ToolCalls);
        var last = events[^1];
        Assert.Equal("final", (string?)last["type"]);
        Assert.Contains("note alpha has 5 letters", (string?)last["message"]);
    }

    [Fact]
    public async Task AssistantReadOnlyMode_RefusesAMutatingTool()
    {
        using var resp = await PostAsync("/assistant/chat", Turn("please call set_note name=beta", tools: true));
        var reply = (string?)JsonNode.Parse(await resp.Content.ReadAsStringAsync())!["reply"];

        Assert.Contains("Refused: 'set_note'", reply);
        Assert.DoesNotContain("set_note:beta", _f.ToolCalls);
    }

    [Theory]
    // Transient with a Retry-After in the body: retried after that delay, then answered.
    [InlineData(429, "{\"error\":{\"message\":\"slow down\"},\"retryAfter\":1}", true, 2, 1.0)]
    // Quota exhausted: no retry, the failure is reported.
    [InlineData(429, "{\"errorCode\":\"FreeDailyLimitExceeded\"}", false, 1, 0.0)]
    // Unsupported temperature: one retry without it.
    [InlineData(400, "{\"error\":{\"message\":\"Unsupported parameter: 'temperature'\",\"param\":\"temperature\",\"code\":\"unsupported_parameter\"}}", true, 2, 0.0)]
    // Any other 400: no retry.
    [InlineData(400, "{\"error\":{\"message\":\"bad request\"}}", false, 1, 0.0)]
    public async Task ProviderErrors_AreRetriedOrFailedAsTheRulesSay(int status, string errorBody, bool success, int requests, double minSeconds)
    {
        var before = _f.Llm.RequestCount;
        _f.Llm.ArmNext(status, errorBody);
        var sw = Stopwatch.StartNew();
        using var resp = await PostAsync("/assistant/chat", Turn("retry check"));
        var body = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;

        Assert.Equal(success, (bool)body["success"]!);
        Assert.Equal(success ? HttpStatusCode.OK : HttpStatusCode.InternalServerError, resp.StatusCode);
        Assert.Equal(requests, _f.Llm.RequestCount - before);
        Assert.True(sw.Elapsed.TotalSeconds >= minSeconds, $"answered after {sw.Elapsed.TotalSeconds:N1}s");
    }

    [Fact]
    public async Task Cancel_StopsTheRunningTurnWith499()
    {
        _f.Llm.ArmNext(delayMs: 60_000);
        var session = Guid.NewGuid().ToString("N");
        var sw = Stopwatch.StartNew();
        var turn = PostAsync("/assistant/chat", Turn("slow turn", session));
        await Task.Delay(1500);
        using (var cancel = await PostAsync("/cancel", new { sessionId = session }))
            Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);

        using var resp = await turn.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(499, (int)resp.StatusCode);
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30));
    }

    [Theory]
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("wrong", HttpStatusCode.Forbidden)]
    [InlineData(AgentHostFixture.Secret, HttpStatusCode.NotFound)]
    public async Task Ingress_RefusesAMissingOrWrongSecret(string? secret, HttpStatusCode expected)
    {
        using var resp = await PostAsync("/no-such-route", new { }, secret);
        Assert.Equal(expected, resp.StatusCode);
    }
}
