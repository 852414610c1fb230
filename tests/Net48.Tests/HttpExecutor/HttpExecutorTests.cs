/*
 * Runs the HttpExecutorWorker singleton inside the test process with worker id 7, against loopback
 * services provided by WorkerFixture. These are an HTTP server that echoes the request's cookie
 * and user agent and sets a sid cookie, a CONNECT proxy that records its targets, and
 * RecordingHost served over net.tcp as the main process. A test calls DownloadDirectly with a
 * fresh Guid, then blocks in Host.Result until the worker delivers SetResult for that Guid.
 * Separate tests check the ZennoLib connection pool and how TLS client responses are decoded.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.EventArguments.TrafficMonitor;
using CyneRex.InterfacesLibrary;
using CyneRex.InterfacesLibrary.Enums.Http;
using Global.Browser;
using HttpExecutor;
using HttpExecutor.Models.TlsClientModels;
using Xunit;

namespace Net48.Tests
{
	/// <summary>Plays the main process: records what workers send.</summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public sealed class RecordingHost : IHttpExecutorHost
	{
		public readonly ConcurrentQueue<string> Connected = new ConcurrentQueue<string>(), Requests = new ConcurrentQueue<string>();
		/// <summary>
		/// GetOrAdd lets SetResult and Result run in either order and still share one completion
		/// source per Guid.
		/// </summary>
		readonly ConcurrentDictionary<Guid, TaskCompletionSource<object[]>> results = new ConcurrentDictionary<Guid, TaskCompletionSource<object[]>>();
		TaskCompletionSource<object[]> Slot(Guid g) => results.GetOrAdd(g, _ => new TaskCompletionSource<object[]>());
		/// <summary>
		/// Waits up to 20 s for the worker's result.
		/// </summary>
		public object[] Result(Guid g) => Slot(g).Task.Wait(20000) ? Slot(g).Task.Result : throw new TimeoutException("no SetResult");
		public void ConnectToWorker(string workerAddress) => Connected.Enqueue(workerAddress);
		public void SetResult(Guid guid, string requestStatus, byte[] data, int statusCode, bool redirect, string contentType, string errorMessage, byte[] cookies) =>
			Slot(guid).TrySetResult(new object[] { statusCode, data, contentType, errorMessage, cookies });
		public void OnRequestNotify(RequestNotifyEventArgs e) => Requests.Enqueue(e.Url);
		public void OnResponseNotify(ResponseNotifyEventArgs e) { }
	}

	/// <summary>A loopback HTTP server, a loopback CONNECT proxy, the recording main process, and the worker started in
	/// this process with id 7 (a net.pipe client cannot be opened under Mono, so calls go to the worker object).</summary>
	public sealed class WorkerFixture : IDisposable
	{
		public readonly RecordingHost Host = new RecordingHost();
		/// <summary>
		/// Two free ports are taken when the fixture is built: one for the host endpoint and one
		/// for the HTTP server.
		/// </summary>
		public readonly string HostAddress = "net.tcp://127.0.0.1:" + FreePort() + "/host", BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
		public readonly ConcurrentQueue<string> ProxyTargets = new ConcurrentQueue<string>();
		public readonly TcpListener Proxy = new TcpListener(IPAddress.Loopback, 0);
		readonly HttpListener server = new HttpListener();
		readonly ServiceHost serviceHost;

		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
		}

		public WorkerFixture()
		{
			// Points the settings at a new temporary file so the worker does not read or write a
			// shared one.
			Global.GlobalSettings.GlobalSettings.Settings.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			server.Prefixes.Add(BaseUrl);
			server.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			Proxy.Start();
			new Thread(RunProxy) { IsBackground = true }.Start();
			serviceHost = new ServiceHost(Host);
			serviceHost.AddServiceEndpoint(typeof(IHttpExecutorHost), new NetTcpBinding(SecurityMode.None), HostAddress);
			serviceHost.Open();
			// Passes the current process id as the main process id, so the worker runs for as long
			// as the test host does.
			HttpExecutorWorker.Instance.InitAndRunLoop(Process.GetCurrentProcess().Id, HostAddress, 7);
		}

		void Serve()
		{
			while (server.IsListening)
			{
				HttpListenerContext c;
				// GetContext throws once Dispose closes the server, which ends the loop.
				try { c = server.GetContext(); } catch (Exception) { return; } // closed
				c.Response.ContentType = "text/plain; charset=utf-8";
				c.Response.AppendHeader("Set-Cookie", "sid=abc; Path=/");
				// With Cookie pre=1 and user agent UA/1 the body is "hello|pre=1|UA/1"; a missing
				// header leaves that part empty.
				var body = Encoding.UTF8.GetBytes("hello|" + c.Request.Headers["Cookie"] + "|" + c.Request.UserAgent);
				c.Response.ContentLength64 = body.Length;
				c.Response.OutputStream.Write(body, 0, body.Length);
				c.Response.Close();
			}
		}

		void RunProxy()
		{
			while (true)
			{
				TcpClient client;
				try { client = Proxy.AcceptTcpClient(); } catch (Exception) { return; } // stopped
				Task.Run(() =>
				{
					var s = client.GetStream();
					var head = "";
					while (!head.EndsWith("\r\n\r\n")) head += (char)s.ReadByte();
					var target = head.Split(' ')[1];
					ProxyTargets.Enqueue(target);
					var upstream = new TcpClient("127.0.0.1", int.Parse(target.Split(':')[1]));
					var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
					s.Write(ok, 0, ok.Length);
					var u = upstream.GetStream();
					// Relays both ways until either direction ends or 10 s pass, then closes both
					// sockets.
					Task.WhenAny(s.CopyToAsync(u), u.CopyToAsync(s)).Wait(10000);
					client.Close();
					upstream.Close();
				});
			}
		}

		public void Dispose()
		{
			// The worker's channel and host are its private fields (nothing in the worker closes them). They are closed
			// once its last result has been delivered: a SetResult still waiting for its reply would fail, and the
			// worker ends its process (here the test host) when a result cannot be delivered.
			object Field(string name) => typeof(HttpExecutorWorker).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(HttpExecutorWorker.Instance);
			// Waits at most 100 × 50 ms = 5 s for the worker's running tasks to reach zero.
			for (int i = 0; i < 100 && (long)Field("currentTaskCount") > 0; i++) Thread.Sleep(50);
			((ServiceHost)Field("host")).Abort();
			// Mono's net.pipe listener still waits for a connection after its host is closed, and Mono can crash
			// unloading the test domain under that wait: one connection ends it. Mono leaves the pipe's socket file.
			var pipe = "httpWorker_" + Process.GetCurrentProcess().Id + "\\7\\executor";
			try { using (var c = new System.IO.Pipes.NamedPipeClientStream(".", pipe)) c.Connect(1000); } catch (Exception) { }
			try { File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipe)); } catch (Exception) { }
			((ICommunicationObject)((Global.WcfHelpers.WcfKeeper<IHttpExecutorHost>)Field("hostChannel")).Service).Abort();
			serviceHost.Abort();
			server.Close();
			Proxy.Stop();
		}
	}

	/// <summary>
	/// The collection shares one WorkerFixture across its tests, and they do not run in parallel
	/// with each other.
	/// </summary>
	[CollectionDefinition("HttpExecutor")]
	public class HttpExecutorCollection : ICollectionFixture<WorkerFixture> { }

	[Collection("HttpExecutor")]
	public class HttpExecutorTests
	{
		readonly WorkerFixture fx;
		public HttpExecutorTests(WorkerFixture fx) { this.fx = fx; }

		ParseData Request(HttpClientSettings engine, string query, int threadId)
		{
			var cookies = new BrowserCookieContainer();
			// Preloads the pre=1 cookie, which the server echoes back to prove the cookies reached
			// the request.
			cookies.Add(new Cookie("pre", "1", "/", "127.0.0.1"));
			return new ParseData
			{
				TargetAddress = fx.BaseUrl + "?" + query, UserAgent = "UA/1", ThreadId = threadId, Timeout = 10000,
				HttpClientSetting = engine, Cookies = cookies.Export(),
			};
		}

		object[] Run(ParseData data)
		{
			var guid = Guid.NewGuid();
			// DownloadDirectly returns the id of the worker that took the request, which must be
			// 7.
			Assert.Equal(7u, HttpExecutorWorker.Instance.DownloadDirectly(data, guid));
			return fx.Host.Result(guid);
		}

		[Fact]
		public void Worker_StartsWithItsArguments_AndEndsWhenMainProcessIsGone()
		{
			Assert.Contains("net.pipe://localhost/httpWorker_" + Process.GetCurrentProcess().Id + "/7/executor", fx.Host.Connected);
			Assert.Equal((7u, false), HttpExecutorWorker.Instance.GetStatus());

			// The main-process stand-in starts a worker process with its own pid and exits once it has connected back.
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HttpExecutorHost.exe"); // xunit runs a shadow copy
			var host = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + WorkerFixture.FreePort()) { UseShellExecute = false, RedirectStandardOutput = true } };
			var output = new StringBuilder();
			var closed = new ManualResetEventSlim();
			// The worker shares the stand-in's output, so the output closes only when the worker has ended too.
			host.OutputDataReceived += (s, e) => { if (e.Data == null) closed.Set(); else lock (output) output.AppendLine(e.Data); };
			host.Start();
			host.BeginOutputReadLine();
			var ended = closed.Wait(30000);
			// The worker's process id is read from the output so it can be killed if it failed to
			// end.
			var worker = Regex.Match(output.ToString(), @"Started worker (\d+)");
			if (!ended)
			{
				if (!host.HasExited) host.Kill();
				if (worker.Success) Process.GetProcessById(int.Parse(worker.Groups[1].Value)).Kill();
			}
			Assert.True(ended, "the worker outlived the main process");
			Assert.True(worker.Success);
			// The separate worker connects back to its main process with worker id 1 and that
			// process's id.
			Assert.Contains("ConnectToWorker net.pipe://localhost/httpWorker_" + host.Id + "/1/executor", output.ToString());
		}

		[Theory]
		[InlineData(HttpClientSettings.ZENNOLIB)]
		[InlineData(HttpClientSettings.CHILKAT)]
		[InlineData(HttpClientSettings.TLSCLIENT)]
		public void Engine_Request_ReachesSetResult(HttpClientSettings engine)
		{
			// Each engine gets its own thread id, 100 plus the engine value.
			var data = Request(engine, "e=" + engine, 100 + (int)engine);
			var r = Run(data);
			Assert.Equal(200, r[0]);
			Assert.Equal("hello|pre=1|UA/1", Encoding.UTF8.GetString((byte[])r[1]));
			Assert.StartsWith("text/plain", (string)r[2]);
			Assert.Equal("", r[3]);
			// The sid cookie set by the server must come back in the exported cookie bytes.
			Assert.Equal("abc", BrowserCookieContainer.Import((byte[])r[4]).GetCookies(new Uri(fx.BaseUrl))["sid"].Value);
			Assert.Contains(data.TargetAddress, fx.Host.Requests);
		}

		[Fact]
		public void ZennoLib_ThroughHttpProxy()
		{
			var data = Request(HttpClientSettings.ZENNOLIB, "proxy", 200);
			data.ProxyAddress = "127.0.0.1";
			data.ProxyPort = ((IPEndPoint)fx.Proxy.LocalEndpoint).Port;
			data.ProxyProtocol = ProxyProtocolV4.HTTP;
			var r = Run(data);
			Assert.Equal(200, r[0]);
			// The proxy must have received a CONNECT for the server's own host and port.
			Assert.Contains("127.0.0.1:" + new Uri(fx.BaseUrl).Port, fx.ProxyTargets);
		}

		[Theory]
		[InlineData(HttpClientSettings.ZENNOLIB)]
		[InlineData(HttpClientSettings.CHILKAT)]
		[InlineData(HttpClientSettings.TLSCLIENT)]
		public void Engine_UnreachableProxy_ReportsError(HttpClientSettings engine)
		{
			var data = Request(engine, "down", 300);
			data.ProxyAddress = "127.0.0.1";
			// A freshly freed port has nothing listening, so connecting to the proxy fails.
			data.ProxyPort = WorkerFixture.FreePort();
			var r = Run(data);
			// A failed request gives status 0, no body and non-empty error text.
			Assert.Equal(0, r[0]);
			Assert.Null(r[1]);
			Assert.NotEqual("", r[3]);
		}

		[Fact]
		public void Pool_ReusesPerThreadAndSettings_DropsBroken()
		{
			var pool = HttpConnectionPoolZenvalorLib.Instance;
			var d = new ParseData { ThreadId = 901, TargetAddress = fx.BaseUrl, UserAgent = "UA/1" };
			// A client that is handed back is reused for the same thread and settings.
			var a = pool.GetHttp(d);
			pool.ReturnHttp(a, d);
			var b = pool.GetHttp(d);
			Assert.Same(a, b);
			// While b is taken, the pool creates another client, and a different thread id also
			// gets its own.
			Assert.NotSame(b, pool.GetHttp(d)); // in use: another client
			Assert.NotSame(b, pool.GetHttp(new ParseData { ThreadId = 902, TargetAddress = fx.BaseUrl, UserAgent = "UA/1" }));
			pool.ReturnHttp(b, d);
			// Once b is marked broken it is never handed out again, even though it was returned.
			pool.RemoveBrokenHttp(b);
			Assert.NotSame(b, pool.GetHttp(d));
		}

		[Theory]
		[InlineData("data:text/plain;base64,aGk=", "hi")]
		[InlineData("aGk=", "hi")]
		[InlineData("not base64!", "not base64!")]
		[InlineData(null, "")]
		public void TlsResponse_DecodesBody(string body, string expected)
		{
			var dto = new ProxyHttpResponseDto
			{
				Status = 200, Body = body, UsedProtocol = "http/2",
				Headers = new System.Collections.Generic.Dictionary<string, string[]> { ["Content-Type"] = new[] { "text/plain" }, ["Set-Cookie"] = new[] { "a=b" } },
			};
			var response = new CustomHttpResponse(dto, true);
			Assert.Equal(expected, Encoding.UTF8.GetString(response.Content.ReadAsByteArrayAsync().Result));
			// Only Content-Type ends up among the content headers; Set-Cookie does not.
			Assert.Equal(new[] { "Content-Type" }, response.Content.Headers.Select(h => h.Key));
			// UsedProtocol "http/2" gives HTTP version 2.0.
			Assert.Equal(new Version(2, 0), response.Version);
		}
	}
}
