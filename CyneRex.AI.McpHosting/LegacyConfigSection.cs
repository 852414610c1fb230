namespace CyneRex.AI.McpHosting;

/// <summary>Aliases the keys of a renamed configuration section to its new name.</summary>
public static class LegacyConfigSection
{
    /// <summary>
    /// The legacy keys rewritten under the new section, for those the new section does not define.
    /// </summary>
    public static Dictionary<string, string?> ResolveOverrides(
        IEnumerable<KeyValuePair<string, string?>> config, string legacySection, string section)
    {
        var entries = config.Where(kv => kv.Value is not null).ToList();
        var present = new HashSet<string>(entries.Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);
        var overrides = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in entries)
        {
            if (!kv.Key.StartsWith(legacySection + ":", StringComparison.OrdinalIgnoreCase)) continue;
            var key = section + kv.Key[legacySection.Length..];
            if (!present.Contains(key)) overrides[key] = kv.Value;
        }
        return overrides;
    }

    public static bool HasValues(IEnumerable<KeyValuePair<string, string?>> config, string section) =>
        config.Any(kv => kv.Value is not null && kv.Key.StartsWith(section + ":", StringComparison.OrdinalIgnoreCase));
}
