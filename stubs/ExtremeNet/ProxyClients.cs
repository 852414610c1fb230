// Stand-in for Extreme.Net's ProxyClient family (direct, HTTP CONNECT, SOCKS4, SOCKS5): opens a TCP connection to a
// target host through the proxy. Only the members the HTTP executor calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Extreme.Net
{
	public abstract class ProxyClient
	{
		protected ProxyClient(string host, int port)
		{
			Host = host;
			Port = port;
		}

		public string Host { get; }
		public int Port { get; }
		public string Username { get; set; }
		public string Password { get; set; }
		/// <summary>Milliseconds; 0 or less waits without limit.</summary>
		public int ConnectTimeout { get; set; } = 60000;
		/// <summary>Milliseconds; 0 or less waits without limit.</summary>
		public int ReadWriteTimeout { get; set; } = 60000;

		/// <summary>A connection to <paramref name="destinationHost"/> through this proxy.</summary>
		public TcpClient CreateConnection(string destinationHost, int destinationPort)
		{
			var client = new TcpClient();
			try
			{
				var host = Host ?? destinationHost;
				var port = Host != null ? Port : destinationPort;
				var connect = client.ConnectAsync(host, port);
				if (!connect.Wait(ConnectTimeout > 0 ? ConnectTimeout : -1))
					throw new IOException("Connection to " + host + ":" + port + " timed out");
				if (ReadWriteTimeout > 0) client.ReceiveTimeout = client.SendTimeout = ReadWriteTimeout;
				Handshake(client.GetStream(), destinationHost, destinationPort);
				return client;
			}
			catch (AggregateException ex)
			{
				client.Close();
				// This stub reports every proxy failure as IOException, whereas Extreme.Net's
				// proxy clients throw their own ProxyException.
				throw new IOException(ex.InnerException.Message, ex.InnerException);
			}
			catch
			{
				client.Close();
				throw;
			}
		}

		/// <summary>Asks the proxy for a tunnel to the destination over <paramref name="stream"/>.</summary>
		protected abstract void Handshake(NetworkStream stream, string destinationHost, int destinationPort);

		protected static byte[] ReadExactly(Stream stream, int count)
		{
			var buffer = new byte[count];
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(buffer, read, count - read)) == 0) throw new IOException("The proxy closed the connection");
			return buffer;
		}

		protected static byte[] PortBytes(int port) => new[] { (byte)(port >> 8), (byte)port };
	}

	/// <summary>A direct connection.</summary>
	public sealed class NoProxyClient : ProxyClient
	{
		public NoProxyClient() : base(null, 0) { }

		protected override void Handshake(NetworkStream stream, string destinationHost, int destinationPort) { }
	}

	public sealed class HttpProxyClient : ProxyClient
	{
		public HttpProxyClient(string host, int port) : base(host, port) { }

		protected override void Handshake(NetworkStream stream, string destinationHost, int destinationPort)
		{
			var target = destinationHost + ":" + destinationPort;
			var request = "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n";
			if (!string.IsNullOrEmpty(Username))
				request += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password)) + "\r\n";
			var bytes = Encoding.ASCII.GetBytes(request + "\r\n");
			stream.Write(bytes, 0, bytes.Length);
			// The reply's header block ends with an empty line; only its status code matters.
			var reply = new StringBuilder();
			while (!reply.ToString().EndsWith("\r\n\r\n"))
				reply.Append((char)ReadExactly(stream, 1)[0]);
			var status = reply.ToString().Split(' ');
			if (status.Length < 2 || status[1] != "200")
				throw new IOException("The HTTP proxy refused the tunnel: " + reply.ToString().Split('\r')[0]);
		}
	}

	public sealed class Socks4ProxyClient : ProxyClient
	{
		public Socks4ProxyClient(string host, int port) : base(host, port) { }

		protected override void Handshake(NetworkStream stream, string destinationHost, int destinationPort)
		{
			var ip = Dns.GetHostAddresses(destinationHost).First(a => a.AddressFamily == AddressFamily.InterNetwork);
			var request = new byte[] { 4, 1 }.Concat(PortBytes(destinationPort)).Concat(ip.GetAddressBytes())
				.Concat(Encoding.ASCII.GetBytes(Username ?? "")).Concat(new byte[] { 0 }).ToArray();
			stream.Write(request, 0, request.Length);
			var reply = ReadExactly(stream, 8);
			if (reply[1] != 0x5A) throw new IOException("The SOCKS4 proxy refused the connection (code " + reply[1] + ")");
		}
	}

	public sealed class Socks5ProxyClient : ProxyClient
	{
		public Socks5ProxyClient(string host, int port) : base(host, port) { }

		protected override void Handshake(NetworkStream stream, string destinationHost, int destinationPort)
		{
			bool auth = !string.IsNullOrEmpty(Username);
			var greeting = auth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 };
			stream.Write(greeting, 0, greeting.Length);
			var method = ReadExactly(stream, 2)[1];
			if (method == 2 && auth)
			{
				byte[] user = Encoding.UTF8.GetBytes(Username), pass = Encoding.UTF8.GetBytes(Password ?? "");
				var login = new byte[] { 1, (byte)user.Length }.Concat(user).Concat(new[] { (byte)pass.Length }).Concat(pass).ToArray();
				stream.Write(login, 0, login.Length);
				if (ReadExactly(stream, 2)[1] != 0) throw new IOException("The SOCKS5 proxy refused the login");
			}
			else if (method != 0)
				throw new IOException("The SOCKS5 proxy accepts none of the offered authentication methods");
			var host = Encoding.ASCII.GetBytes(destinationHost);
			var request = new byte[] { 5, 1, 0, 3, (byte)host.Length }.Concat(host).Concat(PortBytes(destinationPort)).ToArray();
			stream.Write(request, 0, request.Length);
			var reply = ReadExactly(stream, 4);
			if (reply[1] != 0) throw new IOException("The SOCKS5 proxy refused the connection (code " + reply[1] + ")");
			// Skip the bound address (IPv4, domain or IPv6) and port.
			int length = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadExactly(stream, 1)[0];
			ReadExactly(stream, length + 2);
		}
	}
}
