/*
 * The HTTP methods an OperationDescriptor's Method can declare.
 */
namespace CyneRex.PublicApi.Contracts.Operations
{
    public enum HttpVerb
    {
        Get,
        Post,
        Put,
        Patch,
        Delete,
    }
}
