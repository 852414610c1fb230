using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyneRex.FreeZpLlm
{
    /// <summary>The host hooks a FreeZpLlm AI provider calls.</summary>
    public interface IFreeZpLlmHost
    {
        string ServiceBaseUrl { get; }

        /// <summary>A usable service key; requestedKey non-null reports that key as rejected.</summary>
        Task<string> GetAiKeyAsync(string requestedKey, CancellationToken ct);

        Task<FreeZpLlmQuotaInfo> GetQuotaAsync(FreeZpLlmPlan plan, CancellationToken ct);
    }

    /// <summary>Small is counted per day; the other plans per month.</summary>
    public enum FreeZpLlmPlan
    {
        Small,
        Medium,
        Large
    }

    public sealed class FreeZpLlmQuotaInfo
    {
        public FreeZpLlmPlan Plan { get; set; }
        public int Used { get; set; }
        public int Limit { get; set; }
        public int Remaining { get; set; }
        public DateTimeOffset? ResetAtUtc { get; set; }
    }

    public static class FreeZpLlmJson
    {
        /// <summary>The property as a 64-bit number, or 0 when it is missing or not a whole number.</summary>
        public static long GetLong(JsonElement obj, string name)
        {
            JsonElement v;
            long n;
            return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out v)
                && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out n) ? n : 0L;
        }

        public static int ClampToInt(long value)
        {
            return value > int.MaxValue ? int.MaxValue : value < int.MinValue ? int.MinValue : (int)value;
        }
    }
}

namespace CyneRex.FreeZpLlm.Backend
{
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json.Serialization;

    /// <summary>A JSON body with the single property "key".</summary>
    public sealed class KeyOnly<T>
    {
        public KeyOnly(T key)
        {
            Key = key;
        }

        [JsonPropertyName("key")]
        public T Key { get; }
    }

    /// <summary>Encrypts text for the current Windows user (DPAPI; Mono keeps the user key under ~/.config/.mono).</summary>
    public static class StringProtector
    {
        public static string Protect(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string text)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
    }
}
