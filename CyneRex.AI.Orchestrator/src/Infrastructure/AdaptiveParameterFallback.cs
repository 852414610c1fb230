/*
 * Turns the error body of a rejected provider request into a message and an optional parameter
 * name, then answers two questions about it: did the model refuse tools, and which request
 * parameter did it name as bad. Both public methods go through Read, which accepts the nested
 * error object, a bare error string, a root object or plain text. The structured param field
 * always wins, and the regexes only run on the message when that field gives no answer.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Reads a provider's 400 body (OpenAI shape <c>{"error":{"message","param","code"}}</c>, or a bare
/// message) to tell what the model refused.
/// </summary>
internal static class AdaptiveParameterFallback
{
    /// <summary>
    /// Captures the quoted name after phrases such as "unsupported parameter:", so "Unsupported
    /// parameter: 'max_tokens'" yields max_tokens; only letters, digits, underscore, dot and
    /// brackets are taken.
    /// </summary>
    private static readonly Regex NamedParameter = new(
        @"(?:unsupported|unknown|invalid|unrecognized)\s+(?:parameter|value|argument)s?:?\s*'([A-Za-z0-9_.\[\]]+)'",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches both word orders: a tool word followed within the same sentence by a refusal phrase,
    /// or a refusal phrase followed by a tool word, since [^.]* stops at the first period.
    /// </summary>
    private static readonly Regex ToolsRefusal = new(
        @"(?:tools?|function calling|tool_choice)\b[^.]*\b(?:not supported|unsupported|does not support)|(?:does not support|doesn't support|not support)\b[^.]*\b(?:tools?|function calling)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when the body says the model takes no tools on this (chat completions) API.</summary>
    public static bool IsToolsOnChatCompletionsRefusal(string? responseBody)
    {
        var (message, param) = Read(responseBody);
        // A param field naming a tool parameter decides without looking at the text.
        if (param is "tools" or "tool_choice" or "functions") return true;
        return message is not null && ToolsRefusal.IsMatch(message);
    }

    /// <summary>The request parameter the body names as unsupported or invalid.</summary>
    public static bool TryGetInvalidParameter(string? responseBody, out string parameterName)
    {
        var (message, param) = Read(responseBody);
        // Empty string when neither param nor the regex gives a name, which makes the method
        // return false.
        parameterName = !string.IsNullOrEmpty(param)
            ? param!
            : message is not null && NamedParameter.Match(message) is { Success: true } m ? m.Groups[1].Value : string.Empty;
        return parameterName.Length > 0;
    }

    private static (string? Message, string? Param) Read(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Falls back to the root itself when there is no error property, so a flat
            // {"message","param"} object is read the same way.
            var error = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e) ? e : root;
            // {"error":"text"} gives the text as message and no param.
            if (error.ValueKind == JsonValueKind.String) return (error.GetString(), null);
            // Arrays, numbers and other non-object shapes keep the whole body as the message, so
            // the regexes still get text to scan.
            if (error.ValueKind != JsonValueKind.Object) return (body, null);
            string? Str(string name) => error.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // A missing message falls back to the raw body.
            return (Str("message") ?? body, Str("param"));
        }
        catch (JsonException)
        {
            // A body that is not JSON is scanned as plain text.
            return (body, null);
        }
    }
}
