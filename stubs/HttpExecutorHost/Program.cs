// Stand-in for the main process of the HTTP executor: hosts IHttpExecutorHost on net.tcp at 127.0.0.1, starts one
// worker (HttpExecutor.exe) with this process's id, its address and worker id 1, prints what the worker sends, and
// exits after the worker has connected back (the worker then ends by itself).
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using CyneRex.EventArguments.TrafficMonitor;
using CyneRex.InterfacesLibrary;

namespace HttpExecutorHost
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public sealed class MainProcessHost : IHttpExecutorHost
	{
		public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();

		public void ConnectToWorker(string workerAddress)
		{
			Console.WriteLine("ConnectToWorker " + workerAddress);
			Connected.Set();
		}

		public void SetResult(Guid guid, string requestStatus, byte[] data, int statusCode, bool redirect, string contentType, string errorMessage, byte[] cookies) =>
			Console.WriteLine("SetResult " + guid + " " + statusCode + " " + requestStatus + " " + contentType + " " + errorMessage);

		public void OnRequestNotify(RequestNotifyEventArgs e) => Console.WriteLine("Request " + e.Method + " " + e.Url);

		public void OnResponseNotify(ResponseNotifyEventArgs e) => Console.WriteLine("Response " + e.StatusCode + " " + e.Url);
	}

	internal static class Program
	{
		/// <summary>Argument: the port to listen on (default 6120).</summary>
		private static int Main(string[] args)
		{
			var address = "net.tcp://127.0.0.1:" + (args.Length > 0 ? args[0] : "6120") + "/httpExecutorHost";
			var instance = new MainProcessHost();
			using (var host = new ServiceHost(instance))
			{
				host.AddServiceEndpoint(typeof(IHttpExecutorHost), new NetTcpBinding(SecurityMode.None), address);
				host.Open();
				var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HttpExecutor.exe");
				var mono = Type.GetType("Mono.Runtime") != null;
				var workerArgs = Process.GetCurrentProcess().Id + " " + address + " 1";
				var worker = Process.Start(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + workerArgs : workerArgs);
				Console.WriteLine("Started worker " + worker.Id + ": " + workerArgs);
				if (!instance.Connected.Wait(TimeSpan.FromSeconds(30)))
				{
					Console.WriteLine("The worker did not connect back");
					return 1;
				}
				// Lets the reply to ConnectToWorker go out before the host closes.
				Thread.Sleep(1000);
			}
			return 0;
		}
	}
}
