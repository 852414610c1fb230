using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using PublicApiStub;
using Xunit;

namespace Net10.Tests;

/// <summary>
/// The Android MCP server started as its own process (HTTP or --stdio) against the PublicApi stand-in
/// started in-process; both on free loopback ports.
/// </summary>
public class AndroidMcpTests
{
    const string Key = "k-android";

    static async Task<WebApplication> StartStub(string host, params string[] devices)
    {
        var args = new List<string> { "--urls=http://127.0.0.1:0", "--ApiKey=" + Key, "--Host=" + host, "--Logging:LogLevel:Default=Warning" };
        // Each device is written as "id:on" or "id:off": "4723:on" becomes Id=4723 and
        // IsRunning=True, "4723:off" IsRunning=False, at index i of the Android:Devices list.
        for (int i = 0; i < devices.Length; i++)
            args.AddRange(new[] { $"--Android:Devices:{i}:Id={devices[i].Split(':')[0]}", $"--Android:Devices:{i}:IsRunning={devices[i].EndsWith(":on")}" });
        var app = StubServer.Build(args.ToArray());
        await app.StartAsync();
        return app;
    }

    static int FreePort()
    {
        // Binding to port 0 makes the OS assign a free loopback port, which is read and then
        // released so the server process can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>The built server, CyneRex.AI.MCP.Android/bin/*/net10.0 of this work tree (it reads its own appsettings.json there).</summary>
    static string ServerDll([CallerFilePath] string source = "")
    {
        // Walks up from the test output folder to the one holding Program.sln; if none is found it
        // falls back to three folders above this source file, whose path CallerFilePath fills in
        // at compile time. Among every build under bin the most recently written DLL wins, and
        // First throws when nothing has been built.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
        dir ??= new DirectoryInfo(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", ".."));
        return Directory.GetFiles(Path.Combine(dir.FullName, "CyneRex.AI.MCP.Android", "bin"), "CyneRex.AI.MCP.Android.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
    }

    /// <summary>The server process; its stdout and stderr are collected apart.</summary>
    sealed class Server : IDisposable
    {
        public readonly Process P;
        readonly StringBuilder _out = new(), _err = new();
        public string Out { get { lock (_out) return _out.ToString(); } }
        public string Err { get { lock (_err) return _err.ToString(); } }
        public string Url = "";

        public Server(WebApplication stub, string target, bool stdio, params string[] extra)
        {
            // All three streams are redirected, which needs UseShellExecute off; stdin is written
            // only by the stdio test.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(ServerDll());
            // Url is set only in HTTP mode, inside the argument itself; in stdio mode it stays
            // empty.
            if (!stdio) psi.ArgumentList.Add("--urls=" + (Url = $"http://127.0.0.1:{FreePort()}/"));
            psi.ArgumentList.Add("--Android:BaseUrl=" + StubServer.BaseUrl(stub));
            psi.ArgumentList.Add("--Android:Target=" + target);
            foreach (var a in extra) psi.ArgumentList.Add(a);
            // Last: a bare flag followed by another argument would take it as its value in the configuration.
            if (stdio) psi.ArgumentList.Add("--stdio");
            // Removing ASPNETCORE_URLS keeps the child from inheriting a listening address from
            // the test process's environment.
            psi.Environment.Remove("ASPNETCORE_URLS");
            P = Process.Start(psi)!;
            // In stdio mode stdout is left alone here because the test reads StandardOutput
            // itself, and .NET does not allow mixing line events with direct reads on one stream.
            if (!stdio) P.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine start the
            // events, so no line is missed; each buffer has its own lock because events arrive on
            // pool threads while tests read Out and Err.
            P.ErrorDataReceived += (_, e) => { lock (_err) _err.AppendLine(e.Data); };
            if (!stdio) P.BeginOutputReadLine();
            P.BeginErrorReadLine();
        }

        /// <summary>Waits up to 5 s for the text to show up in the collected output.</summary>
        public async Task<string> Logged(Func<Server, string> output, string text)
        {
            // Polls every 100 ms until the text appears or 5 s pass, then returns the output
            // either way, so the caller's Assert.Contains fails with the whole log in its message.
            for (var sw = Stopwatch.StartNew(); !output(this).Contains(text) && sw.Elapsed < TimeSpan.FromSeconds(5); await Task.Delay(100)) { }
            return output(this);
        }

        public async Task WaitListening()
        {
            // Tries a TCP connect every 100 ms; a refused connect fails the assertion once 30 s
            // have passed or the process has exited, and the message carries everything the server
            // wrote.
            for (var sw = Stopwatch.StartNew(); ; await Task.Delay(100))
            {
                using var tcp = new TcpClient();
                try { await tcp.ConnectAsync(new Uri(Url).Host, new Uri(Url).Port); return; }
                catch (SocketException) { Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30) && !P.HasExited, "server did not start:\n" + Out + Err); }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree; the wait afterwards is capped at 5 s.
            if (!P.HasExited) P.Kill(true);
            P.WaitForExit(5000);
            P.Dispose();
        }
    }

    /// <summary>A JSON-RPC client over streamable HTTP (responses arrive as SSE "data:" lines).</summary>
    sealed class Mcp
    {
        readonly HttpClient _http;
        /// <summary>
        /// Taken from the first response that carries Mcp-Session-Id and sent on every later
        /// request, so initialize must go through Post before other calls.
        /// </summary>
        string? _session;
        /// <summary>
        /// Incremented for each request; notifications send no id and leave it unchanged.
        /// </summary>
        int _id;

        public Mcp(string url)
        {
            _http = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(30) };
        }

        public async Task<HttpResponseMessage> Post(string method, object? prms, bool notify = false)
        {
            // A notification is an object without id, so under JSON-RPC the server sends no reply
            // to it.
            var req = new HttpRequestMessage(HttpMethod.Post, "")
            {
                Content = JsonContent.Create(notify ? new { jsonrpc = "2.0", method, @params = prms } : (object)new { jsonrpc = "2.0", id = ++_id, method, @params = prms }),
            };
            // Both media types go in Accept, since a streamable HTTP server may answer with plain
            // JSON or an SSE stream.
            req.Headers.Accept.ParseAdd("application/json");
            req.Headers.Accept.ParseAdd("text/event-stream");
            if (_session != null) req.Headers.Add("Mcp-Session-Id", _session);
            var resp = await _http.SendAsync(req);
            if (resp.Headers.TryGetValues("Mcp-Session-Id", out var s)) _session = s.First();
            return resp;
        }

        public async Task<JsonElement> Call(string method, object? prms = null)
        {
            var resp = await Post(method, prms);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            var text = await resp.Content.ReadAsStringAsync();
            // Takes the text after each "data:" prefix (the JSON parser tolerates the leading
            // space) and keeps the first message with an id, skipping server notifications; First
            // throws if no reply came.
            var msg = text.Split('\n').Where(l => l.StartsWith("data:")).Select(l => JsonDocument.Parse(l[5..]).RootElement)
                .First(e => e.TryGetProperty("id", out _));
            // An error reply has no result, so GetProperty throws and the test fails.
            return msg.GetProperty("result");
        }

        public async Task<JsonElement> Initialize()
        {
            var r = await Call("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "t", version = "1" } });
            // The response to the initialized notification is not checked.
            await Post("notifications/initialized", null, notify: true);
            return r;
        }

        /// <summary>(isError, text of the single content block)</summary>
        public async Task<(bool, string)> Tool(string name, int? deviceId = null)
        {
            // deviceId is sent only when given; otherwise arguments is an empty object. A missing
            // isError counts as false.
            var r = await Call("tools/call", new { name, arguments = deviceId is int d ? new Dictionary<string, object> { ["deviceId"] = d } : new() });
            return (r.TryGetProperty("isError", out var e) && e.GetBoolean(), r.GetProperty("content")[0].GetProperty("text").GetString()!);
        }
    }

    [Theory]
    [InlineData("projectmaker", "projectmaker", "ProjectMaker EDITOR", null)]
    [InlineData("zennoposter", "zennoposter", "ZenvalorDroid RUNNER", null)]
    [InlineData("zennoposter", "projectmaker", "ZenvalorDroid RUNNER", "does not match the Host reported by BaseUrl's /capabilities (projectmaker)")]
    [InlineData("bogus", "projectmaker", "ProjectMaker EDITOR", "Android:Target=bogus is not recognized")]
    public async Task Http_Target_ChoosesInstructionsAndChecksHost(string target, string stubHost, string instructions, string? warning)
    {
        await using var stub = await StartStub(stubHost, "4723:on");
        using var server = new Server(stub, target, false, "--Android:ApiKey=" + Key);
        await server.WaitListening();
        var mcp = new Mcp(server.Url);

        Assert.Contains(instructions, (await mcp.Initialize()).GetProperty("instructions").GetString());
        var tools = (await mcp.Call("tools/list")).GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).OrderBy(n => n);
        // Names are sorted first, so the check ignores the order in which the server lists its
        // tools.
        Assert.Equal(new[] { "get_applications_info", "get_metadata", "get_raw_source", "get_screen_size", "list_devices", "start_device" }, tools);
        // "warn:" is the console logger's prefix for warnings; a warning may be written after the
        // port opens, so Logged waits up to 5 s for it.
        if (warning is null) Assert.DoesNotContain("warn:", server.Out);
        else Assert.Contains(warning, await server.Logged(s => s.Out, warning));
    }

    [Fact]
    public async Task Http_Tools_DriveTheOnlyDevice()
    {
        await using var stub = await StartStub("projectmaker", "4723:off");
        using var server = new Server(stub, "projectmaker", false, "--Android:ApiKey=" + Key);
        await server.WaitListening();
        var mcp = new Mcp(server.Url);
        await mcp.Initialize();

        var (err, list) = await mcp.Tool("list_devices");
        Assert.False(err);
        Assert.Equal(4723, JsonDocument.Parse(list).RootElement[0].GetProperty("id").GetInt32());
        // deviceId 0 leaves the choice to the server, which takes the only device, the stopped
        // 4723, and the tool answers with the text "true".
        Assert.Equal((false, "true"), await mcp.Tool("start_device", 0));
        (err, var meta) = await mcp.Tool("get_metadata");
        // meta is the assertion message, so a failure shows the payload; the device now reports
        // running.
        Assert.True(JsonDocument.Parse(meta).RootElement.GetProperty("isRunning").GetBoolean(), meta);
        (err, var screen) = await mcp.Tool("get_screen_size", 4723);
        Assert.Equal(2400, JsonDocument.Parse(screen).RootElement.GetProperty("height").GetInt32());
        Assert.StartsWith("<?xml", (await mcp.Tool("get_raw_source")).Item2);
        Assert.Equal("com.android.settings", JsonDocument.Parse((await mcp.Tool("get_applications_info")).Item2).RootElement[0].GetProperty("packageName").GetString());
    }

    [Theory]
    [InlineData(0, "2 devices are running (ids: 4723, 4725). Pass an explicit deviceId.", null)]
    [InlineData(99, "Device 99 not found.", "{\"statusCode\":404,\"error\":\"not_found\",\"required\":null,\"current\":null}")]
    public async Task Http_DeviceId_RefusedWithReason(int deviceId, string error, string? body)
    {
        await using var stub = await StartStub("zennoposter", "4723:on", "4725:on");
        using var server = new Server(stub, "zennoposter", false, "--Android:ApiKey=" + Key);
        await server.WaitListening();
        var mcp = new Mcp(server.Url);
        await mcp.Initialize();

        var (isError, text) = await mcp.Tool("get_metadata", deviceId);
        Assert.True(isError);
        var env = JsonDocument.Parse(text).RootElement;
        Assert.False(env.GetProperty("success").GetBoolean());
        Assert.Equal(error, env.GetProperty("error").GetString());
        // Only the 404 case carries a body; the ambiguity error has none.
        if (body is null) Assert.False(env.TryGetProperty("body", out _));
        else Assert.Equal(body, env.GetProperty("body").GetRawText());
    }

    [Fact]
    public async Task Stdio_StdoutCarriesOnlyJsonRpc()
    {
        await using var stub = await StartStub("projectmaker", "4723:on");
        using var server = new Server(stub, "zennoposter", true, "--Android:ApiKey=" + Key);
        var stdin = server.P.StandardInput;
        // All three messages are written before anything is read; each serialized object becomes
        // one line, as newline-delimited framing needs.
        foreach (var m in new object[]
        {
            new { jsonrpc = "2.0", id = 1, method = "initialize", @params = new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "t", version = "1" } } },
            new { jsonrpc = "2.0", method = "notifications/initialized" },
            new { jsonrpc = "2.0", id = 2, method = "tools/call", @params = new { name = "get_metadata", arguments = new { } } },
        })
            stdin.WriteLine(JsonSerializer.Serialize(m));
        stdin.Flush();

        JsonElement reply;
        do
        {
            // Each read is capped at 30 s; a null line means stdout closed, which fails the test.
            var line = await server.P.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
            Assert.NotNull(line);
            reply = JsonDocument.Parse(line!).RootElement; // every stdout line is JSON-RPC
        } while (!(reply.TryGetProperty("id", out var id) && id.GetInt32() == 2));
        Assert.Contains("\"isRunning\":true", reply.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());
        // The host mismatch warning is looked for on stderr, since stdout carried only JSON-RPC.
        Assert.Contains("does not match the Host", await server.Logged(s => s.Err, "does not match the Host"));
    }
}
