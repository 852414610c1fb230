/*
 * Turns a JSON bindings string into a BindingsInput of string scalars plus arrays of flat string
 * maps, then rebuilds that DTO as a DictionaryBindingPayload tree for validation. Parse flattens
 * every kept JSON value to text, so later stages only ever see strings. ToPayload fills new
 * dictionaries rather than handing over the DTO's own, and tolerates null collections anywhere in
 * the DTO.
 */
using System.Text.Json;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.TemplateManipulator.Schema.Validation;

namespace CyneRex.AI.MCP.ProjectMaker.Validation;

/// <summary>
/// Parses the unstructured <c>bindingsJson</c> string from MCP requests into a
/// <see cref="BindingsInput"/> DTO and exposes it as an <see cref="IBindingPayload"/>
/// suitable for template settings validation.
/// </summary>
internal static class BindingsJsonParser
{
    /// <summary>
    /// Maps a raw MCP request into the structured <see cref="BindingsInput"/> DTO.
    /// </summary>
    public static BindingsInput Parse(string json, string discriminator)
    {
        var result = new BindingsInput
        {
            Discriminator = discriminator,
            Scalars = new Dictionary<string, string>(),
            NestedArrays = new Dictionary<string, IList<IDictionary<string, string>>>(),
        };

        // Empty input or the exact text "{}" returns the empty result without parsing; malformed
        // JSON makes JsonDocument.Parse throw.
        if (string.IsNullOrEmpty(json) || json == "{}")
            return result;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A root that is an array or primitive yields the empty result rather than an error.
        if (root.ValueKind != JsonValueKind.Object)
            return result;

        foreach (var prop in root.EnumerateObject())
        {
            switch (prop.Value.ValueKind)
            {
                case JsonValueKind.String:
                    // Indexer assignment means a repeated property name keeps its last value.
                    // Top-level object values match no case and are dropped.
                    result.Scalars[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    break;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // Numbers keep their raw JSON text, so 1.50 stays "1.50" rather than "1.5".
                    result.Scalars[prop.Name] = prop.Value.ToString();
                    break;
                case JsonValueKind.Null:
                    // Null still records the key, with an empty string as its value.
                    result.Scalars[prop.Name] = string.Empty;
                    break;
                case JsonValueKind.Array:
                    var items = new List<IDictionary<string, string>>();
                    foreach (var element in prop.Value.EnumerateArray())
                    {
                        // Non-object elements are skipped, so [1, {"a":"x"}] gives one item.
                        if (element.ValueKind != JsonValueKind.Object) continue;
                        var dict = new Dictionary<string, string>();
                        foreach (var member in element.EnumerateObject())
                        {
                            // Only string, number and boolean members are kept; null, object and
                            // array members are omitted from the map.
                            if (member.Value.ValueKind == JsonValueKind.String)
                                dict[member.Name] = member.Value.GetString() ?? string.Empty;
                            else if (member.Value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                                dict[member.Name] = member.Value.ToString();
                        }
                        // An empty object still adds an empty map, keeping item positions aligned
                        // with objects in the array.
                        items.Add(dict);
                    }
                    result.NestedArrays[prop.Name] = items;
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Converts a parsed <see cref="BindingsInput"/> DTO to an <see cref="IBindingPayload"/>
    /// for use with <c>TemplateSettingsValidator</c>.
    /// </summary>
    public static IBindingPayload ToPayload(BindingsInput? input)
    {
        // A null DTO maps to the shared empty payload.
        if (input is null) return DictionaryBindingPayload.Empty;

        var scalars = new Dictionary<string, string>();
        if (input.Scalars is not null)
        {
            foreach (var kvp in input.Scalars)
                scalars[kvp.Key] = kvp.Value;
        }

        var nested = new Dictionary<string, IReadOnlyList<IBindingPayload>>();
        if (input.NestedArrays is not null)
        {
            foreach (var kvp in input.NestedArrays)
            {
                // A null list still registers its key, with zero children.
                var children = new List<IBindingPayload>(kvp.Value?.Count ?? 0);
                if (kvp.Value is not null)
                {
                    foreach (var item in kvp.Value)
                    {
                        var s = new Dictionary<string, string>();
                        if (item is not null)
                        {
                            foreach (var pair in item) s[pair.Key] = pair.Value;
                        }
                        // Children get null nested arrays, so the tree is at most one level deep.
                        children.Add(new DictionaryBindingPayload(s, null));
                    }
                }
                nested[kvp.Key] = children;
            }
        }

        return new DictionaryBindingPayload(scalars, nested);
    }
}
