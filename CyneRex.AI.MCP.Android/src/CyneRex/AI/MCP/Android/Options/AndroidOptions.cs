namespace CyneRex.AI.MCP.Android.Options
{
    public class AndroidOptions
    {
        public const string SectionName = "Android";

        /// <summary>
        /// Which tool surface this mount offers:
        /// "projectmaker" (the editor's device, tools without deviceId defaults) or
        /// "zennoposter" (the runner - many devices, explicit deviceId). MUST match the Host
        /// of the server Android:BaseUrl names: the Target-vs-/capabilities check logs a
        /// warning on a mismatch.
        /// </summary>
        public string Target { get; set; } = "projectmaker";

        /// <summary>
        /// The base keeps its path; HttpClient setup appends the trailing slash that relative
        /// endpoints need.
        /// </summary>
        public string BaseUrl { get; set; } = "http://localhost:5309/api/v1";

        /// <summary>
        /// Empty sends no Authorization header.
        /// </summary>
        public string ApiKey { get; set; } = string.Empty;
    }
}
