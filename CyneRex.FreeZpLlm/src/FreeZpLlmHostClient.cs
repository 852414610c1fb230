/*
 * Supplies FreeZpLlm with a service key and quota figures. GetAiKeyAsync serves a key from a
 * process-wide memory cache, reloads it from a protected file when stale, and otherwise trades the
 * configured key for a new one at /ai/key, storing the result in both memory and file.
 * GetQuotaAsync sends the configured key, not the issued one, to /ai/quota and maps the JSON
 * counters onto the plan. The HTTP client, semaphore and key cache are static, so all instances in
 * a process share them, and file access to the cache is serialised across processes by a named
 * guard.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.CommonAiLibrary;
using CyneRex.FreeZpLlm;
using CyneRex.FreeZpLlm.Backend;

// Host hooks для FreeZpLlm: ключ из настроек обменивается на ключ сервиса через /ai/key,
// квота берётся из /ai/quota. Полученный ключ хранится в памяти и в защищённом файле
// (AtomicFile под межпроцессным локом).
public sealed class FreeZpLlmHostClient : IFreeZpLlmHost
{
    /// <summary>
    /// Called for every quota request and every key exchange; ResolveConfigKeyAsync turns its
    /// failures, other than cancellation of the caller's token, into null.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> resolveKeyAsync;   // ключ из настроек
    /// <summary>
    /// Optional; a null delegate, a blank result or a throw all fall back to the machine name.
    /// </summary>
    private readonly Func<string> readMemberUuid;      // для /ai/key fingerprint-биндинга
    private readonly string serviceUrl;

    // Свой HttpClient с Timeout 6 MIN и один запрос ключа одновременно.
    private static readonly HttpClient freezpHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(6) };
    /// <summary>
    /// Lets one caller per process exchange keys at a time; with the recheck inside the lock,
    /// concurrent callers holding a stale key cause a single /ai/key request.
    /// </summary>
    private static readonly SemaphoreSlim freezpKeySemaphore = new SemaphoreSlim(1, 1);

    private static readonly string freezpKeyCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringDecoder.GetString(-1937639938),
        StringDecoder.GetString(-1937640183),
        StringDecoder.GetString(-1937640165));
    /// <summary>
    /// Volatile so the lock-free read in GetAiKeyAsync sees writes from other threads. After a
    /// missing or unreadable file it holds an empty string rather than null, which stops further
    /// disk reads until a reload is forced.
    /// </summary>
    private static volatile string freezpInMemoryKeyCache; // последний ключ из/в кэша в рамках процесса

    public FreeZpLlmHostClient(Func<CancellationToken, Task<string>> resolveKeyAsync,
                               string serviceUrl = null,
                               Func<string> readMemberUuid = null)
    {
        if (resolveKeyAsync == null) throw new ArgumentNullException(nameof(resolveKeyAsync));
        this.resolveKeyAsync = resolveKeyAsync;
        this.readMemberUuid = readMemberUuid;
        this.serviceUrl = (string.IsNullOrWhiteSpace(serviceUrl)
            ? StringDecoder.GetString(-1937639992)
            : serviceUrl).TrimEnd('/');
    }

    /// <summary>
    /// Supplies the binding value for /ai/key. Any exception from the delegate is swallowed so key
    /// registration never fails here.
    /// </summary>
    private string ReadMemberUuid()
    {
        try
        {
            var m = (readMemberUuid == null) ? null : readMemberUuid();
            if (!string.IsNullOrWhiteSpace(m)) return m;
        }
        catch { /* ignore */ }
        return Environment.MachineName;
    }

    public string ServiceBaseUrl => serviceUrl;

    /// <summary>
    /// Returns the cached key unless NeedsNewKey says otherwise. Pass null for "any valid key", or
    /// pass the key that should be replaced.
    /// </summary>
    public async Task<string> GetAiKeyAsync(string requestedKey, CancellationToken ct)
    {
        // Fast path without the semaphore, using only the in-memory copy.
        var key = ReadCachedKey(false);
        if (!NeedsNewKey(requestedKey, key)) return key;

        await freezpKeySemaphore.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rereads the file under the lock, because another process or an earlier waiter may
            // already have stored a fresh key.
            key = ReadCachedKey(true);
            if (!NeedsNewKey(requestedKey, key)) return key;

            // Without a specific key to replace, an expiring key is still better than nothing if
            // the exchange fails; when replacing a key, failure yields null.
            string fallback = requestedKey == null ? key : null;
            var configKey = await ResolveConfigKeyAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(configKey)) return fallback;

            // On success, RegisterKeyAsync has already updated the memory cache and the file.
            var issued = await RegisterKeyAsync(configKey, ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(issued) ? fallback : issued;
        }
        finally { freezpKeySemaphore.Release(); }
    }

    public async Task<FreeZpLlmQuotaInfo> GetQuotaAsync(FreeZpLlmPlan plan, CancellationToken ct)
    {
        var key = await ResolveConfigKeyAsync(ct).ConfigureAwait(false);
        // Quota needs the configured key; unlike key lookup, this path throws instead of returning
        // null.
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("No AI key available for quota");

        using (var req = new HttpRequestMessage(HttpMethod.Get, ServiceBaseUrl.TrimEnd('/') + "/ai/quota"))
        {
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            using (var resp = await freezpHttp.SendAsync(req, ct).ConfigureAwait(false))
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The response body goes into the exception message so the server's error text is
                // kept.
                if (!resp.IsSuccessStatusCode)
                    throw new System.Net.Http.HttpRequestException($"free-zp.pro /ai/quota HTTP {(int)resp.StatusCode}: {text}");

                using (var doc = JsonDocument.Parse(text))
                {
                    var root = doc.RootElement;
                    long todayReq = FreeZpLlmJson.GetLong(root, "todayRequests");
                    long dailyLim = FreeZpLlmJson.GetLong(root, "dailyLimit");
                    long dailyRemain = FreeZpLlmJson.GetLong(root, "remainingToday");
                    long monthLim = FreeZpLlmJson.GetLong(root, "monthlyLimit");

                    // Small plan: Used, Limit and Remaining come from todayRequests, dailyLimit
                    // and remainingToday. Other plans report Used 0, Limit from monthlyLimit, and
                    // ResetAtUtc only when monthlyPeriodEnd is a parsable string. Missing fields
                    // are read through FreeZpLlmJson.GetLong.
                    return new FreeZpLlmQuotaInfo
                    {
                        Plan = plan,
                        Used = (plan == FreeZpLlmPlan.Small) ? FreeZpLlmJson.ClampToInt(todayReq) : 0,
                        Limit = FreeZpLlmJson.ClampToInt((plan == FreeZpLlmPlan.Small) ? dailyLim : monthLim),
                        Remaining = FreeZpLlmJson.ClampToInt((plan == FreeZpLlmPlan.Small) ? dailyRemain : monthLim),
                        ResetAtUtc = (plan != FreeZpLlmPlan.Small && root.TryGetProperty("monthlyPeriodEnd", out var me)
                                      && me.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(me.GetString(), out var dto))
                            ? (DateTimeOffset?)dto : null,
                    };
                }
            }
        }
    }

    /// <summary>
    /// Returns null on an HTTP error, bad JSON, or a missing or non-string "key". Only cancellation
    /// of the caller's token propagates.
    /// </summary>
    private async Task<string> RegisterKeyAsync(string apiKey, CancellationToken ct)
    {
        try
        {
            var body = JsonSerializer.Serialize(new KeyOnly<string>(ReadMemberUuid()));
            using (var msg = new HttpRequestMessage(HttpMethod.Post, serviceUrl + "/ai/key"))
            {
                msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                msg.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (var resp = await freezpHttp.SendAsync(msg, ct).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) return null;
                    using (var doc = JsonDocument.Parse(text))
                    {
                        string val = doc.RootElement.TryGetProperty("key", out var k) ? k.GetString() : null;
                        // A blank value is returned but not cached, so the next call tries again.
                        if (!string.IsNullOrWhiteSpace(val)) { WriteCache(val); freezpInMemoryKeyCache = val; }
                        return val;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    private async Task<string> ResolveConfigKeyAsync(CancellationToken ct)
    {
        try
        {
            return await resolveKeyAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// With no requested key, a refresh happens when the current key is expiring. With a requested
    /// key, a refresh happens only if the cache still holds that exact key; a different cached key
    /// is assumed newer and is returned as is.
    /// </summary>
    private static bool NeedsNewKey(string requestedKey, string current)
    {
        if (requestedKey == null) return IsExpiringOrUnknown(current);
        return string.Equals(current, requestedKey, StringComparison.Ordinal);
    }
    /// <summary>
    /// aiTtl is compared to the current Unix time, so it acts as an expiry instant. For example,
    /// aiTtl = now + 200 gives 200 &lt; 300 and counts as expiring. A value of 0 from any parse
    /// failure also counts.
    /// </summary>
    private static bool IsExpiringOrUnknown(string key)
    {
        long ttl = GetTtlSeconds(key);
        return ttl <= 0L || ttl - DateTimeOffset.UtcNow.ToUnixTimeSeconds() < 300L;
    }
    /// <summary>
    /// Reads the middle of a three-part dot-separated token as base64url JSON. Any other shape, or
    /// any decoding error, gives 0.
    /// </summary>
    private static long GetTtlSeconds(string key)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(key)) return 0L;
            var parts = key.Split('.');
            if (parts.Length != 3) return 0L;
            using (JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1]))))
                return doc.RootElement.TryGetProperty("aiTtl", out var ttl) && ttl.TryGetInt64(out var v) ? v : 0L;
        }
        catch { return 0L; }
    }
    private static byte[] Base64UrlDecode(string s)
    {
        string t = s.Replace('-', '+').Replace('_', '/');
        // Restores padding stripped by base64url, e.g. a length of 10 gives 10 % 4 = 2 and adds
        // "==". A remainder of 1 cannot be valid, so Convert throws and GetTtlSeconds returns 0.
        switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
        return Convert.FromBase64String(t);
    }
    private static string ReadCachedKey(bool reload)
    {
        string cached = freezpInMemoryKeyCache;
        if (!reload && cached != null) return cached;
        // Stores the file result even when it is empty, so later non-reload calls return it
        // without touching the disk.
        return freezpInMemoryKeyCache = ReadCacheLocked();
    }
    private static void WriteCache(string val)
    {
        // Uses the same named guard as ReadCacheLocked, so a reader never sees a half-replaced
        // file from another process.
        using (new CrossProcessGuard(StringDecoder.GetString(-1937640120)))
        {
            try
            {
                // Write failures are ignored; the key still lives in memory for this process.
                AtomicFile.WriteAllText(freezpKeyCachePath, StringProtector.Protect(val));
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>Читает защищённый кэш ключа под межпроцессным локом; пустая строка, если кэша нет
    /// или его не удалось прочитать.</summary>
    private static string ReadCacheLocked()
    {
        using (new CrossProcessGuard(StringDecoder.GetString(-1937640120)))
        {
            try
            {
                // A file that cannot be unprotected or read is treated like a missing one, which
                // forces a new exchange.
                return File.Exists(freezpKeyCachePath)
                    ? StringProtector.Unprotect(File.ReadAllText(freezpKeyCachePath))
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
