using CyneRex.PublicApi.Contracts.Operations;
using Xunit;

namespace Net10.Tests;

public class OperationCatalogTests
{
    [Theory]
    [InlineData("Ping")]          // ordinal, case-sensitive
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
}
