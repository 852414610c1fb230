// Stand-in for the bogdanfinn/tls-client shared library's exported `request` function: takes the request JSON
// (requestUrl, requestMethod, requestBody, headers, proxyUrl, timeoutMilliseconds, followRedirects, isByteResponse,
// sessionId) and answers the response JSON (id, sessionId, status, target, body, headers, cookies, usedProtocol), with
// status 0 and the error text as body on failure. The request is done with System.Net.Http, so no TLS fingerprint is
// imitated, and only http:// proxies are supported.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TlsClient
{
	public static class TlsClientLibrary
	{
		public static string Request(string requestJson)
		{
			// Request fields other than those listed above, such as tlsClientIdentifier or
			// headerOrder, are ignored here, while the real library acts on them.
			var request = JObject.Parse(requestJson);
			var result = new JObject { ["id"] = Guid.NewGuid().ToString(), ["sessionId"] = (string)request["sessionId"] };
			try
			{
				// UseCookies is off and nothing is kept per sessionId, so no cookie carries over
				// between calls, unlike the real library, which holds a cookie jar for each
				// session.
				var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = (bool?)request["followRedirects"] ?? false };
				var proxy = (string)request["proxyUrl"];
				if (!string.IsNullOrEmpty(proxy))
				{
					var proxyUri = new Uri(proxy);
					if (proxyUri.Scheme != Uri.UriSchemeHttp) throw new NotSupportedException("The tls-client stand-in supports only http:// proxies");
					handler.Proxy = new FixedProxy(new Uri("http://" + proxyUri.Host + ":" + proxyUri.Port));
					if (proxyUri.UserInfo.Length > 0)
					{
						var login = proxyUri.UserInfo.Split(new[] { ':' }, 2).Select(Uri.UnescapeDataString).ToArray();
						handler.Proxy.Credentials = new NetworkCredential(login[0], login.Length > 1 ? login[1] : "");
					}
				}
				var timeout = (int?)request["timeoutMilliseconds"] ?? 0;
				using (var client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromMilliseconds(timeout) : TimeSpan.FromSeconds(30) })
				{
					var message = new HttpRequestMessage(new HttpMethod((string)request["requestMethod"] ?? "GET"), (string)request["requestUrl"]);
					if (request["requestBody"] != null && request["requestBody"].Type == JTokenType.String)
						message.Content = new StringContent((string)request["requestBody"]);
					foreach (var h in (request["headers"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
						if (!message.Headers.TryAddWithoutValidation(h.Name, (string)h.Value))
							message.Content?.Headers.TryAddWithoutValidation(h.Name, (string)h.Value);
					using (var response = client.SendAsync(message).Result)
					{
						var body = response.Content.ReadAsByteArrayAsync().Result;
						var headers = response.Headers.Concat(response.Content.Headers).GroupBy(h => h.Key)
							.ToDictionary(g => g.Key, g => g.SelectMany(h => h.Value).ToArray());
						var cookies = new JObject();
						foreach (var c in headers.Where(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)).SelectMany(h => h.Value))
						{
							var pair = c.Split(';')[0].Split(new[] { '=' }, 2);
							if (pair.Length == 2) cookies[pair[0].Trim()] = pair[1].Trim();
						}
						result["status"] = (int)response.StatusCode;
						result["target"] = response.RequestMessage.RequestUri.ToString();
						result["usedProtocol"] = "HTTP/" + response.Version;
						result["headers"] = JObject.FromObject(headers);
						result["cookies"] = cookies;
						result["body"] = (bool?)request["isByteResponse"] == true
							? "data:" + (response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream") + ";base64," + Convert.ToBase64String(body)
							: Encoding.UTF8.GetString(body);
					}
				}
			}
			catch (Exception ex)
			{
				result["status"] = 0;
				result["body"] = (ex is AggregateException ? ex.InnerException : ex).Message;
			}
			return result.ToString(Formatting.None);
		}
	}

	/// <summary>A proxy used for every address, loopback included (WebProxy always bypasses loopback).</summary>
	internal sealed class FixedProxy : IWebProxy
	{
		private readonly Uri address;
		public FixedProxy(Uri address) { this.address = address; }
		public ICredentials Credentials { get; set; }
		public Uri GetProxy(Uri destination) => address;
		public bool IsBypassed(Uri host) => false;
	}
}
