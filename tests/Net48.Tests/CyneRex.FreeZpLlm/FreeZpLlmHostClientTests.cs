/*
 * Tests FreeZpLlmHostClient against a KeyService on a free loopback port that accepts only
 * "cfg-key". Each client built by Client reads configuredKey each time it is called, so a test can
 * switch to a wrong or null key partway through. ForgetKey uses reflection to clear the client's
 * static in-memory key and, if asked, its cache file, so every test starts with no key. Issued
 * reads the Small plan's Used count, which the tests treat as the number of keys issued.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.FreeZpLlm;
using FreeZpLlmService;
using Xunit;

namespace Net48.Tests
{
    // The client keeps its key in process-wide statics and one cache file, so these tests run one after another.
    public class FreeZpLlmHostClientTests : IDisposable
    {
        private readonly KeyService service;
        private readonly string url;
        /// <summary>
        /// Not readonly: tests change it to "wrong" or null to make the service reject the client
        /// or to leave it with no key.
        /// </summary>
        private string configuredKey = "cfg-key";

        public FreeZpLlmHostClientTests()
        {
            // Binding port 0 and stopping at once yields a free port for the KeyService.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            service = new KeyService(port, new[] { "cfg-key" });
            service.Start();
            url = "http://127.0.0.1:" + port + "/";
            // Removes any key left over from an earlier test, so the first call in each test has
            // to get a new one.
            ForgetKey(true);
        }

        public void Dispose()
        {
            service.Dispose();
            ForgetKey(true);
        }

        /// <summary>
        /// With file false only the memory cache is cleared, so the next call must read the key
        /// back from the cache file.
        /// </summary>
        private static void ForgetKey(bool file)
        {
            const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(FreeZpLlmHostClient).GetField("freezpInMemoryKeyCache", f).SetValue(null, null);
            if (file) File.Delete((string)typeof(FreeZpLlmHostClient).GetField("freezpKeyCachePath", f).GetValue(null));
        }

        private FreeZpLlmHostClient Client()
        {
            // The provider ignores its argument. "member-1" is the subject the issued key's
            // payload must carry.
            return new FreeZpLlmHostClient(_ => Task.FromResult(configuredKey), url, () => "member-1");
        }

        /// <summary>
        /// Takes the key's middle dot-separated part and turns base64url into base64. It then pads
        /// to a multiple of four: a length of 10 gives (4 - 2) % 4 = 2 '=' signs, and a length of 8
        /// gives 0.
        /// </summary>
        private static JsonElement Payload(string key)
        {
            string p = key.Split('.')[1].Replace('-', '+').Replace('_', '/');
            return JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(p.PadRight(p.Length + (4 - p.Length % 4) % 4, '=')))).RootElement;
        }

        /// <summary>
        /// Uses a fresh client so the count comes from the service, not from any state in the
        /// caller's client.
        /// </summary>
        private int Issued()
        {
            return Client().GetQuotaAsync(FreeZpLlmPlan.Small, CancellationToken.None).Result.Used;
        }

        [Fact]
        public void KeyIsIssuedOnceForConcurrentCallersThenServedFromMemoryAndFile()
        {
            var client = Client();
            // Five concurrent first calls must share a single issue.
            string[] keys = Task.WhenAll(Enumerable.Range(0, 5).Select(_ => client.GetAiKeyAsync(null, CancellationToken.None))).Result;
            Assert.Single(keys.Distinct());
            Assert.Equal("member-1", Payload(keys[0]).GetProperty("sub").GetString());
            ForgetKey(false);
            // After the memory cache is cleared, the same key must come back from the file, and
            // the service must still have issued only one.
            Assert.Equal(keys[0], client.GetAiKeyAsync(null, CancellationToken.None).Result);
            Assert.Equal(1, Issued());
        }

        [Theory]
        [InlineData(290, true)]
        [InlineData(400, false)]
        public void KeyIsRenewedOnlyWithinThreeHundredSecondsOfItsExpiry(int ttl, bool renewed)
        {
            // A TTL of 290 s is already inside the 300 s window, so the second call renews; a TTL
            // of 400 s is not, so the first key is kept.
            service.TtlSeconds = ttl;
            var client = Client();
            string first = client.GetAiKeyAsync(null, CancellationToken.None).Result;
            Assert.Equal(renewed, first != client.GetAiKeyAsync(null, CancellationToken.None).Result);
        }

        [Fact]
        public void FailedRenewalKeepsTheOldKeyUnlessItWasRejected()
        {
            // A 100 s TTL puts every key inside the renewal window, so each call tries to renew.
            service.TtlSeconds = 100;
            var client = Client();
            string old = client.GetAiKeyAsync(null, CancellationToken.None).Result;
            configuredKey = "wrong";
            Assert.Equal(old, client.GetAiKeyAsync(null, CancellationToken.None).Result);
            // Passing the old key as the rejected one means it cannot be returned, and the failed
            // renewal leaves null.
            Assert.Null(client.GetAiKeyAsync(old, CancellationToken.None).Result);
            configuredKey = "cfg-key";
            string renewed = client.GetAiKeyAsync(old, CancellationToken.None).Result;
            Assert.NotEqual(old, renewed);
            Assert.Equal(renewed, client.GetAiKeyAsync(old, CancellationToken.None).Result);
        }

        [Fact]
        public void QuotaIsDailyForSmallAndMonthlyOtherwise()
        {
            var client = Client();
            client.GetAiKeyAsync(null, CancellationToken.None).Wait();
            FreeZpLlmQuotaInfo small = client.GetQuotaAsync(FreeZpLlmPlan.Small, CancellationToken.None).Result;
            // Small: one key issued, so 100 - 1 = 99 remain and no reset time is given.
            Assert.Equal(new object[] { 1, 100, 99, null }, new object[] { small.Used, small.Limit, small.Remaining, small.ResetAtUtc });
            FreeZpLlmQuotaInfo large = client.GetQuotaAsync(FreeZpLlmPlan.Large, CancellationToken.None).Result;
            var now = DateTime.UtcNow;
            // Large expects a reset at midnight UTC on the first day of the next month.
            Assert.Equal(new object[] { FreeZpLlmPlan.Large, 0, 3000, 3000, new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1) },
                new object[] { large.Plan, large.Used, large.Limit, large.Remaining, large.ResetAtUtc });
            Assert.Equal(url.TrimEnd('/'), client.ServiceBaseUrl);
        }

        [Fact]
        public void QuotaThrowsWithTheServiceTextOrWithoutAConfiguredKey()
        {
            configuredKey = "wrong";
            // .Result wraps the failure in an AggregateException, so the real exception is
            // InnerException.
            var e = Assert.Throws<AggregateException>(() => Client().GetQuotaAsync(FreeZpLlmPlan.Small, CancellationToken.None).Result);
            Assert.IsType<HttpRequestException>(e.InnerException);
            Assert.EndsWith("HTTP 401: Unknown or missing API key", e.InnerException.Message);
            configuredKey = null;
            e = Assert.Throws<AggregateException>(() => Client().GetQuotaAsync(FreeZpLlmPlan.Small, CancellationToken.None).Result);
            Assert.IsType<InvalidOperationException>(e.InnerException);
        }
    }
}
