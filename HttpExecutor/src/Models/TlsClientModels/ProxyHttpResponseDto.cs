/*
 * Mutable holder of response fields, in which each property reads and writes its own backing
 * field. CustomHttpResponse reads its Status, UsedProtocol, Headers, Body and Cookies.
 */
using System.Collections.Generic;

namespace HttpExecutor.Models.TlsClientModels
{
    public sealed class ProxyHttpResponseDto
    {
        /// <summary>
        /// One header name can carry several values.
        /// </summary>
        private Dictionary<string, string[]> headers;
        private Dictionary<string, string> cookies;
        private string id;
        private string body;
        private string sessionId;
        private string target;
        /// <summary>
        /// Must be in the form http/ plus a version, e.g. http/2, for CustomHttpResponse to map it;
        /// other text maps to HTTP 1.1.
        /// </summary>
        private string usedProtocol;

        /// <summary>
        /// Stays 0 when it is never set.
        /// </summary>
        private int status;

        public Dictionary<string, string[]> Headers { get => headers; set => headers = value; }
        public Dictionary<string, string> Cookies { get => cookies; set => cookies = value; }
        public string Id { get => id; set => id = value; }
        public string Body { get => body; set => body = value; }
        public string SessionId { get => sessionId; set => sessionId = value; }
        public string Target { get => target; set => target = value; }
        public string UsedProtocol { get => usedProtocol; set => usedProtocol = value; }
        public int Status { get => status; set => status = value; }
    }
}
