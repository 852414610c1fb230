using CyneRex.AI.McpHosting;
using Xunit;

namespace Net10.Tests;

public class McpHostingTests
{
    [Fact]
    public void Legacy_keys_are_aliased_only_where_the_new_key_is_absent()
    {
        var config = new Dictionary<string, string?>
        {
            ["NeuroBot"] = null, ["NeuroBot:ApiKey"] = "old", ["NeuroBot:BaseUrl"] = "http://127.0.0.1:1/",
            ["ProjectMaker:ApiKey"] = "new", ["Other:ApiKey"] = "z",
        };
        var overrides = LegacyConfigSection.ResolveOverrides(config, "NeuroBot", "ProjectMaker");
        Assert.Equal(new Dictionary<string, string?> { ["ProjectMaker:BaseUrl"] = "http://127.0.0.1:1/" }, overrides);
        Assert.True(LegacyConfigSection.HasValues(config, "NeuroBot"));
        Assert.False(LegacyConfigSection.HasValues(config, "Missing"));
    }
}
