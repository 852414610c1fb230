using System;
using System.Collections.Generic;
using System.Linq;
using CyneRex.EventArguments.TrafficMonitor;
using Global.Browser;
using NLog;

namespace HttpExecutor
{
    /// <summary>What the three engines share: the traffic-monitor events and the cookies of a request.</summary>
    internal static class ExecutorCommon
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>A failed event delivery is logged, never fails the request.</summary>
        internal static void NotifyRequest(ParseData data, Uri uri, IEnumerable<KeyValuePair<string, string>> headers)
        {
            try
            {
                HttpExecutorWorker.Instance.InvokeRequestNotify(new RequestNotifyEventArgs
                {
                    ThreadId = data.ThreadId, Method = "GET", Url = uri.ToString(), Headers = Join(headers),
                }, data);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "OnRequestNotify");
            }
        }

        internal static void NotifyResponse(ParseData data, Uri uri, int statusCode, IEnumerable<KeyValuePair<string, string>> headers)
        {
            try
            {
                HttpExecutorWorker.Instance.InvokeResponsetNotify(new ResponseNotifyEventArgs
                {
                    ThreadId = data.ThreadId, Url = uri.ToString(), StatusCode = statusCode, Headers = Join(headers),
                }, data);
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "OnResponseNotify");
            }
        }

        /// <summary>The request headers every engine sends: the user agent and the container's cookies for the target.</summary>
        internal static List<KeyValuePair<string, string>> RequestHeaders(ParseData data, Uri uri)
        {
            var headers = new List<KeyValuePair<string, string>>();
            if (!string.IsNullOrEmpty(data.UserAgent))
                headers.Add(new KeyValuePair<string, string>("User-Agent", data.UserAgent));
            var cookie = data.CookieContainer?.GetCookieHeader(uri);
            if (!string.IsNullOrEmpty(cookie))
                headers.Add(new KeyValuePair<string, string>("Cookie", cookie));
            return headers;
        }

        /// <summary>Stores the response's Set-Cookie headers in the request's container.</summary>
        internal static void SaveCookies(ParseData data, Uri uri, IEnumerable<KeyValuePair<string, string>> responseHeaders)
        {
            foreach (var h in responseHeaders.Where(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
                data.CookieContainer?.SetCookies(uri, h.Value);
        }

        internal static string ErrorText(Exception ex) => (ex is AggregateException a ? a.GetBaseException() : ex).Message;

        private static string Join(IEnumerable<KeyValuePair<string, string>> headers) =>
            string.Join("\r\n", headers.Select(h => h.Key + ": " + h.Value));
    }
}
