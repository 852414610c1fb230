using System.Text.Json;
using System.Text.Json.Serialization;
using CyneRex.AI.MCP.Android.Services;

namespace CyneRex.AI.MCP.Android.DTOs
{
    public class McpToolResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Error and Body are left out of the JSON when null, so a plain failure serializes as just
        /// success and error.
        /// </summary>
        [JsonPropertyName("error")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Error { get; set; }

        // The PublicApi's status code and error details, carried as JSON for the agent to read.
        [JsonPropertyName("body")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public JsonElement? Body { get; set; }

        public static McpToolResponse Fail(string error) => new McpToolResponse
        {
            Success = false,
            Error = error,
        };

        /// <summary>Builds a failure carrying the PublicApi's status and body, for the agent to act on.</summary>
        public static McpToolResponse Fail(PublicApiCallException ex) => new McpToolResponse
        {
            Success = false,
            Error = ex.Error.Message ?? ex.Error.Error,
            Body = JsonSerializer.SerializeToElement(
                new { statusCode = (int)ex.StatusCode, error = ex.Error.Error, required = ex.Error.Required, current = ex.Error.Current },
                BodyOptions),
        };

        /// <summary>Web rather than the SDK's default: the nested DTOs serialize camelCase through it, so the envelope around them has to agree.</summary>
        private static readonly JsonSerializerOptions BodyOptions = new(JsonSerializerDefaults.Web);
    }
}
