/*
 * Calls the device HTTP API. Each IAndroidService method builds a relative endpoint, sends it
 * through the shared SendAsync and unwraps the response DTO into the value the tools return.
 * SendAsync turns any non-success status into PublicApiCallException with an ApiError built by
 * ParseError. TryGetCapabilitiesHostAsync swallows every failure and reports null. UseApiKey sets
 * the bearer header on the HttpClient itself, so it applies to every request sent afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.McpHosting;
using CyneRex.PublicApi.Android;
using CyneRex.PublicApi.Android.Dtos;
using CyneRex.PublicApi.Contracts.Capabilities;
using CyneRex.PublicApi.Contracts.Common;

/// <summary>
/// Has no members; Program reads typeof(AndroidApp).Assembly to get the informational version sent
/// in the client header.
/// </summary>
public class AndroidApp
{
}

namespace CyneRex.AI.MCP.Android.Services
{
    public class HttpAndroidServiceClient : IAndroidService
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive property matching, and the
        /// converter writes and reads enums as their names; one instance serves request bodies,
        /// responses and error bodies.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        public HttpAndroidServiceClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public void UseApiKey(string apiKey)
        {
            // An empty or whitespace key clears the header, so requests carry no Authorization;
            // otherwise the header is "Bearer <key>".
            _httpClient.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(apiKey)
                ? null
                : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
        }

        public async Task<IReadOnlyList<MetadataDto>> ListDevicesAsync()
        {
            // This is a relative path: with a base of ".../api/v1/" it becomes
            // ".../api/v1/android/devices", and without the trailing slash Program adds, URI
            // resolution would drop the "v1" segment.
            var response = await SendAsync<DevicesListResponse>("android/devices", HttpMethod.Get)
                .ConfigureAwait(false);
            return response.Devices;
        }

        public async Task<bool> StartDeviceAsync(int id)
        {
            var response = await SendAsync<DeviceStartResponse>($"android/devices/{id}/start", HttpMethod.Post)
                .ConfigureAwait(false);
            return response.Success;
        }

        public Task<MetadataDto> GetMetadataAsync(int id)
            => SendAsync<MetadataDto>($"android/devices/{id}", HttpMethod.Get);

        public Task<ScreenSizeDto> GetScreenSizeAsync(int id)
            => SendAsync<ScreenSizeDto>($"android/devices/{id}/screen", HttpMethod.Get);

        public async Task<string> GetRawSourceAsync(int id)
        {
            var response = await SendAsync<RawSourceResponse>($"android/devices/{id}/source", HttpMethod.Get)
                .ConfigureAwait(false);
            return response.Source ?? string.Empty;
        }

        public async Task<string> GetApplicationsInfoAsync(int id)
        {
            var response = await SendAsync<ApplicationsInfoResponse>($"android/devices/{id}/apps", HttpMethod.Get)
                .ConfigureAwait(false);
            return response.Applications ?? string.Empty;
        }

        public async Task<string?> TryGetCapabilitiesHostAsync(CancellationToken ct = default)
        {
            // Program.ValidateAsync passes a token with a three-second limit; when it cancels, the
            // exception also lands in the catch below and yields null.
            try
            {
                var manifest = await SendAsync<CapabilitiesManifest>("capabilities", HttpMethod.Get, ct: ct)
                    .ConfigureAwait(false);
                return manifest?.Host;
            }
            catch
            {
                // Nothing listening, not a capabilities provider, a refused call or a transport
                // failure — "not verifiable", which the caller skips.
                return null;
            }
        }

        private async Task<T> SendAsync<T>(
            string endpoint,
            HttpMethod method,
            object? data = null,
            CancellationToken ct = default)
        {
            using var request = new HttpRequestMessage(method, endpoint);
            if (data is not null)
            {
                request.Content = new StringContent(
                    JsonSerializer.Serialize(data, JsonOptions),
                    System.Text.Encoding.UTF8,
                    "application/json");
            }

            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so that a failed call can still be parsed
            // into an ApiError.
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                throw new PublicApiCallException(response.StatusCode, ParseError(response, content));
            }

            if (string.IsNullOrEmpty(content))
            {
                // An empty success body yields default(T), which is null for the reference
                // response types used here.
                return default!;
            }

            return JsonSerializer.Deserialize<T>(content, JsonOptions)!;
        }

        /// <summary>
        /// This never throws on a bad body. For example, a 502 with an HTML page fails to parse,
        /// the JsonException is swallowed, a fresh ApiError is made, and its Message becomes
        /// "PublicApi returned 502 BadGateway with no parsable error body."
        /// </summary>
        private static ApiError ParseError(HttpResponseMessage response, string content)
        {
            ApiError? parsed = null;
            try
            {
                if (!string.IsNullOrEmpty(content))
                    parsed = JsonSerializer.Deserialize<ApiError>(content, JsonOptions);
            }
            catch (JsonException)
            {
            }

            parsed ??= new ApiError();
            if (string.IsNullOrEmpty(parsed.Message))
            {
                parsed.Message = $"PublicApi returned {(int)response.StatusCode} {response.StatusCode} with no parsable error body.";
            }
            return parsed;
        }
    }

    /// <summary>
    /// PublicApi rejected the call; carries the status code and the parsed error body.
    /// </summary>
    public sealed class PublicApiCallException : Exception
    {
        /// <summary>
        /// The exception message is the ApiError's Message, which ParseError makes non-empty for
        /// every error raised by SendAsync.
        /// </summary>
        public PublicApiCallException(HttpStatusCode statusCode, ApiError error)
            : base(error.Message)
        {
            StatusCode = statusCode;
            Error = error;
        }

        public HttpStatusCode StatusCode { get; }
        public ApiError Error { get; }
    }
}
