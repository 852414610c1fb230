using System.Text;

namespace CyneRex.AI.McpHosting;

/// <summary>
/// Reads the tokens a launching host hands down on stdin. The host announces them with the
/// <c>--inherit-tokens</c> flag and then writes <c>ApiKey=...</c> / <c>IngressSecret=...</c> lines,
/// ending with an empty line (or by closing stdin). Without the flag stdin is never touched.
/// </summary>
public static class InheritedTokenReader
{
    public const string Flag = "--inherit-tokens";

    public sealed record InheritedTokens(string? ApiKey, string? IngressSecret);

    public static InheritedTokens ReadAll(Stream stdin, string[] args)
    {
        if (!args.Contains(Flag, StringComparer.OrdinalIgnoreCase))
            return new InheritedTokens(null, null);

        string? apiKey = null, secret = null;
        string? line;
        while (!string.IsNullOrEmpty(line = ReadLine(stdin)))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var value = line[(eq + 1)..].Trim();
            if (value.Length == 0) continue;
            switch (line[..eq].Trim())
            {
                case "ApiKey": apiKey = value; break;
                case "IngressSecret": secret = value; break;
            }
        }
        return new InheritedTokens(apiKey, secret);
    }

    // Byte by byte, so nothing after the handshake is consumed: in stdio mode the same stream
    // carries the JSON-RPC session next.
    private static string? ReadLine(Stream stream)
    {
        var bytes = new List<byte>();
        int b;
        while ((b = stream.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
        if (b < 0 && bytes.Count == 0) return null;
        return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
    }
}
