using System.Globalization;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// The loopback ports this session is allowed to dial the MCP endpoint at, from the --allowed-mcp-ports launch flag.
///
/// Loopback-only: the endpoint must be an http:// URL on the local machine whose port is on the list. Ports are
/// comma-separated; empty means none allowed.
/// </summary>
internal sealed class McpEndpointAllowList
{
    public const string Flag = "--allowed-mcp-ports=";

    private readonly HashSet<int> _ports;

    private McpEndpointAllowList(HashSet<int> ports)
    {
        _ports = ports;
    }

    /// <summary>Null when the flag was not passed.</summary>
    public static McpEndpointAllowList? FromArgs(IEnumerable<string> args)
    {
        // When the flag appears more than once, the last one wins.
        var flag = args.LastOrDefault(a => a.StartsWith(Flag, StringComparison.OrdinalIgnoreCase));
        if (flag is null)
        {
            return null;
        }
        var ports = new HashSet<int>();
        // Empty entries are skipped, so "--allowed-mcp-ports=" gives an empty list that allows
        // nothing, unlike a missing flag, which gives null.
        foreach (var part in flag.Substring(Flag.Length).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // NumberStyles.None rejects signs and inner spaces, so "+80" or "-1" are dropped
            // quietly.
            if (int.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                ports.Add(port);
            }
        }
        return new McpEndpointAllowList(ports);
    }

    /// <summary>An http:// endpoint on loopback whose port is on the list; anything else is refused before the connect attempt.</summary>
    public bool Allows(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            return false;
        }
        // Scheme, host and port must all match; https or a LAN address is refused even when the
        // port is listed.
        return uri.Scheme == Uri.UriSchemeHttp && IsLoopbackHost(uri.Host) && _ports.Contains(uri.Port);
    }

    /// <summary>
    /// Uri.Host puts brackets around IPv6 literals, hence "[::1]"; other 127.x addresses are not
    /// accepted.
    /// </summary>
    private static bool IsLoopbackHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || host == "[::1]";
}
