using System.Text.RegularExpressions;
using Microsoft.SemanticKernel;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>Short, secret-free texts for progress events and logs.</summary>
internal static class AgentProgressText
{
    private static readonly Regex Secrets = new(
        @"(?<k>""?(?:api[_-]?key|token|secret|password|passwd|authorization|bearer)""?\s*[:=]\s*""?)(?:Bearer\s+)?[^""\s,;}&]+|\bsk-[A-Za-z0-9_\-]{8,}|\bBearer\s+[A-Za-z0-9._~+/\-]+=*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The text with key/token/password values and bearer keys replaced by <c>***</c>.</summary>
    public static string RedactSecrets(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : Secrets.Replace(text, m => m.Groups["k"].Value + "***");

    /// <summary>One line, cut to <paramref name="maxLength"/> characters plus an ellipsis.</summary>
    public static string Preview(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var line = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return line.Length <= maxLength ? line : line[..maxLength] + "…";
    }

    /// <summary><c>name=value, …</c> of the tool arguments (values redacted and cut); null when there are none.</summary>
    public static string? DescribeArguments(KernelArguments? arguments)
    {
        if (arguments is null || arguments.Count == 0) return null;
        return Preview(string.Join(", ", arguments.Select(a => $"{a.Key}={Preview(RedactSecrets(a.Value?.ToString()), 80)}")), 300);
    }
}
