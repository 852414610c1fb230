/*
 * Calls the ProjectMaker PublicApi over REST. Every public method names an operation id and hands
 * it to Call. Call looks up the path and HTTP method in OperationCatalog, fills in the group id
 * and the query, sends an optional JSON body and deserializes the answer as the requested type. A
 * non-success status becomes a PublicApiCallException that carries the status and also the
 * ApiError when the body parses. Each instance builds one HttpClient with the base address, the
 * timeout and the bearer header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces;
using CyneRex.AI.MCP.ProjectMaker.Options;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.PublicApi.Contracts.Operations;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Services;

/// <summary>A PublicApi call that the host answered with an error status.</summary>
public sealed class PublicApiCallException : Exception
{
    /// <summary>
    /// The message gives the status code, the error code and the text, with fallbacks when no
    /// ApiError parsed: a 404 with a null error gives "404 NotFound: the PublicApi refused the
    /// call".
    /// </summary>
    public PublicApiCallException(HttpStatusCode statusCode, ApiError? error)
        : base($"{(int)statusCode} {error?.Error ?? statusCode.ToString()}: {error?.Message ?? "the PublicApi refused the call"}")
    {
        StatusCode = statusCode;
        Error = error;
    }

    public HttpStatusCode StatusCode { get; }
    public ApiError? Error { get; }
}

/// <summary>
/// REST client of the ProjectMaker PublicApi. Each call goes to the route <see cref="OperationCatalog"/>
/// names for its operation, with the ApiKey as Bearer token.
/// </summary>
public class NeuroBotIntegration : INeuroBotIntegration, ICapabilitiesClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; enums travel as their names,
    /// and null properties are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    public NeuroBotIntegration(IOptions<NeuroBotOptions> options)
    {
        var o = options.Value;
        _http = new HttpClient { BaseAddress = new Uri(o.BaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(120) };
        // Without a key, no Authorization header is sent.
        if (!string.IsNullOrEmpty(o.ApiKey))
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", o.ApiKey);
    }

    public Task<JsonElement> GetCapabilities() => Call<JsonElement>("capabilities");

    /// <summary>
    /// A null TypeName sends no query; otherwise the name is URL-escaped.
    /// </summary>
    public Task<GetCodeApiResult> GetCodeApi(GetCodeApiInput input) =>
        Call<GetCodeApiResult>("code_api_get", query: input.TypeName is null ? null : "typeName=" + Uri.EscapeDataString(input.TypeName));

    /// <summary>
    /// The debug commands discard the answer, but it is still read as a JsonElement, so a body of
    /// any shape is accepted.
    /// </summary>
    public Task DebugStep(DebugStepInput input) => Call<JsonElement>("debug_step", input);
    public Task DebugRun(DebugRunInput input) => Call<JsonElement>("debug_run", input);
    public Task DebugPause(DebugPauseInput input) => Call<JsonElement>("debug_pause", input);
    public Task<DebugStatusResult> GetDebugStatus() => Call<DebugStatusResult>("debug_status");

    public Task<GetGacReferencesResult> GetGacReferences() => Call<GetGacReferencesResult>("gac_references_get");
    public Task<SetGacReferencesResult> SetGacReferences(SetGacReferencesInput input) => Call<SetGacReferencesResult>("gac_references_set", input);

    public Task<GetGoogleSpreadsheetsResult> GetGoogleSpreadsheets() => Call<GetGoogleSpreadsheetsResult>("google_spreadsheets_list");
    public Task<BatchItemsResult> AddGoogleSpreadsheets(AddGoogleSpreadsheetsInput input) => Call<BatchItemsResult>("google_spreadsheets_add", input);
    public Task<BatchItemsResult> UpdateGoogleSpreadsheets(UpdateGoogleSpreadsheetsInput input) => Call<BatchItemsResult>("google_spreadsheets_update", input);
    public Task<BatchItemsResult> RemoveGoogleSpreadsheets(RemoveGoogleSpreadsheetsInput input) => Call<BatchItemsResult>("google_spreadsheets_delete", input);

    public Task<GetInputSettingsResult> GetInputSettings() => Call<GetInputSettingsResult>("project_input_settings_list");
    public Task<AddInputSettingsResult> AddInputSettings(AddInputSettingsInput input) => Call<AddInputSettingsResult>("project_input_settings_add", input);
    public Task<UpdateInputSettingsResult> UpdateInputSettings(UpdateInputSettingsInput input) => Call<UpdateInputSettingsResult>("project_input_settings_update", input);
    public Task<RemoveInputSettingsResult> RemoveInputSettings(RemoveInputSettingsInput input) => Call<RemoveInputSettingsResult>("project_input_settings_delete", input);
    public Task<ReorderInputSettingsResult> ReorderInputSettings(ReorderInputSettingsInput input) => Call<ReorderInputSettingsResult>("project_input_settings_reorder", input);
    public Task<RemoveInputSettingsBlockResult> RemoveInputSettingsBlock(RemoveInputSettingsBlockInput input) => Call<RemoveInputSettingsBlockResult>("project_input_settings_block_delete");

    public Task<GetLayoutResult> GetLayout() => Call<GetLayoutResult>("layout_get");
    /// <summary>
    /// Only X and Y go in the body; the group id is placed in the path.
    /// </summary>
    public Task<SetGroupPositionResult> SetGroupPosition(SetGroupPositionInput input) =>
        Call<SetGroupPositionResult>("group_position_set", new { input.X, input.Y }, input.GroupId);
    public Task<SetLayoutResult> SetLayout(SetLayoutInput input) => Call<SetLayoutResult>("layout_set", input);
    public Task<CopyGroupResult> CopyGroup(CopyGroupInput input) =>
        Call<CopyGroupResult>("group_copy", new { input.X, input.Y }, input.GroupId);

    private async Task<T> Call<T>(string operationId, object? body = null, string? groupId = null, string? query = null)
    {
        // An id that is missing from the catalog fails before any request is made.
        var op = OperationCatalog.Find(operationId) ?? throw new InvalidOperationException($"Unknown PublicApi operation '{operationId}'.");
        // The leading slash is removed so the path stays relative to BaseAddress.
        var path = op.Path.TrimStart('/');
        if (groupId is not null) path = path.Replace("{groupId}", Uri.EscapeDataString(groupId));
        if (query is not null) path += "?" + query;

        // The name of the catalog's method enum is upper-cased to form the verb, e.g. Post becomes
        // POST.
        using var request = new HttpRequestMessage(new HttpMethod(op.Method.ToString().ToUpperInvariant()), path);
        // Serializing by the runtime type keeps every property of anonymous and derived bodies.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            ApiError? error = null;
            // Reading the error is best effort: a body that is not JSON leaves error null, and the
            // call still throws with the status.
            try { error = JsonSerializer.Deserialize<ApiError>(text, Json); }
            catch (JsonException) { }
            throw new PublicApiCallException(response.StatusCode, error);
        }
        // An empty success body is read as "{}", so T gets a default-filled object and no JSON
        // failure.
        return JsonSerializer.Deserialize<T>(string.IsNullOrEmpty(text) ? "{}" : text, Json)!;
    }
}
