using CyneRex.PublicApi.Contracts.Authorization;
using CyneRex.PublicApi.Contracts.Operations;
using CyneRex.PublicApi.Contracts.Usage;
using Xunit;

namespace Net10.Tests.P006;

public class OperationCatalogTests
{
    [Fact]
    public void Find_ReturnsTheDescriptorWithEveryValueItWasBuiltWith()
    {
        var op = OperationCatalog.Find("group_position_set");

        Assert.NotNull(op);
        Assert.Equal(ApiDomain.ProjectMaker, op.Domain);
        Assert.Equal(HttpVerb.Put, op.Method);
        Assert.Equal("/projects/current/groups/{groupId}/position", op.Path);
        Assert.Equal(RiskTier.T1, op.Tier);
        Assert.Equal("project:edit", op.Scope);
        Assert.Equal(200, op.SuccessStatusCode);
        Assert.Contains(op.AdditionalResponses, r => r.Status == 409 && r.Code == "failed_precondition");
    }

    [Theory]
    [InlineData("Ping")]          // ordinal, case-sensitive
    [InlineData("no_such_op")]
    [InlineData(null)]
    public void Find_MissReturnsNull(string? id) => Assert.Null(OperationCatalog.Find(id!));

    [Fact]
    public void ForDomain_ListsOnlyThatDomainInCatalogueOrder()
    {
        var android = OperationCatalog.ForDomain(ApiDomain.Android).Select(o => o.OperationId).ToList();

        Assert.Equal(new[] { "devices_list", "device_start", "device_get", "device_screen_get", "device_source_get", "device_apps_get" }, android);
        Assert.Equal(OperationCatalog.All.Count,
            Enum.GetValues<ApiDomain>().Sum(d => OperationCatalog.ForDomain(d).Count()));
    }

    [Fact]
    public void All_IdsAreUnique_AndListsDeclaredAboveAllAreCaptured()
    {
        // Find returns the first match, so a duplicate id would hide an entry.
        Assert.Equal(OperationCatalog.All.Count, OperationCatalog.All.Select(o => o.OperationId).Distinct().Count());
        // Static fields initialise in textual order; a list declared below All would be captured as null.
        Assert.Equal(new[] { "mode", "maxWidth", "maxHeight", "scale" },
            OperationCatalog.Find("diagram_image_get").Query.Select(q => q.Name));
        Assert.All(OperationCatalog.All, o => Assert.DoesNotContain(null, o.AdditionalResponses ?? Array.Empty<AdditionalResponse>()));
        Assert.Equal(4, OperationCatalog.All.Count(o => o.StartsExecution));
    }

    [Fact]
    public void NoOpSink_AcceptsNullAndEmptyValues()
    {
        IPublicApiUsageSink sink = NoOpPublicApiUsageSink.Instance;
        sink.OnCall(null, "ping", "", "");
        sink.OnKeyIssued(null, "");
    }
}
