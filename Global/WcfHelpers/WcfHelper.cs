using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Global.WcfHelpers
{
	/// <summary>Marks a class served by a WCF host.</summary>
	public interface IWcfService
	{
	}

	/// <summary>What <see cref="WcfHelper.CreateHost"/> opens: a service object or type at base addresses, one endpoint per relative address.</summary>
	public class HostInfo
	{
		public Uri[] HostAdresses { get; set; }
		public Type HostType { get; set; }
		/// <summary>Singleton service object; when null the host creates <see cref="HostType"/> instances.</summary>
		public object HostObj { get; set; }
		public string[] EndPointAdresses { get; set; }
		public Type EndPointType { get; set; }
		public TimeSpan CloseTimeout { get; set; } = TimeSpan.FromMinutes(1);
		public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);
		public TimeSpan SendTimeout { get; set; } = TimeSpan.FromMinutes(1);
		/// <summary>Largest message in bytes; 0 keeps the binding's default.</summary>
		public int OverrideBufferSize { get; set; }
	}

	/// <summary>What <see cref="WcfHelper.CreateChannel{T}"/> connects to.</summary>
	public class ChannelInfo
	{
		public string EndPointAdress { get; set; }
		public int ConnectTriesCount { get; set; } = 1;
		public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);
		public TimeSpan SendTimeout { get; set; } = TimeSpan.FromMinutes(1);
		public TimeSpan OperationTimeout { get; set; } = TimeSpan.FromMinutes(1);
		public int MaxConnections { get; set; } = 10;
	}

	/// <summary>Holds a client channel and opens a new one when the current one has faulted or closed.</summary>
	public sealed class WcfKeeper<T> where T : class
	{
		private readonly ChannelFactory<T> factory;
		private readonly TimeSpan operationTimeout;
		private readonly object sync = new object();
		private T channel;

		internal WcfKeeper(ChannelFactory<T> factory, TimeSpan operationTimeout)
		{
			this.factory = factory;
			this.operationTimeout = operationTimeout;
		}

		public T Service
		{
			get
			{
				lock (sync)
				{
					var state = channel == null ? CommunicationState.Closed : ((ICommunicationObject)channel).State;
					if (state == CommunicationState.Faulted || state == CommunicationState.Closed || state == CommunicationState.Closing)
					{
						if (channel != null) ((ICommunicationObject)channel).Abort();
						channel = factory.CreateChannel();
						((IContextChannel)channel).OperationTimeout = operationTimeout;
						((ICommunicationObject)channel).Open();
					}
					return channel;
				}
			}
		}
	}

	public static class WcfHelper
	{
		/// <summary>Opens a host for <paramref name="info"/>; false (and no host) when it cannot be opened.</summary>
		public static bool CreateHost(out ServiceHost host, HostInfo info)
		{
			host = null;
			try
			{
				var h = info.HostObj != null ? new ServiceHost(info.HostObj, info.HostAdresses) : new ServiceHost(info.HostType, info.HostAdresses);
				foreach (var baseAddress in info.HostAdresses)
					foreach (var endPoint in info.EndPointAdresses)
						h.AddServiceEndpoint(info.EndPointType, CreateBinding(baseAddress, info.CloseTimeout, info.ReceiveTimeout, info.SendTimeout, info.OverrideBufferSize, 0),
							new Uri(baseAddress.ToString().TrimEnd('/') + "/" + endPoint));
				h.Open();
				host = h;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Connects to <see cref="ChannelInfo.EndPointAdress"/>, trying up to ConnectTriesCount times half a
		/// second apart; false when no try connected.</summary>
		public static bool CreateChannel<T>(out WcfKeeper<T> channel, ChannelInfo info) where T : class
		{
			channel = null;
			try
			{
				var uri = new Uri(info.EndPointAdress);
				var binding = CreateBinding(uri, TimeSpan.FromMinutes(1), info.ReceiveTimeout, info.SendTimeout, 0, info.MaxConnections);
				var keeper = new WcfKeeper<T>(new ChannelFactory<T>(binding, new EndpointAddress(uri)), info.OperationTimeout);
				for (int i = 1; ; i++)
				{
					try
					{
						_ = keeper.Service;
						channel = keeper;
						return true;
					}
					catch (CommunicationException) when (i < info.ConnectTriesCount)
					{
						Thread.Sleep(500);
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>A binding for the address's scheme (net.pipe or net.tcp), without security.</summary>
		private static Binding CreateBinding(Uri address, TimeSpan close, TimeSpan receive, TimeSpan send, int bufferSize, int maxConnections)
		{
			Binding binding;
			switch (address.Scheme)
			{
				case "net.pipe":
					var pipe = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
					if (bufferSize > 0) { pipe.MaxReceivedMessageSize = bufferSize; pipe.MaxBufferSize = bufferSize; pipe.ReaderQuotas.MaxArrayLength = bufferSize; }
					if (maxConnections > 0) pipe.MaxConnections = maxConnections;
					binding = pipe;
					break;
				case "net.tcp":
					var tcp = new NetTcpBinding(SecurityMode.None);
					if (bufferSize > 0) { tcp.MaxReceivedMessageSize = bufferSize; tcp.MaxBufferSize = bufferSize; tcp.ReaderQuotas.MaxArrayLength = bufferSize; }
					if (maxConnections > 0) tcp.MaxConnections = maxConnections;
					binding = tcp;
					break;
				default:
					throw new NotSupportedException("Scheme " + address.Scheme + " is not supported");
			}
			binding.CloseTimeout = close;
			binding.ReceiveTimeout = receive;
			binding.SendTimeout = send;
			return binding;
		}
	}
}
