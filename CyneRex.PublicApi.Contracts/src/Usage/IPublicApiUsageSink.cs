#nullable enable
namespace CyneRex.PublicApi.Contracts.Usage
{
    /// <summary>
    /// Receives one notice per PublicApi call and per issued key.
    /// </summary>
    public interface IPublicApiUsageSink
    {
        void OnCall(string? keyId, string operationId, string keyKind, string clientType);

        void OnKeyIssued(string? keyId, string keyKind);
    }
}
