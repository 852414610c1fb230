/*
 * Builds a response object from a ProxyHttpResponseDto: status code, protocol version, all
 * headers, the body as CustomHttpContent and the cookie map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace HttpExecutor.Models.TlsClientModels
{
    public sealed class CustomHttpResponse
    {
        private readonly int _statusCode;
        private readonly string _reasonPhrase;
        private readonly Version _version;
        private readonly CustomHttpHeaders _headers;
        private readonly CustomHttpContent _content;
        private readonly Dictionary<string, string> _setCookies;

        public CustomHttpResponse(ProxyHttpResponseDto dto, bool isByteResponse = false)
        {
            _statusCode = dto.Status;
            // The DTO carries no reason phrase, so this is always empty.
            _reasonPhrase = string.Empty;
            _version = MapProtocol(dto.UsedProtocol);
            // Headers receives every header, while Content keeps only the content-* ones.
            _headers = new CustomHttpHeaders(dto.Headers);
            // isByteResponse tells the content to decode the body as Base64.
            _content = new CustomHttpContent(dto.Body, dto.Headers, isByteResponse);
            // Missing cookies become an empty map.
            _setCookies = dto.Cookies ?? new Dictionary<string, string>();
        }

        public int StatusCode => _statusCode;
        public string ReasonPhrase => _reasonPhrase;
        public Version Version => _version;
        public CustomHttpHeaders Headers => _headers;
        public CustomHttpContent Content => _content;
        public Dictionary<string, string> Cookies => _setCookies;

        private static Version MapProtocol(string protocol)
        {
            // The prefix test is case-sensitive: http/2 gives 2.0 and http/1.1 gives 1.1, but
            // HTTP/2, h2 or null fall back to 1.1.
            if (!string.IsNullOrWhiteSpace(protocol) && protocol.StartsWith("http/"))
            {
                // Version.TryParse needs a minor part, so a bare major such as "2" gets ".0".
                var number = protocol.Substring(5);
                if (Version.TryParse(number.IndexOf('.') < 0 ? number + ".0" : number, out var parsed))
                {
                    return parsed;
                }
            }

            return new Version(1, 1); // выбор HTTP1.1 при дефолтных настройках
        }
    }
}
