using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CyneRex.AI.McpHosting;

/// <summary>
/// Ingress rules of a loopback sidecar: the peer and the Host header must be loopback, and when the
/// launching host handed down a secret the X-Zenvalor-Ai-Ingress header must carry it.
/// </summary>
public static class SidecarIngress
{
    public sealed record Decision(bool IsAllowed, int Status, string? Warning);

    private static readonly Decision Allowed = new(true, 200, null);

    public static Decision Evaluate(IPAddress? remote, string? host, string? secret, string? headerValue)
    {
        if (!IsLoopbackAddress(remote))
            return new Decision(false, 403, $"remote address {remote?.ToString() ?? "(none)"} is not loopback");
        // A loopback peer can still be a browser page that resolved a foreign name to 127.0.0.1.
        if (!IsLoopbackHost(host))
            return new Decision(false, 403, $"Host header '{host}' is not loopback");
        return EvaluateSecret(secret, headerValue);
    }

    public static Decision EvaluateSecret(string? secret, string? headerValue)
    {
        if (string.IsNullOrEmpty(secret))
            // A direct launch has no secret: every loopback caller is accepted; a header sent anyway is tolerated.
            return string.IsNullOrEmpty(headerValue) ? Allowed
                : new Decision(true, 200, "ingress header presented but no secret was handed down");
        if (string.IsNullOrEmpty(headerValue))
            return new Decision(false, 401, "ingress header missing");
        // Fixed-time comparison, so a wrong guess takes as long as a right one.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(headerValue))
            ? Allowed
            : new Decision(false, 403, "ingress header does not match");
    }

    public static bool IsLoopbackAddress(IPAddress? address)
    {
        if (address is null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return IPAddress.IsLoopback(address);
    }

    private static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IsLoopbackAddress(ip);
    }
}
