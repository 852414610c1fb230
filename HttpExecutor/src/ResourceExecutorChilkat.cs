/*
 * Runs a GET through a per-thread Chilkat HTTP object and returns the result through out
 * parameters. DownloadDirectly gets the object for data.ThreadId from HttpConnectionPoolChilkat.
 * Under a lock on that object it rewrites the proxy, timeout, user agent and Cookie settings for
 * this request, because the object keeps whatever the previous request left on it. Header
 * building, cookie saving and the request and response notifications go through ExecutorCommon.
 * CloseConnectionsForCurrentThread drops a thread's object and closes its connections, so the next
 * GetHttp for that id creates a fresh one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using CyneRex.InterfacesLibrary.Enums.Http;
using Global.Browser;

namespace HttpExecutor
{
    /// <summary>The CHILKAT engine: a GET with the Chilkat HTTP object of the request's thread.</summary>
    public sealed class ResourceExecutorChilkat
    {
        public static readonly ResourceExecutorChilkat Instance = new ResourceExecutorChilkat();

        public void DownloadDirectly(ParseData data, out string requestStatus, out byte[] responseData, out int responseStatusCode, out bool getRedirect, out string responseContentType, out string responseErMessage, bool needThread, bool needDoEvents, Func<bool> checkFunc, bool useLegacyMultipartHandler)
        {
            // Every output gets a defined value first, so an early return after a failed request
            // leaves status code 0, no body and only the error text filled in.
            requestStatus = string.Empty;
            responseData = null;
            responseStatusCode = 0;
            getRedirect = false;
            responseContentType = null;
            responseErMessage = string.Empty;

            // A TargetAddress that is not an absolute URI throws here, before the pool is touched.
            var uri = new Uri(data.TargetAddress);
            var http = HttpConnectionPoolChilkat.Instance.GetHttp(data.ThreadId);
            // One Chilkat object per thread: its settings are set per request, so requests of a thread take turns.
            lock (http)
            {
                // Any proxy protocol other than HTTP is treated as SOCKS. At most one of socks and
                // httpProxy is true, and both are false when there is no proxy address.
                bool socks = !string.IsNullOrEmpty(data.ProxyAddress) && data.ProxyProtocol != ProxyProtocolV4.HTTP;
                bool httpProxy = !string.IsNullOrEmpty(data.ProxyAddress) && data.ProxyProtocol == ProxyProtocolV4.HTTP;
                // Both proxy kinds are written on every request, with the unused one cleared to ""
                // and 0. A SOCKS5 request that follows an HTTP-proxy request on the same thread
                // thus gets ProxyDomain "" and ProxyPort 0 instead of the old proxy.
                http.ProxyDomain = httpProxy ? data.ProxyAddress : "";
                http.ProxyPort = httpProxy ? data.ProxyPort : 0;
                http.ProxyLogin = httpProxy ? data.ProxyLogin ?? "" : "";
                http.ProxyPassword = httpProxy ? data.ProxyPassword ?? "" : "";
                http.SocksHostname = socks ? data.ProxyAddress : "";
                http.SocksPort = socks ? data.ProxyPort : 0;
                // Only SOCKS4 gives version 4; every other protocol, including HTTP and no proxy,
                // gives 5.
                http.SocksVersion = data.ProxyProtocol == ProxyProtocolV4.SOCKS4 ? 4 : 5;
                http.SocksUsername = socks ? data.ProxyLogin ?? "" : "";
                http.SocksPassword = socks ? data.ProxyPassword ?? "" : "";
                // Timeout is in milliseconds and these properties are in seconds. The division
                // rounds down and Max keeps at least 1, so 2500 gives 2 and 400 gives 1. A Timeout
                // of 0 or less leaves the values from this thread's previous request in place.
                if (data.Timeout > 0)
                    http.ConnectTimeout = http.ReadTimeout = Math.Max(1, data.Timeout / 1000);
                // Redirects are not followed; the caller learns of them through getRedirect.
                http.FollowRedirects = false;
                var headers = ExecutorCommon.RequestHeaders(data, uri);
                // A null UserAgent becomes "", so the previous request's agent does not carry
                // over.
                http.UserAgent = data.UserAgent ?? "";
                // Only the Cookie entries of the built headers are set on the object. The previous
                // request's Cookie is removed first, so a request without cookies sends none.
                http.RemoveRequestHeader("Cookie");
                foreach (var h in headers.Where(h => h.Key == "Cookie"))
                    http.SetRequestHeader(h.Key, h.Value);
                ExecutorCommon.NotifyRequest(data, uri, headers);

                // QuickGetObj gives null on failure. LastErrorText is read while the lock is still
                // held, so another request on this thread cannot overwrite it first.
                var response = http.QuickGetObj(uri.ToString());
                if (response == null)
                {
                    responseErMessage = http.LastErrorText;
                    return;
                }
                responseStatusCode = response.StatusCode;
                requestStatus = response.StatusLine;
                // A 3xx counts as a redirect only when it carries a Location header, so a 304
                // without one gives false.
                getRedirect = responseStatusCode >= 300 && responseStatusCode < 400 && response.GetHeaderField("Location") != null;
                responseData = response.Body;
                responseContentType = response.GetHeaderField("Content-Type");
                // Headers are copied by index into name/value pairs, so repeated headers such as
                // several Set-Cookie lines stay separate for SaveCookies.
                var responseHeaders = Enumerable.Range(0, response.NumHeaderFields)
                    .Select(i => new KeyValuePair<string, string>(response.GetHeaderName(i), response.GetHeaderValue(i))).ToList();
                ExecutorCommon.SaveCookies(data, uri, responseHeaders);
                ExecutorCommon.NotifyResponse(data, uri, responseStatusCode, responseHeaders);
            }
        }
    }

    /// <summary>The Chilkat HTTP objects, one per thread; Chilkat keeps each object's connections open between requests.</summary>
    public sealed class HttpConnectionPoolChilkat
    {
        public static readonly HttpConnectionPoolChilkat Instance = new HttpConnectionPoolChilkat();

        /// <summary>
        /// Keyed by ThreadId. An object stays here until CloseConnectionsForCurrentThread removes
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<int, Chilkat.Http> connections = new ConcurrentDictionary<int, Chilkat.Http>();

        /// <summary>
        /// Under a race, GetOrAdd may run the factory more than once, but only one object is stored
        /// and every caller gets that one.
        /// </summary>
        public Chilkat.Http GetHttp(int threadId) => connections.GetOrAdd(threadId, _ => new Chilkat.Http());

        public void CloseConnectionsForCurrentThread(int threadId)
        {
            // The object leaves the dictionary first, so new requests get a fresh one. The lock
            // then waits for a request still running on the old object before its connections
            // close.
            if (connections.TryRemove(threadId, out var http))
                lock (http)
                    http.CloseAllConnections();
        }
    }
}
