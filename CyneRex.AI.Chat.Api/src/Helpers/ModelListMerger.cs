/*
 * Merges the model IDs reported by the remote API with the IDs the user saved, and produces
 * options for a model picker. API models come first, in their given order. Saved IDs that are not
 * already present are appended, comparing case-insensitively, and saved IDs missing from the
 * factory set are flagged as user-added. Last, at most one option is flagged as the preferred
 * default, picked by OpenAiModelCapabilities.PickNewestModel.
 */
using System.Collections.Generic;
using System.Linq;
using CyneRex.AI.Abstracts;
using CyneRex.AI.Domain.Entities.Chat;

namespace CyneRex.AI.Chat.Api.Helpers;

public static class ModelListMerger
{
    public static List<ChatModelOption> MergeModelLists(
        IEnumerable<string> apiModels,
        IEnumerable<string> savedModels,
        IEnumerable<string> factoryModels)
    {
        var remote = (apiModels ?? Enumerable.Empty<string>()).ToList();
        var options = remote.Select(m => new ChatModelOption { Id = m, DisplayName = m }).ToList();
        // Marked now so that the early return below still carries a default.
        MarkPreferredDefault(options);

        var savedSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var savedList = new List<string>();
        foreach (string id in savedModels ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            if (savedSet.Add(id)) savedList.Add(id);
        }

        // With no non-blank saved IDs, the API-derived list is returned as it is.
        if (savedSet.Count == 0) return options;

        var factory = new HashSet<string>(factoryModels ?? Enumerable.Empty<string>(),
                                          System.StringComparer.OrdinalIgnoreCase);
        foreach (var option in options)
        {
            if (!savedSet.Contains(option.Id)) continue;
            if (factory.Contains(option.Id)) continue;
            option.IsUserAdded = true;
        }

        // Seeded with the API IDs so that a saved ID already listed remotely is not added twice;
        // for example, a saved "GPT-4o" is skipped when the API listed "gpt-4o".
        var seen = new HashSet<string>(remote, System.StringComparer.OrdinalIgnoreCase);
        foreach (string id in savedList)
        {
            if (!seen.Add(id)) continue;
            options.Add(new ChatModelOption
            {
                Id = id,
                DisplayName = id,
                IsUserAdded = !factory.Contains(id)
            });
        }

        // Recomputed because the appended saved IDs may include a newer model than any the API
        // returned.
        MarkPreferredDefault(options);
        return options;
    }

    private static void MarkPreferredDefault(List<ChatModelOption> options)
    {
        // Clears earlier marks; the loop below flags only the first case-insensitive match, so at
        // most one option ends up flagged.
        foreach (var o in options) o.IsPreferredDefault = false;

        string best = OpenAiModelCapabilities.PickNewestModel(options.Select(o => o.Id));
        if (string.IsNullOrEmpty(best)) return;

        foreach (var o in options)
        {
            if (!string.Equals(o.Id, best, System.StringComparison.OrdinalIgnoreCase)) continue;
            o.IsPreferredDefault = true;
            break;
        }
    }
}
