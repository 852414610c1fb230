/*
 * Sends a GET through the tls-client library. The request is described as a JSON payload and
 * passed to TlsClientLibrary.Request. The JSON answer is read into ProxyHttpResponseDto and
 * wrapped in CustomHttpResponse to fill the out parameters. Headers come from
 * ExecutorCommon.RequestHeaders. The library's cookie jar is switched off, and response cookies
 * are put into data.CookieContainer here instead. The proxy settings become a single proxy URL in
 * the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CyneRex.InterfacesLibrary.Enums.Http;
using Global.Browser;
using HttpExecutor.Models.TlsClientModels;
using Newtonsoft.Json;
using TlsClient;

namespace HttpExecutor
{
    /// <summary>The TLSCLIENT engine: the request goes as JSON to the tls-client library, its JSON answer is read
    /// through <see cref="CustomHttpResponse"/>.</summary>
    public sealed class ResourceExecutorTlsClient
    {
        public static readonly ResourceExecutorTlsClient Instance = new ResourceExecutorTlsClient();

        public void DownloadDirectly(ParseData data, out string requestStatus, out byte[] responseData, out int responseStatusCode, out bool getRedirect, out string responseContentType, out string responseErMessage, bool needThread, bool needDoEvents, Func<bool> checkFunc, bool useLegacyMultipartHandler)
        {
            requestStatus = string.Empty;
            responseData = null;
            responseStatusCode = 0;
            getRedirect = false;
            responseContentType = null;
            responseErMessage = string.Empty;

            var uri = new Uri(data.TargetAddress);
            var headers = ExecutorCommon.RequestHeaders(data, uri);
            // With no proxy address, proxyUrl stays null and is serialized as a JSON null.
            string proxyUrl = null;
            if (!string.IsNullOrEmpty(data.ProxyAddress))
            {
                // Login and password are percent-escaped, so a ':' or '@' in them cannot break the
                // URL. Without a login there is no user part. For example, login "a b" with a null
                // password gives "a%20b:@".
                var login = string.IsNullOrEmpty(data.ProxyLogin) ? "" : Uri.EscapeDataString(data.ProxyLogin) + ":" + Uri.EscapeDataString(data.ProxyPassword ?? "") + "@";
                var scheme = data.ProxyProtocol == ProxyProtocolV4.SOCKS5 ? "socks5" : data.ProxyProtocol == ProxyProtocolV4.SOCKS4 ? "socks4" : "http";
                proxyUrl = scheme + "://" + login + data.ProxyAddress + ":" + data.ProxyPort;
            }
            // ToDictionary throws if RequestHeaders yields the same name twice. Timeout is passed
            // on in milliseconds unchanged, and the body is asked for as bytes with redirects not
            // followed.
            var payload = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["requestUrl"] = uri.ToString(),
                ["requestMethod"] = "GET",
                ["headers"] = headers.ToDictionary(h => h.Key, h => h.Value),
                ["proxyUrl"] = proxyUrl,
                ["timeoutMilliseconds"] = data.Timeout,
                ["followRedirects"] = false,
                ["withoutCookieJar"] = true,
                ["isByteResponse"] = true,
            });
            ExecutorCommon.NotifyRequest(data, uri, headers);
            var dto = JsonConvert.DeserializeObject<ProxyHttpResponseDto>(TlsClientLibrary.Request(payload));
            // tls-client reports its own failures as status 0 with the error text as body.
            if (dto.Status == 0)
            {
                responseErMessage = dto.Body;
                return;
            }
            var response = new CustomHttpResponse(dto, true);
            responseStatusCode = response.StatusCode;
            // The status line is rebuilt from its parts, for example "HTTP/1.1 200 OK".
            requestStatus = "HTTP/" + response.Version + " " + responseStatusCode + " " + response.ReasonPhrase;
            // Unlike the Chilkat and HttpClient engines, any 3xx counts as a redirect, whether or
            // not it has a Location header.
            getRedirect = responseStatusCode >= 300 && responseStatusCode < 400;
            responseData = response.Content.ReadAsByteArrayAsync().Result;
            // Content-Type is matched case-insensitively among the content headers, and is null
            // when absent.
            responseContentType = response.Content.Headers
                .Where(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).SelectMany(h => h.Value).FirstOrDefault();
            // Each cookie is stored with path "/" and the request's host as its domain. Nothing is
            // stored when CookieContainer is null.
            foreach (var cookie in response.Cookies)
                data.CookieContainer?.Add(new Cookie(cookie.Key, cookie.Value, "/", uri.Host));
            // The headers are flattened to one pair per value for the notification.
            ExecutorCommon.NotifyResponse(data, uri, responseStatusCode,
                response.Headers.SelectMany(h => h.Value.Select(v => new KeyValuePair<string, string>(h.Key, v))));
        }
    }
}
