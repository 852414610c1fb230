/*
 * Streams an orchestrator turn to an HTTP client as server-sent events. The router starts only
 * when the framework serializes the content. Each line it produces is written and flushed at once,
 * and the message of the last final event is remembered. After a normal end that message goes to
 * onCompleted. Cancellation ends the stream silently, and any other failure becomes one error
 * event instead of an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.Chat.Api.Orchestration.Models;

namespace CyneRex.AI.Chat.Api.Orchestration
{
    /// <summary>
    /// Runs a turn as a stream and writes each NDJSON event of the orchestrator as one server-sent
    /// event ("data: {json}"). When the final event arrives its message is handed to onCompleted.
    /// A failure after the 200 is sent becomes an {"type":"error"} event.
    /// </summary>
    public sealed class SseStreamContent : HttpContent
    {
        private readonly ExecutionRouter _router;
        private readonly AiContext _context;
        private readonly string _prompt;
        private readonly CancellationToken _cancellationToken;
        private readonly Action<string> _onCompleted;

        public SseStreamContent(ExecutionRouter router, AiContext context, string prompt,
            CancellationToken cancellationToken, Action<string> onCompleted)
        {
            _router = router;
            _context = context;
            _prompt = prompt;
            _cancellationToken = cancellationToken;
            _onCompleted = onCompleted;
            // Set in the constructor so the header is in place before the response starts.
            Headers.ContentType = new MediaTypeHeaderValue("text/event-stream") { CharSet = "utf-8" };
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // Stays null until a final event arrives; a later non-final line never clears it.
            string reply = null;
            try
            {
                await _router.StreamAsync(_context, _prompt, async line =>
                {
                    await WriteEventAsync(stream, line).ConfigureAwait(false);
                    reply = FinalMessage(line) ?? reply;
                }, _cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled turn ends the stream with no error event, and onCompleted is not
                // called.
                return;
            }
            catch (Exception ex)
            {
                // The error event mirrors the orchestrator's events, with type and stage both
                // "error" plus the session id, e.g.
                // {"type":"error","stage":"error","message":"...","sessionId":"s1"}.
                var error = JsonSerializer.Serialize(new { type = "error", stage = "error", message = ex.Message, sessionId = _context.SessionId });
                await WriteEventAsync(stream, error).ConfigureAwait(false);
                return;
            }

            // Runs only after a clean end that saw a final event; after cancellation or an error
            // the method has already returned.
            if (reply != null) _onCompleted?.Invoke(reply);
        }

        protected override bool TryComputeLength(out long length)
        {
            // The length is reported as unknown, so the response is sent without Content-Length
            // and streams.
            length = -1;
            return false;
        }

        private static async Task WriteEventAsync(Stream stream, string json)
        {
            // Each event is a data line ended by a blank line, which is how SSE separates events.
            var bytes = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        // The message of a {"type":"final"} event, else null (other events and lines that are not JSON).
        private static string FinalMessage(string line)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                // Only an object whose type is the string "final" counts; such an event without a
                // string message yields an empty string, which still counts as a completed reply.
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == "final")
                    return root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String ? message.GetString() : string.Empty;
            }
            catch (JsonException)
            {
            }
            return null;
        }
    }
}
