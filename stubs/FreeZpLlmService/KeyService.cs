// Stand-in for the FreeZpLlm key service used by CyneRex.FreeZpLlm's FreeZpLlmHostClient, on http://127.0.0.1:<port>/.
// POST /ai/key with "Authorization: Bearer <configured key>" and body {"key": "<member id>"} answers {"key": "<token>"},
// a three-part dotted token (base64url header.payload.HMAC) whose payload holds aiTtl (now + TTL, Unix seconds) and
// the member id. GET /ai/quota with the same Bearer key answers the counters kept for that key. Only the keys given
// in its settings (--key=) are accepted; any other gets 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace FreeZpLlmService
{
    public sealed class KeyService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> keys;
        private readonly Dictionary<string, int> issuedToday = new Dictionary<string, int>();
        private readonly byte[] secret = Guid.NewGuid().ToByteArray();
        private DateTime day = DateTime.UtcNow.Date;
        private int serial;

        public KeyService(int port, IEnumerable<string> keys)
        {
            this.keys = new HashSet<string>(keys);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>Lifetime of an issued token, in seconds.</summary>
        public int TtlSeconds { get; set; } = 3600;
        public int DailyLimit { get; set; } = 100;
        public int MonthlyLimit { get; set; } = 3000;

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                int status = 200;
                string reply;
                try { reply = Handle(ctx.Request, ref status); }
                catch (Exception e) { status = 400; reply = e.Message; }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = status == 200 ? "application/json" : "text/plain";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private string Handle(HttpListenerRequest req, ref int status)
        {
            string auth = req.Headers["Authorization"] ?? "";
            string key = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            if (key == null || !keys.Contains(key)) { status = 401; return "Unknown or missing API key"; }
            if (DateTime.UtcNow.Date != day) { day = DateTime.UtcNow.Date; issuedToday.Clear(); }
            int today;
            issuedToday.TryGetValue(key, out today);
            string path = req.Url.AbsolutePath;
            if (req.HttpMethod == "POST" && path == "/ai/key")
            {
                string member;
                using (var body = JsonDocument.Parse(new StreamReader(req.InputStream).ReadToEnd()))
                    member = body.RootElement.GetProperty("key").GetString();
                issuedToday[key] = today + 1;
                string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
                string payload = B64(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> {
                    { "sub", member }, { "aiTtl", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + TtlSeconds }, { "jti", ++serial } }));
                string sig;
                using (var h = new HMACSHA256(secret)) sig = B64(h.ComputeHash(Encoding.ASCII.GetBytes(head + "." + payload)));
                return JsonSerializer.Serialize(new Dictionary<string, string> { { "key", head + "." + payload + "." + sig } });
            }
            if (req.HttpMethod == "GET" && path == "/ai/quota")
            {
                var now = DateTime.UtcNow;
                return JsonSerializer.Serialize(new Dictionary<string, object> {
                    { "todayRequests", today }, { "dailyLimit", DailyLimit }, { "remainingToday", Math.Max(0, DailyLimit - today) },
                    { "monthlyLimit", MonthlyLimit },
                    { "monthlyPeriodEnd", new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1).ToString("o") } });
            }
            status = 404;
            return "Not found";
        }

        private static string B64(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>FreeZpLlmService.exe --port=8741 --key=K [--key=...] [--ttl=3600] [--daily-limit=100] [--monthly-limit=3000]</summary>
        public static void Main(string[] args)
        {
            Func<string, string> opt = n => args.Where(a => a.StartsWith("--" + n + "=")).Select(a => a.Substring(n.Length + 3)).LastOrDefault();
            var service = new KeyService(int.Parse(opt("port") ?? "8741"), args.Where(a => a.StartsWith("--key=")).Select(a => a.Substring(6)));
            service.TtlSeconds = int.Parse(opt("ttl") ?? "3600");
            service.DailyLimit = int.Parse(opt("daily-limit") ?? "100");
            service.MonthlyLimit = int.Parse(opt("monthly-limit") ?? "3000");
            service.Start();
            Console.WriteLine("FreeZpLlm key service stand-in on " + service.listener.Prefixes.First() + "; Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
