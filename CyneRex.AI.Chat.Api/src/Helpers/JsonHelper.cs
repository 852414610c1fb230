/*
 * Builds Web API action results with camelCase JSON bodies. ToJsonResponse serializes any object
 * into a UTF-8 application/json response with the given status. ToErrorResponse wraps a message as
 * an object with an error property and sends it through the same path, with 500 as the default
 * status.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Web.Http;
using System.Web.Http.Results;

namespace CyneRex.AI.Chat.Api.Helpers;

public static class JsonHelper
{
    /// <summary>
    /// Shared by every call; unindented output keeps response bodies compact.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public static IHttpActionResult ToJsonResponse(HttpRequestMessage request,
        object data, HttpStatusCode statusCode = HttpStatusCode.OK)
    {
        string json = JsonSerializer.Serialize(data, _jsonOptions);
        var response = request.CreateResponse(statusCode);
        response.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return new ResponseMessageResult(response);
    }

    public static IHttpActionResult ToErrorResponse(HttpRequestMessage request,
        string errorMessage, HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
    {
        var payload = new { error = errorMessage };
        return ToJsonResponse(request, payload, statusCode);
    }
}
