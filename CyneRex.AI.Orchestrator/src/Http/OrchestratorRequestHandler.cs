/*
 * Serves the orchestrator over an HttpListener, accepting only POST and picking a route by its
 * trimmed, case-insensitive path. The cancel route passes a session id to the orchestrator. Plain
 * chat routes deserialize an OrchestratorRequest, await AIOrchestrator.HandleAsync in the chosen
 * mode and write one JSON OrchestratorResponse. Streaming routes run
 * AIOrchestrator.HandleStreamAsync on the thread pool. It pushes ProgressEvents through a
 * ChannelProgressSink into a channel, and the request thread drains that channel into NDJSON lines
 * and then appends one "final" or "error" event. For that error event, the static helpers search
 * the exception chain and its response bodies for an errorCode.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.SemanticKernel;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Infrastructure;
using CyneRex.AI.Orchestrator.Models;

namespace CyneRex.AI.Orchestrator.Http
{
    /// <summary>
    /// Binds the orchestrator's by-mode chat-completion surface onto a <see cref="HttpListener"/>.
    /// Routes:
    ///   POST /agent/chat            -> <c>AIOrchestrator.HandleAsync</c> in Agent mode
    ///   POST /agent/chat/stream     -> NDJSON stream in Agent mode
    ///   POST /assistant/chat        -> Assistant mode
    ///   POST /assistant/chat/stream -> Assistant mode streaming
    ///   POST /aicube/chat           -> AiCube mode
    ///   POST /aicube/chat/stream    -> AiCube mode streaming
    ///   POST /cancel                -> cancels the in-flight request for the supplied sessionId
    /// The streaming endpoints emit one <see cref="ProgressEvent"/> JSON object per line
    /// (<c>application/x-ndjson</c>). Each line is flushed as it is written; clients should detect the
    /// terminal <c>{"type":"final"}</c> or <c>{"type":"error"}</c> event. <c>X-Accel-Buffering: no</c> is set for nginx.
    /// </summary>
    public class OrchestratorRequestHandler
    {
        private const string AgentChatPath = "/agent/chat";
        private const string AgentChatStreamPath = "/agent/chat/stream";
        private const string AssistantChatPath = "/assistant/chat";
        private const string AssistantChatStreamPath = "/assistant/chat/stream";
        private const string AiCubeChatPath = "/aicube/chat";
        private const string AiCubeChatStreamPath = "/aicube/chat/stream";
        private const string CancelPath = "/cancel";
        /// <summary>
        /// Both fields are shared by every request this handler serves.
        /// </summary>
        private readonly AIOrchestrator _orchestrator;
        private readonly JsonSerializerOptions _jsonOptions;

        public OrchestratorRequestHandler(AIOrchestrator orchestrator, JsonSerializerOptions jsonOptions)
        {
            _orchestrator = orchestrator;
            _jsonOptions = jsonOptions;
        }

        /// <summary>
        /// Every path ends in resp.Close. A non-POST request or an unknown path gets 404. The
        /// cancel route answers 200 whether or not a session id was given. A cancellation gets 499
        /// with no body. Any other exception gets 500 with the message, but only if the response
        /// has not switched to chunked streaming.
        /// </summary>
        public async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
        {
            var req = ctx.Request;
            var resp = ctx.Response;
            // Set before routing so every JSON reply carries it; the streaming route replaces it
            // with the NDJSON type.
            resp.ContentType = "application/json; charset=utf-8";
            try
            {
                if (!req.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    resp.StatusCode = 404;
                    return;
                }

                // Trimming makes "/Agent/Chat/" become "/Agent/Chat", which matches AgentChatPath
                // because every comparison below ignores case.
                var path = req.Url!.AbsolutePath.TrimEnd('/');
                if (path.Equals(CancelPath, StringComparison.OrdinalIgnoreCase))
                {
                    var cancelReq = await JsonSerializer.DeserializeAsync<CancelRequest>(
                        req.InputStream, _jsonOptions, ct).ConfigureAwait(false);
                    // A missing body value, a JSON null body or an empty id is ignored, and the
                    // reply is still 200.
                    if (!string.IsNullOrEmpty(cancelReq?.SessionId))
                        _orchestrator.Cancel(cancelReq.SessionId);
                    resp.StatusCode = 200;
                    return;
                }

                // Streaming endpoints — separate route family so existing non-streaming clients
                // are unaffected.
                if (path.Equals(AgentChatStreamPath, StringComparison.OrdinalIgnoreCase))
                {
                    await HandleStreamAsync(req, resp, OrchestratorMode.Agent, ct).ConfigureAwait(false);
                    return;
                }
                if (path.Equals(AssistantChatStreamPath, StringComparison.OrdinalIgnoreCase))
                {
                    await HandleStreamAsync(req, resp, OrchestratorMode.Assistant, ct).ConfigureAwait(false);
                    return;
                }
                if (path.Equals(AiCubeChatStreamPath, StringComparison.OrdinalIgnoreCase))
                {
                    await HandleStreamAsync(req, resp, OrchestratorMode.AiCube, ct).ConfigureAwait(false);
                    return;
                }

                // Reached only after the three stream paths were ruled out, so exact matching here
                // cannot steal a stream route.
                OrchestratorMode mode;
                if (path.Equals(AgentChatPath, StringComparison.OrdinalIgnoreCase))
                    mode = OrchestratorMode.Agent;
                else if (path.Equals(AssistantChatPath, StringComparison.OrdinalIgnoreCase))
                    mode = OrchestratorMode.Assistant;
                else if (path.Equals(AiCubeChatPath, StringComparison.OrdinalIgnoreCase))
                    mode = OrchestratorMode.AiCube;
                else
                {
                    resp.StatusCode = 404;
                    return;
                }

                var request = await JsonSerializer.DeserializeAsync<OrchestratorRequest>(
                    req.InputStream, _jsonOptions, ct).ConfigureAwait(false);
                var output = await _orchestrator.HandleAsync(
                    request!.SessionId,
                    request.UserMessage,
                    request.ModelId,
                    request.Token,
                    request.ServerEndpoint,
                    request.UsesRotatingBearer,
                    request.McpEndpoints,
                    mode,
                    request.MaxTokens,
                    request.Temperature,
                    request.MaxSteps,
                    request.TaskId,
                    request.InstanceId,
                    request.UowId,
                    request.LogLanguage,
                    ct);
                // WriteAsync sets Content-Length, so the reply is not chunked and the catch below
                // could still answer 500 if a later step failed.
                await WriteAsync(resp, 200, new OrchestratorResponse { Reply = output, Success = true }, ct);
            }
            catch (OperationCanceledException)
            {
                // Only the status is set; Close in the finally block sends it.
                resp.StatusCode = 499;
            }
            catch (Exception ex)
            {
                // A stream that has started (a client gone mid-stream) can no longer take a status
                // and a body; it is only closed below.
                if (!resp.SendChunked)
                    await WriteAsync(resp, 500,
                        new OrchestratorResponse { Success = false, ErrorMessage = ex.Message }, ct);
            }
            finally
            {
                // Runs after the early returns too, so no route leaves the connection open.
                resp.Close();
            }
        }

        /// <summary>
        /// The body is read before any header is set, so a malformed body throws while SendChunked
        /// is still false and HandleAsync can still answer 500.
        /// </summary>
        private async Task HandleStreamAsync(
            HttpListenerRequest req,
            HttpListenerResponse resp,
            OrchestratorMode mode,
            CancellationToken ct)
        {
            var orchestratorReq = await JsonSerializer.DeserializeAsync<OrchestratorRequest>(
                req.InputStream, _jsonOptions, ct).ConfigureAwait(false);

            // These headers and the 200 status must be set before the first byte is written, when
            // HttpListener sends them.
            resp.ContentType = "application/x-ndjson; charset=utf-8";
            resp.SendChunked = true;
            resp.StatusCode = 200;
            resp.AddHeader("Cache-Control", "no-cache");
            resp.AddHeader("X-Accel-Buffering", "no");

            // A single reader (the loop below) drains the channel, while SingleWriter false allows
            // the sink to be written from more than one thread.
            var channel = Channel.CreateUnbounded<ProgressEvent>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });
            var sink = new ChannelProgressSink(channel.Writer);

            // Both are written by the background task and read only after the channel completes.
            // TryComplete runs in that task's finally, after either one is set.
            string? reply = null;
            Exception? agentEx = null;

            // Linked so that a failed write can cancel the orchestrator through linkedCts without
            // touching the caller's token, while a cancelled ct still reaches the orchestrator.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Run the orchestrator on the thread pool, not on the same continuation chain as the
            // HTTP listener.
            var agentToken = linkedCts.Token;
            // Any exception, cancellation included, is stored in agentEx instead of faulting the
            // task. The finally block always completes the channel, which ends the read loop.
            var agentTask = Task.Run(async () =>
            {
                try
                {
                    reply = await _orchestrator.HandleStreamAsync(
                        orchestratorReq!.SessionId,
                        orchestratorReq.UserMessage,
                        orchestratorReq.ModelId,
                        orchestratorReq.Token,
                        orchestratorReq.ServerEndpoint,
                        orchestratorReq.UsesRotatingBearer,
                        orchestratorReq.McpEndpoints,
                        mode,
                        orchestratorReq.MaxTokens,
                        orchestratorReq.Temperature,
                        sink,
                        agentToken,
                        orchestratorReq.SeedMessages,
                        orchestratorReq.MaxSteps,
                        orchestratorReq.TaskId,
                        orchestratorReq.InstanceId,
                        orchestratorReq.UowId,
                        orchestratorReq.LogLanguage).ConfigureAwait(false);
                }
                catch (Exception ex) { agentEx = ex; }
                finally { channel.Writer.TryComplete(); }
            }, agentToken);

            // leaveOpen leaves the output stream to resp.Close in HandleAsync. A UTF-8 encoding
            // without a preamble keeps a BOM off the first line, and "\n" ends each NDJSON record.
            using var writer = new StreamWriter(resp.OutputStream, new UTF8Encoding(false), bufferSize: 4096, leaveOpen: true)
            {
                AutoFlush = true,
                NewLine = "\n"
            };

            try
            {
                try
                {
                    // The loop ends once the writer is completed and every queued event has been
                    // written. Cancelling ct throws OperationCanceledException, which the catch
                    // below handles.
                    await foreach (var evt in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                    {
                        var json = JsonSerializer.Serialize(evt, _jsonOptions);
                        try
                        {
                            await writer.WriteLineAsync(json).ConfigureAwait(false);
                            await writer.FlushAsync().ConfigureAwait(false);
                        }
                        catch
                        {
                            // A failed write (for example, a closed client) cancels the
                            // orchestrator. The rethrown exception reaches HandleAsync, where
                            // SendChunked is already true, so no 500 body is attempted.
                            linkedCts.Cancel();
                            throw;
                        }
                    }

                    // On cancellation no terminal event is written; the client sees the stream end
                    // without "final" or "error".
                    if (agentEx is OperationCanceledException || linkedCts.IsCancellationRequested)
                        return;

                    ProgressEvent terminal;
                    if (agentEx is not null)
                    {
                        terminal = new ProgressEvent
                        {
                            Type = "error",
                            Stage = "error",
                            Message = agentEx.Message,
                            ErrorCode = (agentEx as ProviderCapabilityException)?.ErrorCode
                                        ?? ExtractErrorCode(agentEx),
                            SessionId = orchestratorReq!.SessionId,
                            Timestamp = DateTimeOffset.UtcNow
                        };
                    }
                    else
                    {
                        terminal = new ProgressEvent
                        {
                            Type = "final",
                            Stage = "done",
                            Message = reply ?? string.Empty,
                            SessionId = orchestratorReq!.SessionId,
                            Timestamp = DateTimeOffset.UtcNow
                        };
                    }
                    // Written only after the channel is drained, so the terminal event is always
                    // the last line.
                    await writer.WriteLineAsync(JsonSerializer.Serialize(terminal, _jsonOptions)).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { linkedCts.Cancel(); }
            }
            finally
            {
                // Bounded wait (10s) so a hung agent doesn't pin the request.
                try { await Task.WhenAny(agentTask, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false); }
                catch { }
            }
        }

        /// <summary>
        /// Walks the exception chain looking for a retrievable response body and pulls out a
        /// recognised <c>errorCode</c> (e.g. <c>insufficient_credits</c>, <c>rate_limited</c>).
        /// Accepts exceptions that retain the response body (Semantic Kernel's
        /// <see cref="HttpOperationException"/>) and those that only expose it through
        /// <c>GetRawResponse().Content</c>. Quiet failure is intentional —
        /// if no code is found anywhere, callers fall back to a generic message.
        /// </summary>
        private static string? ExtractErrorCode(Exception ex)
        {
            // Example: an outer exception with no GetRawResponse wraps an HttpOperationException
            // whose body is {"errorCode":"rate_limited"}. The first pass finds nothing, and the
            // second pass returns "rate_limited".
            for (var current = ex; current is not null; current = current.InnerException)
            {
                if (current is HttpOperationException skEx)
                {
                    var code = TryReadErrorCode(skEx.ResponseContent);
                    if (!string.IsNullOrEmpty(code))
                        return code;
                }

                // Also tried on HttpOperationException links whose ResponseContent held no code.
                var raw = TryGetRawResponseBody(current);
                var rawCode = TryReadErrorCode(raw);
                if (!string.IsNullOrEmpty(rawCode))
                    return rawCode;
            }

            // Last resort: ToString covers the messages of the whole chain, so a code embedded in
            // any message text can still match the regex.
            return TryReadErrorCode(ex?.ToString());
        }

        /// <summary>
        /// Reflection probe for SDK exceptions that expose a parameterless <c>GetRawResponse()</c>
        /// method. The body is read through the response's <c>Content</c> property, so no hard
        /// reference on the SDK's response type is needed.
        /// </summary>
        private static string? TryGetRawResponseBody(Exception e)
        {
            try
            {
                // This finds only a public method named GetRawResponse that takes no parameters;
                // any other exception type returns null at once.
                var getRaw = e.GetType().GetMethod("GetRawResponse", Type.EmptyTypes);
                if (getRaw is null) return null;
                var responseObj = getRaw.Invoke(e, null);
                var contentProp = responseObj?.GetType().GetProperty("Content");
                var content = contentProp?.GetValue(responseObj);
                // The body text depends on how the Content object's type implements ToString.
                return content?.ToString();
            }
            catch
            {
                // Any reflection failure, including an exception thrown inside GetRawResponse
                // itself, becomes null.
                return null;
            }
        }

        // Parses candidate text for a JSON body carrying "errorCode": "insufficient_credits" (or any
        // other code). JsonDocument is tried first; the regex fallback handles cases where the body
        // is wrapped (e.g. concatenated into a single diagnostic string) or is not valid JSON.
        internal static string? TryReadErrorCode(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            try
            {
                using var doc = JsonDocument.Parse(text);
                // Only a string errorCode on a top-level object returns here. For valid JSON such
                // as {"error":{"errorCode":"x"}}, control also falls through, and the regex
                // returns "x".
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("errorCode", out var codeElement) &&
                    codeElement.ValueKind == JsonValueKind.String)
                {
                    return codeElement.GetString();
                }
            }
            catch (JsonException)
            {
                // Fall through to regex probe.
            }

            // This takes the first quoted value anywhere in the text. For example, 'failed:
            // {"errorCode": "insufficient_credits"}' yields "insufficient_credits". A value
            // containing a quote cannot match.
            var match = Regex.Match(text, "\"errorCode\"\\s*:\\s*\"([^\"]+)\"");
            if (!match.Success)
                return null;
            return match.Groups[1].Value;
        }

        // Reads a provider's retry delay in seconds out of an error body ("retryAfter",
        // "retry_after" or "retryAfterSeconds", as a number or a numeric string, at any depth).
        internal static bool TryReadRetryAfterSeconds(string responseContent, out double seconds)
        {
            // Seconds stays 0 whenever false is returned.
            seconds = 0;
            if (string.IsNullOrEmpty(responseContent))
                return false;
            // Matches retryafter, retry_after, retryafterseconds, retry_after_seconds and mixed
            // forms in any case, with an optional opening quote on the value. Only the first match
            // counts. For example, {"error":{"retry_after":"2.5"}} gives 2.5. A minus sign does
            // not match.
            var match = Regex.Match(responseContent,
                "\"retry_?after(?:_?seconds)?\"\\s*:\\s*\"?(\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase);
            // Invariant culture keeps "." as the decimal separator whatever the host locale is.
            return match.Success && double.TryParse(match.Groups[1].Value,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds);
        }

        /// <summary>
        /// Used only for non-streaming replies. The status code and length must be set before the
        /// first write sends the headers.
        /// </summary>
        private async Task WriteAsync(HttpListenerResponse resp, int statusCode,
            OrchestratorResponse body, CancellationToken ct)
        {
            // Serialized to bytes first so the exact Content-Length is known before writing.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, _jsonOptions);
            resp.StatusCode = statusCode;
            resp.ContentLength64 = bytes.Length;
            await resp.OutputStream.WriteAsync(bytes, ct);
        }
    }
}
