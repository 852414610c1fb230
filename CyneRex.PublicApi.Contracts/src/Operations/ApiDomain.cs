/*
 * Lists the areas an OperationDescriptor's Domain can name.
 */
namespace CyneRex.PublicApi.Contracts.Operations
{
    public enum ApiDomain
    {
        ProjectMaker,
        ZenvalorPoster,
        Instance,
        Android,
        CrossCutting,
    }
}
