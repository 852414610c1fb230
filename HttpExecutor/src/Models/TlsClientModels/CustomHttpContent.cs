/*
 * Holds an HTTP response body as bytes together with its content-* headers. When asked, the
 * constructor decodes the string body as Base64 and accepts an optional data URL prefix; otherwise
 * it encodes the body as UTF-8. ReadAsByteArrayAsync then hands back those stored bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace HttpExecutor.Models.TlsClientModels
{
    public sealed class CustomHttpContent
    {
        private readonly CustomHttpHeaders _headers;
        private readonly byte[] _body;

        public CustomHttpContent(
            string body,
            Dictionary<string, string[]> headers,
            bool isBase64 = false)
        {
            if (body != null)
            {
                if (isBase64)
                {
                    try
                    {
                        string payload = body;
                        // For a body such as data:image/png;base64, followed by the payload,
                        // everything up to and including the first comma is dropped before
                        // decoding.
                        if (payload.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        {
                            int comma = body.IndexOf(',');
                            if (comma >= 0)
                            {
                                payload = body.Substring(comma + 1);
                            }
                        }
                        _body = Convert.FromBase64String(payload);
                    }
                    catch
                    {
                        // If decoding fails, the whole original body, data prefix included, is
                        // stored as UTF-8 text.
                        _body = Encoding.UTF8.GetBytes(body);
                    }
                }
                else
                {
                    _body = Encoding.UTF8.GetBytes(body);
                }
            }
            else
            {
                // A null body gives an empty array, so the content is never null.
                _body = Array.Empty<byte>();
            }

            // Only headers whose names start with content-, in any letter case, are kept:
            // Content-Type stays and Set-Cookie is dropped. Null headers end up as an empty
            // collection.
            _headers = new CustomHttpHeaders(headers?
                .Where(kvp => kvp.Key.StartsWith("content-", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(a => a.Key, a => a.Value));
        }

        public CustomHttpHeaders Headers => _headers;
        public Task<byte[]> ReadAsByteArrayAsync()
        {
            return Task.FromResult(_body);
        }
    }
}
