/*
 * A loopback HTTP server that records each chat or cancel request with its ingress header and JSON
 * body, then answers with replies built from the request. A background loop accepts connections
 * and hands each one to Handle on its own task, so a slow streamed reply never holds up the next
 * request. Handle picks the reply by URL path, and Write sends each piece of text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Net48.Tests
{
    /// <summary>
    /// Loopback stand-in for the orchestrator's HTTP contract (POST {mode}/chat -> {reply,success},
    /// {mode}/chat/stream -> NDJSON, /cancel) and an OpenAI-compatible GET v1/models.
    /// </summary>
    public sealed class FakeOrchestrator : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Holds every request except the models list, in arrival order; the ingress value is null
        /// when the header is absent.
        /// </summary>
        public ConcurrentQueue<(string Path, string Ingress, JsonElement Body)> Requests { get; } = new ConcurrentQueue<(string, string, JsonElement)>();
        /// <summary>
        /// When set, stream requests get status 500 and no body lines.
        /// </summary>
        public bool FailStream { get; set; }
        public int Port { get; } = FreePort();
        public string Url => $"http://127.0.0.1:{Port}/";

        public FakeOrchestrator()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // GetContextAsync throws once Dispose closes the listener, which ends this loop.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await _listener.GetContextAsync(); } catch (Exception) { break; }
                    _ = Task.Run(() => Handle(c));
                }
            });
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port, which is read back and then released.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task Handle(HttpListenerContext c)
        {
            var path = c.Request.Url.AbsolutePath;
            var r = c.Response;
            try
            {
                // The models list is answered without reading the body and is not recorded.
                if (path == "/v1/models")
                {
                    await Write(r, "{\"data\":[{\"id\":\"gpt-4o\"},{\"id\":\"gpt-4.1\"}]}");
                    return;
                }
                var text = new StreamReader(c.Request.InputStream).ReadToEnd();
                // An empty body is parsed as {}. Clone gives an element that does not depend on
                // the parsed document.
                var body = JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone();
                Requests.Enqueue((path, c.Request.Headers["X-Zenvalor-Ai-Ingress"], body));
                if (path == "/cancel") return;
                // Every request other than cancel must carry userMessage. Without it GetProperty
                // throws, and the finally still closes the response.
                var message = body.GetProperty("userMessage").GetString();
                if (path.EndsWith("/stream"))
                {
                    r.SendChunked = true;
                    r.ContentType = "application/x-ndjson";
                    if (FailStream) { r.StatusCode = 500; return; }
                    await Write(r, "{\"type\":\"step\",\"message\":\"working\"}\n", false);
                    // For userMessage "hi" the final line reads "streamed hi".
                    await Write(r, JsonSerializer.Serialize(new { type = "final", message = "streamed " + message }) + "\n", false);
                    return;
                }
                // For path /ask/chat and message "hi" the reply is "/ask/chat hi".
                await Write(r, JsonSerializer.Serialize(new { reply = path + " " + message, success = true }));
            }
            finally { r.Close(); }
        }

        private static async Task Write(HttpListenerResponse r, string text, bool setLength = true)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Streamed lines pass false because a chunked response with several writes has no
            // single length.
            if (setLength) r.ContentLength64 = bytes.Length;
            await r.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            // Flushing sends each line as soon as it is written, not when the response closes.
            await r.OutputStream.FlushAsync();
        }

        public void Dispose() => _listener.Close();
    }
}
