namespace CyneRex.PublicApi.Contracts.Capabilities
{
    /// <summary>
    /// Body of GET /capabilities: which desktop host serves the PublicApi.
    /// </summary>
    public sealed class CapabilitiesManifest
    {
        /// <summary>"projectmaker" or "zennoposter".</summary>
        public string Host { get; set; }
    }
}
