// Stand-in for an OpenAI-compatible LLM provider (the /v1 API of api.openai.com and compatible
// servers) that the AI orchestrator calls. No model runs here: every answer is computed from
// the request. When tools are offered and the last user message names one, it calls that tool with
// arguments taken from "name=value" pairs of the message; after a tool result it answers with text
// built from that result; otherwise it answers from the user's text.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Stubs.LlmProvider;

/// <summary>
/// Serves <c>POST /v1/chat/completions</c> (JSON or SSE), <c>POST /v1/responses</c> (JSON or SSE,
/// with <c>previous_response_id</c> and <c>function_call_output</c>), <c>GET /v1/models</c>, and the
/// controls <c>POST /_standin/next {"status","body","delayMs"}</c> (applies to the next model
/// request only) and <c>GET /_standin/stats</c>.
/// </summary>
public sealed class LlmProviderStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string[] _models;
    private readonly ConcurrentDictionary<string, JsonArray> _conversations = new();
    private Next? _next;
    private int _requestCount;

    private LlmProviderStandIn(WebApplication app, string[] models)
    {
        _app = app;
        _models = models;
    }

    /// <summary>Base address, e.g. <c>http://127.0.0.1:18555</c>; give it as the orchestrator's serverEndpoint.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>Model requests received so far (chat completions and responses).</summary>
    public int RequestCount => _requestCount;

    /// <summary>Makes the next model request wait <paramref name="delayMs"/> and/or answer <paramref name="status"/> with <paramref name="body"/>.</summary>
    public void ArmNext(int status = 0, string? body = null, int delayMs = 0) => _next = new Next(status, body, delayMs);

    private sealed record Next(int Status, string? Body, int DelayMs);

    /// <summary>Starts on 127.0.0.1:<paramref name="port"/> (0 = a free port).</summary>
    public static async Task<LlmProviderStandIn> StartAsync(int port = 0, string[]? models = null, CancellationToken ct = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var standIn = new LlmProviderStandIn(app, models is { Length: > 0 } ? models : new[] { "gpt-4o-mini" });
        app.MapPost("/v1/chat/completions", standIn.ChatCompletionsAsync);
        app.MapPost("/v1/responses", standIn.ResponsesAsync);
        app.MapGet("/v1/models", () => Results.Json(new
        {
            @object = "list",
            data = standIn._models.Select(m => new { id = m, @object = "model", created = 0, owned_by = "stand-in" }),
        }));
        app.MapPost("/_standin/next", async (HttpContext ctx) =>
        {
            var n = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            standIn.ArmNext((int?)n?["status"] ?? 0, n?["body"]?.ToString(), (int?)n?["delayMs"] ?? 0);
        });
        app.MapGet("/_standin/stats", () => Results.Json(new { requests = standIn.RequestCount }));
        await app.StartAsync(ct);
        standIn.BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return standIn;
    }

    /// <summary>Completes when the host is stopped (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ── the armed next behaviour ──────────────────────────────────────────

    private async Task<bool> ApplyNextAsync(HttpContext ctx)
    {
        Interlocked.Increment(ref _requestCount);
        if (Interlocked.Exchange(ref _next, null) is not { } next) return false;
        if (next.DelayMs > 0) await Task.Delay(next.DelayMs, ctx.RequestAborted);
        if (next.Status is 0 or 200) return false;
        ctx.Response.StatusCode = next.Status;
        ctx.Response.ContentType = "application/json";
        // The default error body carries only a message. Real API errors also carry type, param
        // and code.
        await ctx.Response.WriteAsync(next.Body ?? $"{{\"error\":{{\"message\":\"stand-in status {next.Status}\"}}}}");
        return true;
    }

    // ── /v1/chat/completions ──────────────────────────────────────────────

    private async Task ChatCompletionsAsync(HttpContext ctx)
    {
        var req = (JsonObject)(await JsonNode.ParseAsync(ctx.Request.Body))!;
        if (await ApplyNextAsync(ctx)) return;
        // Any model name is accepted and echoed back, even one not in _models. The real API
        // answers an unknown model with an error.
        var model = req["model"]?.ToString() ?? _models[0];
        var messages = req["messages"]?.AsArray() ?? new JsonArray();
        var tools = req["tools"]?.AsArray().Select(t => t?["function"]).OfType<JsonObject>().ToList() ?? new();
        // Only tool_choice "none" changes anything here. The real API also takes "required" or a
        // named function to force a call. Here a call happens only when the last user text names a
        // tool. n, max_tokens, temperature and parallel_tool_calls are ignored, so there is always
        // one choice and finish_reason is never "length".
        if (req["tool_choice"]?.ToString() == "none") tools.Clear();

        string? text = null;
        (string Name, string Args)? call = null;
        var last = messages.LastOrDefault();
        if (last?["role"]?.ToString() == "tool")
        {
            var id = last["tool_call_id"]?.ToString();
            var name = messages.SelectMany(m => m?["tool_calls"]?.AsArray() ?? new JsonArray())
                .FirstOrDefault(c => c?["id"]?.ToString() == id)?["function"]?["name"]?.ToString() ?? "the tool";
            text = AnswerFromToolResult(name, TextOf(last["content"]));
        }
        else
        {
            var user = TextOf(messages.LastOrDefault(m => m?["role"]?.ToString() == "user")?["content"]);
            call = PickTool(tools, user);
            text = call is null ? AnswerFromUser(user) : null;
        }

        var completionId = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var callId = "call_" + Guid.NewGuid().ToString("N")[..12];
        var finish = call is null ? "stop" : "tool_calls";
        var usage = Usage(messages.ToJsonString().Length, (text ?? call?.Args ?? "").Length, "prompt_tokens", "completion_tokens");

        if (req["stream"]?.GetValue<bool>() != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = text };
            if (call is { } c)
                message["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = callId, ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Args },
                });
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = completionId, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = usage,
            });
            return;
        }

        StartSse(ctx);
        JsonObject Chunk(JsonObject delta, string? finishReason) => new()
        {
            ["id"] = completionId, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }),
        };
        await SendAsync(ctx, null, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null));
        if (call is { } tc)
        {
            await SendAsync(ctx, null, Chunk(new JsonObject
            {
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["id"] = callId, ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = tc.Name, ["arguments"] = "" },
                }),
            }, null));
            await SendAsync(ctx, null, Chunk(new JsonObject
            {
                ["tool_calls"] = new JsonArray(new JsonObject { ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = tc.Args } }),
            }, null));
        }
        foreach (var piece in Pieces(text))
            await SendAsync(ctx, null, Chunk(new JsonObject { ["content"] = piece }, null));
        await SendAsync(ctx, null, Chunk(new JsonObject(), finish));
        if (req["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
            await SendAsync(ctx, null, new JsonObject
            {
                ["id"] = completionId, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(), ["usage"] = usage,
            });
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    // ── /v1/responses ─────────────────────────────────────────────────────

    private async Task ResponsesAsync(HttpContext ctx)
    {
        var req = (JsonObject)(await JsonNode.ParseAsync(ctx.Request.Body))!;
        if (await ApplyNextAsync(ctx)) return;
        var model = req["model"]?.ToString() ?? _models[0];
        // An unknown previous_response_id starts an empty conversation. The real API rejects such
        // a request with an error.
        var conversation = req["previous_response_id"]?.ToString() is { } prev && _conversations.TryGetValue(prev, out var earlier)
            ? (JsonArray)earlier.DeepClone()
            : new JsonArray();
        if (req["input"] is JsonArray input)
            foreach (var item in input) conversation.Add(item?.DeepClone());
        else if (req["input"] is JsonValue s)
            conversation.Add(new JsonObject { ["type"] = "message", ["role"] = "user", ["content"] = s.ToString() });
        var tools = req["tools"]?.AsArray().OfType<JsonObject>().Where(t => t["type"]?.ToString() == "function").ToList() ?? new();
        if (req["tool_choice"]?.ToString() == "none") tools.Clear();

        var id = "resp_" + Guid.NewGuid().ToString("N")[..12];
        JsonObject output;
        var last = conversation.LastOrDefault();
        (string Name, string Args)? call = null;
        string? text = null;
        if (last?["type"]?.ToString() == "function_call_output")
        {
            var callId = last["call_id"]?.ToString();
            var name = conversation.FirstOrDefault(i => i?["type"]?.ToString() == "function_call" && i["call_id"]?.ToString() == callId)?["name"]?.ToString() ?? "the tool";
            text = AnswerFromToolResult(name, TextOf(last["output"]));
        }
        else
        {
            var user = TextOf(conversation.LastOrDefault(i => i?["role"]?.ToString() == "user")?["content"]);
            call = PickTool(tools, user);
            text = call is null ? AnswerFromUser(user) : null;
        }
        output = call is { } c
            ? new JsonObject
            {
                ["type"] = "function_call", ["id"] = "fc_" + id[5..], ["call_id"] = "call_" + id[5..],
                ["name"] = c.Name, ["arguments"] = c.Args, ["status"] = "completed",
            }
            : new JsonObject
            {
                ["type"] = "message", ["id"] = "msg_" + id[5..], ["status"] = "completed", ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text, ["annotations"] = new JsonArray() }),
            };
        conversation.Add(output.DeepClone());
        _conversations[id] = conversation;

        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The response always reports tool_choice "auto", an empty tools list, null instructions
        // and parallel_tool_calls true, whatever the request sent. The real API echoes the
        // request's values.
        JsonObject Response(string status, bool withOutput) => new()
        {
            ["id"] = id, ["object"] = "response", ["created_at"] = created, ["status"] = status, ["model"] = model,
            ["output"] = withOutput ? new JsonArray(output.DeepClone()) : new JsonArray(),
            ["usage"] = withOutput ? Usage(conversation.ToJsonString().Length, (text ?? call?.Args ?? "").Length, "input_tokens", "output_tokens") : null,
            ["error"] = null, ["incomplete_details"] = null, ["instructions"] = null, ["metadata"] = new JsonObject(),
            ["parallel_tool_calls"] = true, ["tool_choice"] = "auto", ["tools"] = new JsonArray(),
            ["text"] = new JsonObject { ["format"] = new JsonObject { ["type"] = "text" } }, ["truncation"] = "disabled",
        };
        if (req["stream"]?.GetValue<bool>() != true)
        {
            await ctx.Response.WriteAsJsonAsync(Response("completed", true));
            return;
        }

        StartSse(ctx);
        var seq = 0;
        Task Event(string type, JsonObject data)
        {
            data["type"] = type;
            data["sequence_number"] = seq++;
            return SendAsync(ctx, type, data);
        }
        await Event("response.created", new JsonObject { ["response"] = Response("in_progress", false) });
        var added = (JsonObject)output.DeepClone();
        added["status"] = "in_progress";
        if (call is null) added["content"] = new JsonArray();
        else added["arguments"] = "";
        // The stream sends only created, output_item.added, output_text.delta, output_item.done
        // and completed. The real API also sends content_part.added/done, output_text.done, and
        // function_call_arguments.delta/done for calls. Here a call's arguments arrive only in
        // output_item.done.
        await Event("response.output_item.added", new JsonObject { ["output_index"] = 0, ["item"] = added });
        foreach (var piece in Pieces(text))
            await Event("response.output_text.delta", new JsonObject
            {
                ["item_id"] = output["id"]!.ToString(), ["output_index"] = 0, ["content_index"] = 0, ["delta"] = piece,
            });
        await Event("response.output_item.done", new JsonObject { ["output_index"] = 0, ["item"] = output.DeepClone() });
        await Event("response.completed", new JsonObject { ["response"] = Response("completed", true) });
    }

    // ── answers computed from the request ─────────────────────────────────

    /// <summary>The tool whose name (without the plugin prefix, case and underscores ignored) the user text names; the longest match wins.</summary>
    private static (string Name, string Args)? PickTool(List<JsonObject> tools, string user)
    {
        var text = Normalize(user);
        var best = tools
            .Select(t => (Tool: t, Bare: Normalize(BareName(t["name"]?.ToString() ?? ""))))
            .Where(t => t.Bare.Length > 0 && text.Contains(t.Bare))
            .OrderByDescending(t => t.Bare.Length)
            .FirstOrDefault();
        if (best.Tool is null) return null;
        var args = new JsonObject();
        if (best.Tool["parameters"]?["properties"] is JsonObject props)
        {
            foreach (var (key, schema) in props)
            {
                var m = Regex.Match(user, $@"\b{Regex.Escape(key)}\s*[=:]\s*(?:""([^""]*)""|'([^']*)'|([^\s,;]+))", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                var raw = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                args[key] = schema?["type"]?.ToString() switch
                {
                    "integer" when long.TryParse(raw, out var l) => l,
                    "number" when double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                    "boolean" when bool.TryParse(raw, out var b) => b,
                    _ => raw,
                };
            }
        }
        return (best.Tool["name"]!.ToString(), args.ToJsonString());
    }

    private static string AnswerFromUser(string user)
    {
        var words = user.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A message that asks to think gets one think-aloud line first, as the orchestrator's prompts ask of a model.
        var think = Regex.IsMatch(user, @"\bthink\b", RegexOptions.IgnoreCase)
            ? $"[think] The message has {words.Length} words and {user.Length} characters.\n"
            : string.Empty;
        return $"{think}You said ({words.Length} words): {user.Trim()}";
    }

    private static string AnswerFromToolResult(string toolName, string result)
    {
        var text = UnwrapMcp(result).Trim();
        if (text.Length > 600) text = text[..600] + "…";
        return $"The tool {toolName} returned: {text}";
    }

    /// <summary>The text parts of an MCP result envelope (<c>{"content":[{"type":"text","text":…}]}</c>), else the input.</summary>
    private static string UnwrapMcp(string result)
    {
        try
        {
            if (JsonNode.Parse(result) is JsonObject o && o["content"] is JsonArray parts)
                return string.Join("\n", parts.Select(p => p?["text"]?.ToString()).Where(t => t is not null));
        }
        catch (JsonException) { }
        return result;
    }

    // ── helpers ───────────────────────────────────────────────────────────

    /// <summary>The function name without its plugin prefix ("Plugin-name", or "Plugin0_name").</summary>
    private static string BareName(string name) =>
        name.Contains('-') ? name[(name.IndexOf('-') + 1)..] : Regex.Replace(name, @"^[A-Za-z]*\d+_(?=.)", "");

    private static string Normalize(string s) => s.Replace("_", "").Replace("-", "").ToLowerInvariant();

    /// <summary>A message content: a string, or the text of its parts.</summary>
    private static string TextOf(JsonNode? content) => content switch
    {
        null => string.Empty,
        JsonArray parts => string.Join("\n", parts.Select(p => p is JsonValue v ? v.ToString() : p?["text"]?.ToString()).Where(t => t is not null)),
        JsonValue v => v.ToString(),
        _ => content.ToJsonString(),
    };

    private static JsonObject Usage(int promptChars, int completionChars, string inName, string outName)
    {
        // Token counts are estimates, not tokenizer output: characters divided by 4, plus 1. For
        // example, 10 characters give 10/4+1 = 3 tokens. The prompt side counts the whole JSON
        // text of the messages, keys included.
        int input = promptChars / 4 + 1, output = completionChars / 4 + 1;
        var usage = new JsonObject { [inName] = input, [outName] = output, ["total_tokens"] = input + output };
        if (inName == "input_tokens")
        {
            usage["input_tokens_details"] = new JsonObject { ["cached_tokens"] = 0 };
            usage["output_tokens_details"] = new JsonObject { ["reasoning_tokens"] = 0 };
        }
        return usage;
    }

    private static IEnumerable<string> Pieces(string? text) =>
        string.IsNullOrEmpty(text) ? Array.Empty<string>() : Regex.Matches(text, @"\S*\s*").Select(m => m.Value).Where(p => p.Length > 0);

    private static void StartSse(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
    }

    private static async Task SendAsync(HttpContext ctx, string? eventName, JsonObject data)
    {
        var sb = new StringBuilder();
        if (eventName is not null) sb.Append("event: ").Append(eventName).Append('\n');
        sb.Append("data: ").Append(data.ToJsonString()).Append("\n\n");
        await ctx.Response.WriteAsync(sb.ToString(), ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
}
