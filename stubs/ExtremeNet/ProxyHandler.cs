// Stand-in for Extreme.Net's ProxyHandler: an HttpClientHandler that sends each request over a connection opened by
// its ProxyClient (HTTP/1.1, one connection per request, TLS for https).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Extreme.Net
{
	public class ProxyHandler : HttpClientHandler
	{
		private readonly ProxyClient proxyClient;

		public ProxyHandler(ProxyClient proxyClient)
		{
			this.proxyClient = proxyClient ?? throw new ArgumentNullException(nameof(proxyClient));
		}

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			return Task.Run(() => Send(request, cancellationToken), cancellationToken);
		}

		private HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var uri = request.RequestUri;
			using (var tcp = proxyClient.CreateConnection(uri.Host, uri.Port))
			using (cancellationToken.Register(tcp.Close))
			{
				Stream stream = tcp.GetStream();
				if (uri.Scheme == Uri.UriSchemeHttps)
				{
					var ssl = new SslStream(stream, false);
					ssl.AuthenticateAsClient(uri.Host);
					stream = ssl;
				}
				var body = request.Content?.ReadAsByteArrayAsync().Result;
				var head = new StringBuilder(request.Method + " " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\n");
				var headers = request.Content == null ? request.Headers : request.Headers.Concat(request.Content.Headers);
				foreach (var h in headers.Where(h => !h.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase)))
					head.Append(h.Key + ": " + string.Join(", ", h.Value) + "\r\n");
				if (body != null && request.Content.Headers.ContentLength == null)
					head.Append("Content-Length: " + body.Length + "\r\n");
				head.Append("Connection: close\r\n\r\n");
				var bytes = Encoding.ASCII.GetBytes(head.ToString());
				stream.Write(bytes, 0, bytes.Length);
				if (body != null) stream.Write(body, 0, body.Length);
				stream.Flush();
				return ReadResponse(new BufferedStream(stream), request);
			}
		}

		private static HttpResponseMessage ReadResponse(Stream input, HttpRequestMessage request)
		{
			var status = ReadLine(input).Split(new[] { ' ' }, 3);
			var response = new HttpResponseMessage((HttpStatusCode)int.Parse(status[1], CultureInfo.InvariantCulture))
			{
				Version = Version.Parse(status[0].Substring(5)),
				ReasonPhrase = status.Length > 2 ? status[2] : "",
				RequestMessage = request,
			};
			var headers = new System.Collections.Generic.List<string[]>();
			for (string line; (line = ReadLine(input)).Length > 0;)
			{
				int colon = line.IndexOf(':');
				if (colon > 0) headers.Add(new[] { line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim() });
			}
			string Header(string name) => headers.Where(h => h[0].Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h[1]).FirstOrDefault();
			var code = (int)response.StatusCode;
			var content = new MemoryStream();
			if (request.Method == HttpMethod.Head || code == 204 || code == 304 || code < 200) { }
			else if ((Header("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
				for (int size; (size = int.Parse(ReadLine(input).Split(';')[0].Trim(), NumberStyles.HexNumber)) > 0; ReadLine(input))
					Copy(input, content, size);
			else if (Header("Content-Length") != null)
				Copy(input, content, long.Parse(Header("Content-Length"), CultureInfo.InvariantCulture));
			else
				input.CopyTo(content);
			response.Content = new ByteArrayContent(content.ToArray());
			foreach (var h in headers.Where(h => !h[0].Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)))
				if (!response.Headers.TryAddWithoutValidation(h[0], h[1]))
					response.Content.Headers.TryAddWithoutValidation(h[0], h[1]);
			return response;
		}

		private static string ReadLine(Stream input)
		{
			var line = new StringBuilder();
			for (int b; (b = input.ReadByte()) != '\n';)
			{
				if (b < 0) throw new IOException("The connection closed before the response was complete");
				if (b != '\r') line.Append((char)b);
			}
			return line.ToString();
		}

		private static void Copy(Stream input, Stream output, long count)
		{
			var buffer = new byte[81920];
			for (int n; count > 0; count -= n)
			{
				if ((n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) == 0)
					throw new IOException("The connection closed before the response was complete");
				output.Write(buffer, 0, n);
			}
		}
	}
}
