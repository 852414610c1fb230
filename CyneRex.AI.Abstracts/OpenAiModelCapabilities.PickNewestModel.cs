using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CyneRex.AI.Abstracts
{
    public static partial class OpenAiModelCapabilities
    {
        private static readonly Regex GptVersion = new Regex(@"^(?:.*/)?gpt-(\d+(?:\.\d+)?)(o?)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The newest GPT model of the list: the highest version ("gpt-4o" counts just above
        /// "gpt-4", below "gpt-4.1"); on a tie the base model (shortest id), then the latest
        /// dated snapshot. Null when no id is a GPT model.
        /// </summary>
        public static string PickNewestModel(IEnumerable<string> modelIds)
        {
            string best = null;
            var bestVersion = -1.0;
            foreach (var id in modelIds ?? new string[0])
            {
                var m = GptVersion.Match(id ?? string.Empty);
                if (!m.Success) continue;
                var version = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + (m.Groups[2].Length > 0 ? 0.05 : 0);
                if (best == null || version > bestVersion
                    || version == bestVersion && (id.Length < best.Length || id.Length == best.Length && string.CompareOrdinal(id, best) > 0))
                {
                    best = id;
                    bestVersion = version;
                }
            }
            return best;
        }
    }
}
