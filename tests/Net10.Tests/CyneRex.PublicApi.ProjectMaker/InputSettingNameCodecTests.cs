/*
 * Checks the stored name format of an input setting through InputSettingNameCodec: a display name,
 * optionally followed by a braced list of values split by '|', where each value may be written as
 * label:value. The reading side (GetDisplayName, GetBracketContent, ParseValues) and the building
 * side (TryBuildStoredName) are tested against each other. A name the builder accepts must parse
 * back to the same values, and anything that would not parse back is refused with an error.
 */
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.PublicApi.ProjectMaker.InputSettings;
using Xunit;

namespace Net10.Tests;

public class InputSettingNameCodecTests
{
    /// <summary>
    /// A closing brace with no opening brace is not a bracket part, so the whole string is the
    /// display name and the bracket content is empty.
    /// </summary>
    [Theory]
    [InlineData("Mode{fast|slow}", "Mode", "fast|slow")]
    [InlineData("Plain", "Plain", "")]
    [InlineData("Odd}", "Odd}", "")]
    public void DisplayNameAndBracketPart(string stored, string display, string bracket)
    {
        Assert.Equal(display, InputSettingNameCodec.GetDisplayName(stored));
        Assert.Equal(bracket, InputSettingNameCodec.GetBracketContent(stored));
    }

    /// <summary>
    /// Labels are decided for the whole list. In the second case "2" has no colon, so every entry
    /// gets an empty label and keeps its full text as the value, including "Fast:1".
    /// </summary>
    [Theory]
    [InlineData("M{Fast:1|Slow:2}", "Fast=1;Slow=2")]
    [InlineData("M{Fast:1|2}", "=Fast:1;=2")]   // one unlabelled entry makes the whole list unlabelled
    public void ParseValues_DecidesLabelsForTheWholeList(string stored, string expected)
    {
        var values = InputSettingNameCodec.ParseValues(stored);

        Assert.Equal(expected, string.Join(";", values.Select(v => v.Label + "=" + v.Value)));
        // A name without braces has no value list, so ParseValues returns null rather than an
        // empty list.
        Assert.Null(InputSettingNameCodec.ParseValues("Plain"));
    }

    [Fact]
    public void TryBuildStoredName_RoundTripsThroughParseValues()
    {
        var values = new List<InputSettingValue> { new() { Label = "Fast", Value = "1" }, new() { Label = "Slow", Value = "2" } };

        // With the first flag true the pairs are written as label:value inside braces after the
        // name, and ParseValues reads back the same labels and values.
        Assert.True(InputSettingNameCodec.TryBuildStoredName("Mode", values, true, false, out var stored, out var err));

        Assert.Null(err);
        Assert.Equal("Mode{Fast:1|Slow:2}", stored);
        Assert.Equal(new[] { "Fast:1", "Slow:2" }, InputSettingNameCodec.ParseValues(stored).Select(v => v.Label + ":" + v.Value));
        // A null value list builds the bare name with no braces.
        Assert.True(InputSettingNameCodec.TryBuildStoredName("Mode", null!, false, false, out stored, out _));
        Assert.Equal("Mode", stored);
    }

    [Theory]
    [InlineData("", "x", null, true, false, "required")]
    [InlineData("Mo{de", null, null, true, false, "braces")]
    [InlineData("Mode", "a", "L", true, false, "Either every value")]
    [InlineData("Mode", "a", "", false, false, "non-empty 'value'")]
    [InlineData("Mode", "a|b", null, true, false, "cannot contain any of")]
    [InlineData("Mode", "a, b", null, true, true, "DropDownMultiSelect")]
    public void TryBuildStoredName_RejectsNamesThatWouldNotReadBack(string name, string? v1, string? v2, bool labels, bool commaSpace, string expected)
    {
        // v1 null gives an empty list. Otherwise the first entry has no label, and the second has
        // label v2 and value "ok", "" or "z". So the "L" case mixes labelled and unlabelled
        // entries, and the "" case has an empty value.
        var values = v1 == null ? new List<InputSettingValue>()
            : new List<InputSettingValue> { new() { Value = v1 }, new() { Label = v2, Value = v2 == null ? "ok" : (v2 == "" ? "" : "z") } };

        // Each case must fail with a null stored name and an error containing the given phrase.
        // The cases are an empty name, a brace inside the name, mixed labels, an empty value, a
        // '|' inside a value, and ", " inside a value when the second flag is set.
        Assert.False(InputSettingNameCodec.TryBuildStoredName(name, values, labels, commaSpace, out var stored, out var err));

        Assert.Null(stored);
        Assert.Contains(expected, err);
    }

    [Fact]
    public void TryBuildStoredName_RefusesLabelsWhereTheTypeShowsValues()
    {
        var values = new List<InputSettingValue> { new() { Label = "A", Value = "1" } };

        // Labels are refused when the first flag is false, even though the value itself is valid.
        Assert.False(InputSettingNameCodec.TryBuildStoredName("Mode", values, false, false, out _, out var err));
        Assert.Contains("cannot carry labels", err);
    }
}
