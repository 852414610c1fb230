/*
 * Implements IPublicApiUsageSink with empty method bodies, so call and key-issuance notifications
 * are accepted and discarded with no stored state.
 */
#nullable enable
namespace CyneRex.PublicApi.Contracts.Usage
{
    /// <summary>
    /// Тихий sink: все вызовы игнорируются.
    /// </summary>
    public sealed class NoOpPublicApiUsageSink : IPublicApiUsageSink
    {
        /// <summary>
        /// One shared instance serves every caller because the class holds no fields.
        /// </summary>
        public static readonly NoOpPublicApiUsageSink Instance = new NoOpPublicApiUsageSink();

        /// <summary>
        /// A null keyId is accepted and, like the other arguments, ignored.
        /// </summary>
        public void OnCall(string? keyId, string operationId, string keyKind, string clientType) { }

        public void OnKeyIssued(string? keyId, string keyKind) { }
    }
}
