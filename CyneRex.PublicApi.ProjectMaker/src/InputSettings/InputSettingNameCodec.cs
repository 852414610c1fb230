using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.PublicApi.ProjectMaker.InputSettings
{
    /// <summary>
    /// The "Name" of an InputSetting keeps its label and its option list in one string:
    /// "label{value|value}" or "label{label:value|label:value}", where the text before "{" is what the
    /// settings panel shows and the text between the braces holds every value. This class reads and writes
    /// that one string so every caller agrees on what it means.
    /// </summary>
    public static class InputSettingNameCodec
    {
        // Captures everything before the "{", i.e. the displayed label alone.
        private static readonly Regex DisplayPart = new Regex(@".*(?=\{)");

        // Captures everything between "{" and "}" - the raw, undecoded value list.
        private static readonly Regex BracketPart = new Regex(@"(?<=\{).*(?=})");

        // Entries are separated by "|"; inside an entry, ":" separates a label from its value.
        private const string LabelSeparator = ":";
        private const char OptionSeparator = '|';

        // The join string used for the picked values of a multi-select; a value containing it would be
        // split apart on the next read.
        private const string MultiSelectJoin = ", ";

        /// <summary>True when the stored name carries a braces section at all.</summary>
        public static bool HasBracketSection(string storedName)
            => !string.IsNullOrEmpty(storedName) && storedName.IndexOf('{') >= 0;

        /// <summary>
        /// What the settings panel shows as the label: everything before the "{", or the whole string when
        /// there are no braces at all.
        /// </summary>
        public static string GetDisplayName(string storedName)
        {
            // A string with neither brace is returned unchanged, null or empty included.
            if (string.IsNullOrEmpty(storedName) || (storedName.IndexOf('{') < 0 && storedName.IndexOf('}') < 0))
                return storedName;

            var match = DisplayPart.Match(storedName);
            // With only a "}" and no "{" the regex has nothing to match, and the whole string is
            // returned.
            return match.Success ? match.Value : storedName;
        }

        /// <summary>The raw text between "{" and "}", still undecoded; empty when there is no such section.</summary>
        public static string GetBracketContent(string storedName)
        {
            if (string.IsNullOrEmpty(storedName))
                return string.Empty;

            var match = BracketPart.Match(storedName);
            // An unclosed "{" matches nothing, so the value list reads as empty.
            return match.Success ? (match.Value ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// The decoded value list: null when the stored name has no braces section at all, so a plain name
        /// is not mistaken for a value list. Whether entries are "label:value" or a bare "value" is decided
        /// for the whole list at once: only when every entry splits into exactly a label and a value is the
        /// list read as labelled; otherwise every entry is taken whole as its value.
        /// </summary>
        public static IList<InputSettingValue> ParseValues(string storedName)
        {
            if (!HasBracketSection(storedName))
                return null;

            // An empty braces section still gives one entry with an empty value, since splitting
            // an empty string yields one element.
            var entries = GetBracketContent(storedName)
                .Split(new[] { OptionSeparator })
                .Select(option => new { Option = option, Parts = Split(option) })
                .ToList();

            // Empty pieces are dropped when splitting, so "a:" or ":b" have one part and make the
            // whole list unlabelled; "a::b" still counts as labelled.
            var labelled = entries.All(entry => entry.Parts.Length == 2);
            return entries.Select(entry => labelled
                ? new InputSettingValue { Label = entry.Parts[0], Value = entry.Parts[1] }
                : new InputSettingValue { Value = entry.Option }).ToList();
        }

        /// <summary>
        /// Encodes a value list into the stored-name shape, or explains why it cannot. A "{", "}", "|" or ":"
        /// inside a value or label would re-split the list wrongly on the next read, and so would ", " where
        /// <paramref name="commaSpaceBreaksValues"/> is set. Whether labels are allowed at all is the
        /// caller's decision. Labelled and unlabelled entries must not be mixed, since the list has no
        /// faithful round trip in that case.
        /// </summary>
        public static bool TryBuildStoredName(
            string displayName,
            IList<InputSettingValue> values,
            bool labelsSupported,
            bool commaSpaceBreaksValues,
            out string storedName,
            out string error)
        {
            storedName = null;
            error = null;

            if (string.IsNullOrEmpty(displayName))
            {
                error = "'name' is required.";
                return false;
            }

            // Checked before values are looked at, so a braced name is refused even when the
            // values list is empty.
            if (displayName.IndexOf('{') >= 0 || displayName.IndexOf('}') >= 0)
            {
                error = "A name cannot contain braces when 'values' is given, because the braces are where the values are stored.";
                return false;
            }

            // With no values the name is stored bare, without braces, and reads back as null from
            // ParseValues.
            if (values == null || values.Count == 0)
            {
                storedName = displayName;
                return true;
            }

            // A whitespace label counts as present; only null or empty means unlabelled.
            var labelledCount = values.Count(v => !string.IsNullOrEmpty(v?.Label));
            if (labelledCount != 0 && labelledCount != values.Count)
            {
                error = "Either every value carries a label or none does: the project stores one option list and cannot mark up part of it.";
                return false;
            }

            if (labelledCount != 0 && !labelsSupported)
            {
                error = "This type shows the value itself, so its values cannot carry labels.";
                return false;
            }

            var sb = new StringBuilder(displayName).Append('{');
            for (var i = 0; i < values.Count; i++)
            {
                var value = values[i];
                // Checked before encoding, so IsEncodable never receives a null value.
                if (string.IsNullOrEmpty(value?.Value))
                {
                    error = "Every value needs a non-empty 'value'.";
                    return false;
                }

                if (!IsEncodable(value.Value, commaSpaceBreaksValues, "value", out error))
                    return false;
                // Labels are only checked when present; in this branch every label is non-empty.
                if (labelledCount != 0 && !IsEncodable(value.Label, commaSpaceBreaksValues, "label", out error))
                    return false;

                // Any error returns at once, so a partly built name is never returned.
                if (i > 0)
                    sb.Append(OptionSeparator);
                if (labelledCount != 0)
                    sb.Append(value.Label).Append(LabelSeparator);
                sb.Append(value.Value);
            }

            storedName = sb.Append('}').ToString();
            return true;
        }

        /// <summary>
        /// One stored value or label has to survive being cut back apart on the next read: "{", "}", "|"
        /// and ":" are structural outright, 'commaSpaceBreaksValues' decides whether ", " is too.
        /// </summary>
        private static bool IsEncodable(string text, bool commaSpaceBreaksValues, string field, out string error)
        {
            error = null;
            // The colon is refused in unlabelled lists too, since the reader would take "a:b" as a
            // label and a value.
            if (text.IndexOf('{') >= 0 || text.IndexOf('}') >= 0 || text.IndexOf(OptionSeparator) >= 0 || text.IndexOf(LabelSeparator, StringComparison.Ordinal) >= 0)
            {
                error = $"A {field} cannot contain any of {{ }} | : because those separate the stored option list.";
                return false;
            }

            if (commaSpaceBreaksValues && text.IndexOf(MultiSelectJoin, StringComparison.Ordinal) >= 0)
            {
                error = $"A {field} of a DropDownMultiSelect cannot contain \", \": that is how the picked values are joined together.";
                return false;
            }

            return true;
        }

        private static string[] Split(string option)
            => option.Split(new[] { LabelSeparator }, StringSplitOptions.RemoveEmptyEntries);
    }
}
