/*
 * Runs the chat host end to end over HTTP. ChatApiFixture starts the built ProjectMaker MCP server
 * as a child process once per test class, and every test instance starts its own host through
 * ChatHost.Start, wired to FakeOrchestrator and a temporary history folder. Tests post chat turns,
 * streams, cancels, history and model calls. They then check the HTTP status, the JSON reply, the
 * requests FakeOrchestrator recorded and what the host stored. The fixture waits for the MCP port
 * before any host starts, and each test disposes its own host and client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using ChatHost = CyneRex.AI.Chat.Host.Program;

namespace Net48.Tests
{
    /// <summary>The chat API as the start program serves it (Web API on the OWIN stand-in), against a fake orchestrator.</summary>
    public sealed class ChatApiFixture : IDisposable
    {
        /// <summary>
        /// Ingress value passed to both the MCP server and the host, and sent by the test client on
        /// every request.
        /// </summary>
        public const string Secret = "s3cret";
        public FakeOrchestrator Orchestrator { get; } = new FakeOrchestrator();
        /// <summary>
        /// A fresh folder per fixture keeps chats stored by earlier runs out of these tests;
        /// Dispose deletes it.
        /// </summary>
        public string HistoryDir { get; } = Path.Combine(Path.GetTempPath(), "chat-api-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// FreePort is called once here, so the MCP server keeps the same address for the fixture's
        /// whole life.
        /// </summary>
        public string McpUrl { get; } = $"http://127.0.0.1:{FakeOrchestrator.FreePort()}/";
        private readonly Process _mcpServer;

        /// <summary>Starts the built ProjectMaker MCP server on McpUrl with the ingress secret handed down, as a host launches it.</summary>
        public ChatApiFixture()
        {
            // Walks up from the test output folder to the folder holding the solution file, then
            // takes the first matching server DLL found anywhere under that project's bin folder.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Program.sln"))) root = root.Parent;
            var dll = Directory.GetFiles(Path.Combine(root.FullName, "CyneRex.AI.MCP.ProjectMaker", "bin"), "CyneRex.AI.MCP.ProjectMaker.dll", SearchOption.AllDirectories).First();
            _mcpServer = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {McpUrl} --inherit-tokens")
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            // Both logs are read and dropped, so a full pipe never blocks the server.
            _mcpServer.OutputDataReceived += (s, e) => { };
            _mcpServer.ErrorDataReceived += (s, e) => { };
            _mcpServer.BeginOutputReadLine();
            _mcpServer.BeginErrorReadLine();
            // The ingress value is written as a key=value line followed by an empty line and
            // flushed, so the server receives it while the loop below waits for its port.
            _mcpServer.StandardInput.Write("IngressSecret=" + Secret + "\n\n");
            _mcpServer.StandardInput.Flush();
            // Polls every 200 ms until a TCP connect succeeds. The exception filter stops catching
            // after 30 seconds or once the process has exited, so a server that fails to start
            // fails the fixture instead of hanging it.
            for (var sw = Stopwatch.StartNew(); ; System.Threading.Thread.Sleep(200))
            {
                try { using (var tcp = new TcpClient("127.0.0.1", new Uri(McpUrl).Port)) break; }
                catch (SocketException) when (sw.Elapsed < TimeSpan.FromSeconds(30) && !_mcpServer.HasExited) { }
            }
        }

        /// <summary>
        /// Each host gets its own free port but shares the fixture's FakeOrchestrator, history
        /// folder and MCP server. The browser and runner endpoints both point at a free port on
        /// which nothing is started here. The client's base address ends in api/ai/ so tests can
        /// pass relative routes, and the ingress header goes on every request.
        /// </summary>
        public (IDisposable Server, HttpClient Client) StartHost()
        {
            var s = ChatHost.Defaults();
            s["Url"] = $"http://127.0.0.1:{FakeOrchestrator.FreePort()}/";
            s["OrchestratorUrl"] = Orchestrator.Url;
            s["IngressSecret"] = Secret;
            s["HistoryDir"] = HistoryDir;
            s["ProjectMcpEndpoint"] = McpUrl;
            s["BrowserMcpEndpoint"] = s["RunnerMcpEndpoint"] = $"http://127.0.0.1:{FakeOrchestrator.FreePort()}/";
            s["OpenAI.ServerEndpoint"] = Orchestrator.Url + "v1";
            s["OpenAI.FactoryModels"] = "gpt-4o";
            var server = ChatHost.Start(s);
            var client = new HttpClient { BaseAddress = new Uri(s["Url"] + "api/ai/"), Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.Add("X-Zenvalor-Ai-Ingress", Secret);
            return (server, client);
        }

        /// <summary>
        /// The server is killed only if it is still running, and a history folder that cannot be
        /// deleted is left behind instead of failing the run.
        /// </summary>
        public void Dispose()
        {
            if (!_mcpServer.HasExited) _mcpServer.Kill();
            Orchestrator.Dispose();
            try { Directory.Delete(HistoryDir, true); } catch (IOException) { }
        }
    }

    public sealed class ChatApiTests : IClassFixture<ChatApiFixture>, IDisposable
    {
        private readonly ChatApiFixture _f;
        private readonly IDisposable _server;
        private readonly HttpClient _http;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh host and client
        /// while sharing the fixture's history folder and orchestrator.
        /// </summary>
        public ChatApiTests(ChatApiFixture f)
        {
            _f = f;
            (_server, _http) = f.StartHost();
        }

        public void Dispose()
        {
            _http.Dispose();
            _server.Dispose();
        }

        private static StringContent Json(object o) => new StringContent(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");

        /// <summary>
        /// Sends one request and returns its status with the parsed body, or a default JsonElement
        /// when the body is empty. The root is cloned so that it stays usable without the
        /// JsonDocument it was parsed from.
        /// </summary>
        private async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpMethod method, string path, object body = null)
        {
            using (var rq = new HttpRequestMessage(method, path) { Content = body == null ? null : Json(body) })
            using (var rs = await _http.SendAsync(rq))
            {
                var text = await rs.Content.ReadAsStringAsync();
                return (rs.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
            }
        }

        /// <summary>
        /// Builds the JSON body of one chat turn. The mode and service defaults match the assistant
        /// mode and the provider the host is configured with.
        /// </summary>
        private static object Turn(string session, string message, string mode = "Assistant", string service = "OpenAI") =>
            new { message, sessionId = session, service, mode, model = "gpt-4o" };

        /// <summary>
        /// Returns the latest request FakeOrchestrator recorded for a path, with its ingress header
        /// and its JSON body.
        /// </summary>
        private (string Path, string Ingress, JsonElement Body) LastRequest(string path) =>
            _f.Orchestrator.Requests.Last(r => r.Path == path);

        [Fact]
        public async Task Chat_returns_the_orchestrator_reply_and_stores_the_turn()
        {
            var session = Guid.NewGuid().ToString("N");
            var (status, body) = await Send(HttpMethod.Post, "chat", Turn(session, "hello"));

            Assert.Equal(HttpStatusCode.OK, status);
            // The expected text is the orchestrator route followed by the message, which shows the
            // host called the assistant route.
            Assert.Equal("/assistant/chat hello", body.GetProperty("text").GetString());
            Assert.True(body.GetProperty("done").GetBoolean());
            var sent = LastRequest("/assistant/chat");
            // The host forwards the ingress value and passes the configured provider endpoint on
            // in the request body.
            Assert.Equal(ChatApiFixture.Secret, sent.Ingress);
            Assert.Equal(_f.Orchestrator.Url + "v1", sent.Body.GetProperty("serverEndpoint").GetString());

            var chats = (await Send(HttpMethod.Get, "chats")).Body;
            Assert.Contains(chats.EnumerateArray(), c => c.GetProperty("sessionId").GetString() == session);
            var messages = (await Send(HttpMethod.Get, $"chats/{session}/messages")).Body;
            Assert.Equal("/assistant/chat hello", messages[0].GetProperty("assistantMessage").GetString());

            // A turn that comes while the file cannot be read (held by another process) leaves the history as it was.
            using (new FileStream(Path.Combine(_f.HistoryDir, session + ".json"), FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "chat", Turn(session, "meanwhile"))).Status);
            // While the file was locked the second turn still returned 200, but the history holds
            // only the first turn.
            messages = (await Send(HttpMethod.Get, $"chats/{session}/messages")).Body;
            Assert.Equal(new[] { "hello" }, messages.EnumerateArray().Select(m => m.GetProperty("userMessage").GetString()));
        }

        [Theory]
        [InlineData("Agent", "/agent/chat")]
        [InlineData("rag", "/aicube/chat")]
        public async Task Chat_runs_each_mode_on_its_orchestrator_route(string mode, string route)
        {
            // Each mode selects a different orchestrator route, and the reply text shows which
            // route was called.
            var (status, body) = await Send(HttpMethod.Post, "chat", Turn(Guid.NewGuid().ToString("N"), "m", mode));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(route + " m", body.GetProperty("text").GetString());
        }

        [Theory]
        [InlineData("", "OpenAI", "Assistant", HttpStatusCode.BadRequest)]
        [InlineData("x", "NoSuchModule", "Assistant", HttpStatusCode.NotFound)]
        [InlineData("x", "OpenAI", "Generation", HttpStatusCode.BadRequest)]
        [InlineData("x", "OpenAI", "bogus", HttpStatusCode.BadRequest)]
        public async Task Chat_rejects_bad_requests_with_an_error(string message, string service, string mode, HttpStatusCode expected)
        {
            // An empty message, the Generation mode and an unknown mode give 400, and an unknown
            // service gives 404. Each response carries a non-empty error field.
            var (status, body) = await Send(HttpMethod.Post, "chat", Turn("s", message, mode, service));
            Assert.Equal(expected, status);
            Assert.False(string.IsNullOrEmpty(body.GetProperty("error").GetString()));
        }

        [Fact]
        public async Task Stream_sends_the_events_as_sse_and_stores_the_final_reply()
        {
            var session = Guid.NewGuid().ToString("N");
            // The whole stream is read. Events are separated by blank lines, and each one is
            // "data: " followed by JSON with a type field.
            using (var rs = await _http.PostAsync("chat/stream", Json(Turn(session, "go"))))
            {
                Assert.Equal(HttpStatusCode.OK, rs.StatusCode);
                Assert.Equal("text/event-stream", rs.Content.Headers.ContentType.MediaType);
                var events = (await rs.Content.ReadAsStringAsync()).Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "step", "final" }, events.Select(e => JsonDocument.Parse(e.Substring("data: ".Length)).RootElement.GetProperty("type").GetString()));
            }
            // Only the final event's text is stored as the assistant reply.
            var messages = (await Send(HttpMethod.Get, $"chats/{session}/messages")).Body;
            Assert.Equal("streamed go", messages[0].GetProperty("assistantMessage").GetString());
        }

        [Fact]
        public async Task Stream_failure_after_the_headers_becomes_an_error_event_and_stores_nothing()
        {
            var session = Guid.NewGuid().ToString("N");
            // The flag lives on the shared fixture, so it is reset in finally to keep later tests
            // unaffected.
            _f.Orchestrator.FailStream = true;
            try
            {
                using (var rs = await _http.PostAsync("chat/stream", Json(Turn(session, "go"))))
                {
                    // The status is already 200 when the failure happens, so the failure arrives
                    // as a single error event in the body.
                    Assert.Equal(HttpStatusCode.OK, rs.StatusCode);
                    var text = await rs.Content.ReadAsStringAsync();
                    Assert.Equal("error", JsonDocument.Parse(text.Trim().Substring("data: ".Length)).RootElement.GetProperty("type").GetString());
                }
            }
            finally { _f.Orchestrator.FailStream = false; }
            // A failed stream stores no turn for the session.
            Assert.Empty((await Send(HttpMethod.Get, $"chats/{session}/messages")).Body.EnumerateArray());
        }

        [Fact]
        public async Task Cancel_and_session_delete_cancel_the_session_on_the_orchestrator()
        {
            // A cancel without a session id is refused with 400. One with an id is forwarded to
            // the orchestrator's cancel route.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Post, "chat/cancel", new { message = "x" })).Status);
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "chat/cancel", new { sessionId = "c1" })).Status);
            Assert.Equal("c1", LastRequest("/cancel").Body.GetProperty("sessionId").GetString());

            // A new session is created; deleting it returns 204 and also sends a cancel for it to
            // the orchestrator.
            var session = (await Send(HttpMethod.Post, "session")).Body.GetProperty("sessionId").GetString();
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Delete, "session/" + session)).Status);
            Assert.Equal(session, LastRequest("/cancel").Body.GetProperty("sessionId").GetString());
        }

        [Theory]
        [InlineData("health")]
        [InlineData("ui-config")]
        [InlineData("config")]
        [InlineData("services")]
        public async Task Info_routes_answer(string route)
        {
            var (status, body) = await Send(HttpMethod.Get, route);
            Assert.Equal(HttpStatusCode.OK, status);
            // For the services route the returned ids must equal the host's module names, in any
            // order.
            if (route == "services")
                Assert.Equal(ChatHost.ModuleNames.OrderBy(n => n), body.EnumerateArray().Select(s => s.GetProperty("id").GetString()).OrderBy(n => n));
        }

        [Fact]
        public async Task Tools_lists_what_the_running_mcp_server_offers_and_skips_the_others()
        {
            var (status, body) = await Send(HttpMethod.Get, "tools");
            Assert.Equal(HttpStatusCode.OK, status);
            // The tool list comes from the running MCP server; the get_layout tool is picked out
            // by name and its description is checked.
            var layout = body.EnumerateArray().Single(t => t.GetProperty("Name").GetString() == "get_layout");
            Assert.StartsWith("Returns the frame of every group", layout.GetProperty("Description").GetString());
        }

        [Fact]
        public async Task A_chat_resumes_after_a_restart_with_its_history_as_seed_messages()
        {
            var session = Guid.NewGuid().ToString("N");
            await Send(HttpMethod.Post, "chat", new { message = "first", sessionId = session, service = "OpenAI", mode = "Assistant", projectId = "p-" + session });
            // Disposing the first host acts as a restart, so only the history on disk carries over
            // to the second host.
            _server.Dispose();

            var (server, http) = _f.StartHost();
            using (server)
            using (http)
            {
                // Selecting the project's chat finds the stored session and its first message
                // instead of starting a new one.
                var selected = JsonDocument.Parse(await (await http.PostAsync($"projects/p-{session}/chat/select", null)).Content.ReadAsStringAsync()).RootElement;
                Assert.False(selected.GetProperty("isNew").GetBoolean());
                Assert.Equal(session, selected.GetProperty("sessionId").GetString());
                Assert.Equal("first", selected.GetProperty("messages")[0].GetProperty("userMessage").GetString());

                await http.PostAsync("chat", Json(Turn(session, "second")));
                // The stored turn is sent with the next turn as seed messages, the user message
                // first and then the assistant reply.
                var seeds = LastRequest("/assistant/chat").Body.GetProperty("seedMessages");
                Assert.Equal(new[] { "user:first", "assistant:/assistant/chat first" },
                    seeds.EnumerateArray().Select(m => m.GetProperty("role").GetString() + ":" + m.GetProperty("content").GetString()));
            }
        }

        [Fact]
        public async Task History_select_and_delete()
        {
            // A project with no stored chat answers with isNew set to true.
            var empty = (await Send(HttpMethod.Post, "projects/none/chat/select")).Body;
            Assert.True(empty.GetProperty("isNew").GetBoolean());

            var session = Guid.NewGuid().ToString("N");
            await Send(HttpMethod.Post, "chat", Turn(session, "keep"));
            // Selecting a stored chat returns the service it was created with.
            Assert.Equal("OpenAI", (await Send(HttpMethod.Post, $"chats/{session}/select")).Body.GetProperty("service").GetString());
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Delete, "chats/" + session)).Status);
            Assert.DoesNotContain((await Send(HttpMethod.Get, "chats")).Body.EnumerateArray(), c => c.GetProperty("sessionId").GetString() == session);
        }

        [Fact]
        public async Task Models_merge_the_provider_list_with_saved_models_and_keep_factory_defaults()
        {
            // Adding a model returns 204. The list then shows the provider's models followed by
            // the saved one, which is marked as user-added.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Post, "models", new { serviceId = "OpenAI", modelId = "my-model" })).Status);
            var models = (await Send(HttpMethod.Get, "models?serviceId=OpenAI")).Body.EnumerateArray().ToList();
            Assert.Equal(new[] { "gpt-4o", "gpt-4.1", "my-model" }, models.Select(m => m.GetProperty("id").GetString()));
            Assert.True(models[2].GetProperty("isUserAdded").GetBoolean());
            // Exactly one model is the preferred default, and it is not the first one in the list.
            Assert.Equal("gpt-4.1", models.Single(m => m.GetProperty("isPreferredDefault").GetBoolean()).GetProperty("id").GetString());

            // Deleting a provider model is refused even when the id differs only in case, while a
            // saved model can be deleted.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Delete, "models?serviceId=OpenAI&modelId=GPT-4O")).Status);
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Delete, "models?serviceId=OpenAI&modelId=my-model")).Status);
            Assert.DoesNotContain((await Send(HttpMethod.Get, "models?serviceId=OpenAI")).Body.EnumerateArray(), m => m.GetProperty("id").GetString() == "my-model");
        }

        [Theory]
        [InlineData(null)]
        [InlineData("wrong!")]
        public async Task Api_requests_without_the_secret_get_401_with_no_body(string header)
        {
            // A separate client without the default header: with no header or a wrong value, the
            // host answers 401 with an empty body.
            using (var http = new HttpClient { BaseAddress = _http.BaseAddress })
            {
                if (header != null) http.DefaultRequestHeaders.Add("X-Zenvalor-Ai-Ingress", header);
                var rs = await http.GetAsync("health");
                Assert.Equal(HttpStatusCode.Unauthorized, rs.StatusCode);
                Assert.Empty(await rs.Content.ReadAsByteArrayAsync());
            }
        }
    }
}
