// Stand-in for Chilkat.Http and Chilkat.HttpResponse (Chilkat .NET library): a GET with the request headers, an HTTP
// proxy and timeouts, done with System.Net.Http. SOCKS proxies are not done by this stand-in: such a request fails
// with LastErrorText, as Chilkat reports a failed request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Chilkat
{
	public class Http
	{
		private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private HttpClient client;
		private string clientKey;

		public string UserAgent { get; set; } = "";
		public bool FollowRedirects { get; set; } = true;
		/// <summary>Seconds.</summary>
		public int ConnectTimeout { get; set; } = 30;
		/// <summary>Seconds.</summary>
		public int ReadTimeout { get; set; } = 20;
		public string ProxyDomain { get; set; } = "";
		public int ProxyPort { get; set; }
		public string ProxyLogin { get; set; } = "";
		public string ProxyPassword { get; set; } = "";
		public string SocksHostname { get; set; } = "";
		public int SocksPort { get; set; }
		public int SocksVersion { get; set; } = 4;
		public string SocksUsername { get; set; } = "";
		public string SocksPassword { get; set; } = "";
		public string LastErrorText { get; private set; } = "";

		public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

		public void RemoveRequestHeader(string name) => requestHeaders.Remove(name);

		/// <summary>GETs <paramref name="url"/>; null on failure, with the reason in <see cref="LastErrorText"/>.</summary>
		public HttpResponse QuickGetObj(string url)
		{
			LastErrorText = "";
			try
			{
				if (!string.IsNullOrEmpty(SocksHostname))
					throw new NotSupportedException("SOCKS proxies are not supported by the Chilkat stand-in");
				var request = new HttpRequestMessage(HttpMethod.Get, url);
				if (!string.IsNullOrEmpty(UserAgent)) request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
				foreach (var h in requestHeaders) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
				using (var response = Client().SendAsync(request).Result)
					return new HttpResponse(response);
			}
			catch (Exception ex)
			{
				LastErrorText = (ex is AggregateException ? ex.InnerException : ex).ToString();
				return null;
			}
		}

		public bool CloseAllConnections()
		{
			client?.Dispose();
			client = null;
			return true;
		}

		/// <summary>The client for the current settings; a new one when they changed since the last request.</summary>
		private HttpClient Client()
		{
			var key = string.Join("|", FollowRedirects, ConnectTimeout, ReadTimeout, ProxyDomain, ProxyPort, ProxyLogin, ProxyPassword);
			if (client != null && key == clientKey) return client;
			CloseAllConnections();
			var handler = new HttpClientHandler { AllowAutoRedirect = FollowRedirects, UseCookies = false };
			if (!string.IsNullOrEmpty(ProxyDomain))
			{
				handler.Proxy = new FixedProxy(new Uri("http://" + ProxyDomain + ":" + ProxyPort));
				if (!string.IsNullOrEmpty(ProxyLogin)) handler.Proxy.Credentials = new NetworkCredential(ProxyLogin, ProxyPassword);
				handler.UseProxy = true;
			}
			clientKey = key;
			return client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(ConnectTimeout + ReadTimeout) };
		}
	}

	public class HttpResponse
	{
		private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

		internal HttpResponse(HttpResponseMessage response)
		{
			StatusCode = (int)response.StatusCode;
			StatusLine = "HTTP/" + response.Version + " " + StatusCode + " " + response.ReasonPhrase;
			Body = response.Content.ReadAsByteArrayAsync().Result;
			foreach (var h in response.Headers.Concat(response.Content.Headers))
				foreach (var v in h.Value) headers.Add(new KeyValuePair<string, string>(h.Key, v));
		}

		public int StatusCode { get; }
		public string StatusLine { get; }
		public byte[] Body { get; }
		public int NumHeaderFields => headers.Count;
		public string GetHeaderName(int index) => headers[index].Key;
		public string GetHeaderValue(int index) => headers[index].Value;
		/// <summary>The first value of the named header, or null.</summary>
		public string GetHeaderField(string fieldName) =>
			headers.Where(h => h.Key.Equals(fieldName, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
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
