using System.Net;
using System.Text;
using CyneRex.AI.McpHosting;
using Xunit;

namespace Net10.Tests.P004;

public class McpHostingTests
{
    [Theory]
    [InlineData("127.0.0.1", "localhost", null, null, true, false)]
    [InlineData("::ffff:127.0.0.1", "[::1]", null, null, true, false)]
    [InlineData("127.0.0.1", "127.0.0.1", null, "x", true, true)]       // header without a secret: tolerated
    [InlineData("10.0.0.5", "localhost", null, null, false, true)]      // remote peer
    [InlineData(null, "localhost", null, null, false, true)]
    [InlineData("127.0.0.1", "evil.example", "s", "s", false, true)]    // rebinding: foreign Host header
    [InlineData("127.0.0.1", "localhost", "s", null, false, true)]
    [InlineData("127.0.0.1", "localhost", "s3cret", "s3creX", false, true)]
    [InlineData("127.0.0.1", "localhost", "s3cret", "s3cret", true, false)]
    public void Ingress_rules(string? remote, string host, string? secret, string? header, bool allowed, bool warns)
    {
        var d = SidecarIngress.Evaluate(remote is null ? null : IPAddress.Parse(remote), host, secret, header);
        Assert.Equal(allowed, d.IsAllowed);
        Assert.Equal(warns, d.Warning is not null);
        if (!allowed) Assert.True(d.Status is 401 or 403);
    }

    [Fact]
    public void Handshake_reads_tokens_up_to_the_empty_line_and_no_further()
    {
        var stdin = new MemoryStream(Encoding.UTF8.GetBytes("ApiKey=k1\r\nIngressSecret= s2 \nOther=x\n\n{\"jsonrpc\"}"));
        var t = InheritedTokenReader.ReadAll(stdin, ["--urls", "http://127.0.0.1:1", "--inherit-tokens"]);
        Assert.Equal(("k1", "s2"), (t.ApiKey, t.IngressSecret));
        Assert.Equal("{\"jsonrpc\"}", new StreamReader(stdin).ReadToEnd());
    }

    [Fact]
    public void Direct_launch_does_not_touch_stdin()
    {
        var t = InheritedTokenReader.ReadAll(new UnreadableStream(), ["--urls", "http://127.0.0.1:1"]);
        Assert.Null(t.ApiKey);
        Assert.Null(t.IngressSecret);
    }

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

    private sealed class UnreadableStream : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count) => throw new InvalidOperationException("stdin was read");
        public override int ReadByte() => throw new InvalidOperationException("stdin was read");
    }
}
