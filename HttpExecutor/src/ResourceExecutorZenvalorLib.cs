/*
 * Sends a GET through an HttpClient taken from HttpConnectionPoolZenvalorLib for this request's
 * data. After a full response the client goes back to the pool through ReturnHttp. On any
 * exception the client is removed from the pool and disposed together with its proxy handler, and
 * the exception's text becomes responseErMessage. Request headers, cookie saving and notifications
 * go through ExecutorCommon, as in the other engines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Global.Browser;

namespace HttpExecutor
{
    /// <summary>The ZENNOLIB engine: a GET through a pooled HttpClient whose handler connects through the request's proxy.</summary>
    public sealed class ResourceExecutorZenvalorLib
    {
        public static readonly ResourceExecutorZenvalorLib Instance = new ResourceExecutorZenvalorLib();

        public void DownloadDirectly(ParseData data, out string requestStatus, out byte[] responseData, out int responseStatusCode, out bool getRedirect, out string responseContentType, out string responseErMessage, bool needThread, bool needDoEvents, Func<bool> checkFunc, bool useLegacyMultipartHandler)
        {
            requestStatus = string.Empty;
            responseData = null;
            responseStatusCode = 0;
            getRedirect = false;
            responseContentType = null;
            responseErMessage = string.Empty;

            var uri = new Uri(data.TargetAddress);
            // Getting the client is outside the try, so a failure here reaches the caller as an
            // exception rather than as responseErMessage.
            var connection = HttpConnectionPoolZenvalorLib.Instance.GetHttp(data);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, uri);
                var headers = ExecutorCommon.RequestHeaders(data, uri);
                // Headers are added without validation, so values go out as built.
                foreach (var h in headers)
                    request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                ExecutorCommon.NotifyRequest(data, uri, headers);
                // Result blocks until the response arrives. A failed send surfaces as an exception
                // and lands in the catch.
                using (var response = connection.HttpClient.SendAsync(request).Result)
                {
                    responseStatusCode = (int)response.StatusCode;
                    requestStatus = "HTTP/" + response.Version + " " + responseStatusCode + " " + response.ReasonPhrase;
                    // A 3xx counts as a redirect only when it carries a Location header.
                    getRedirect = responseStatusCode >= 300 && responseStatusCode < 400 && response.Headers.Location != null;
                    responseData = response.Content.ReadAsByteArrayAsync().Result;
                    responseContentType = response.Content.Headers.ContentType?.ToString();
                    // Response headers and content headers are joined, so Content-Type and
                    // Set-Cookie both reach SaveCookies and NotifyResponse, one pair per value.
                    var responseHeaders = response.Headers.Concat(response.Content.Headers)
                        .SelectMany(h => h.Value.Select(v => new KeyValuePair<string, string>(h.Key, v))).ToList();
                    ExecutorCommon.SaveCookies(data, uri, responseHeaders);
                    ExecutorCommon.NotifyResponse(data, uri, responseStatusCode, responseHeaders);
                }
                // The client goes back only after its response has been fully read and disposed.
                HttpConnectionPoolZenvalorLib.Instance.ReturnHttp(connection, data);
            }
            catch (Exception ex)
            {
                // A client that failed is not handed out again; the pool only forgets it, so it is disposed here.
                responseErMessage = ExecutorCommon.ErrorText(ex);
                HttpConnectionPoolZenvalorLib.Instance.RemoveBrokenHttp(connection);
                connection.HttpClient.Dispose();
                connection.ProxyHandler?.Dispose();
            }
        }
    }
}
