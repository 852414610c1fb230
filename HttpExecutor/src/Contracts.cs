using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using CyneRex.EventArguments.TrafficMonitor;
using Global.Browser;

namespace CyneRex.InterfacesLibrary
{
    /// <summary>What the main process calls on a worker.</summary>
    [ServiceContract]
    public interface IHttpExecutorWorker
    {
        /// <summary>Liveness check; does nothing.</summary>
        [OperationContract] void IsAlive();
        /// <summary>The worker id, and whether the worker has passed its task limit.</summary>
        [OperationContract] (uint, bool) GetStatus();
        /// <summary>Starts the request and returns the worker id; the result comes through <see cref="IHttpExecutorHost.SetResult"/>.</summary>
        [OperationContract] uint DownloadDirectly(ParseData data, Guid guid, bool needThread = false, bool needDoEvents = false, Func<bool> checkFunc = null, bool useLegacyMultipartHandler = true);
        [OperationContract] void EnablePool(int threadId);
        [OperationContract] void ClosePool(int threadId);
        /// <summary>Called by the engines inside the worker, not over the channel.</summary>
        void InvokeRequestNotify(RequestNotifyEventArgs e, ParseData data);
        /// <summary>Called by the engines inside the worker, not over the channel.</summary>
        void InvokeResponsetNotify(ResponseNotifyEventArgs e, ParseData data);
    }

    /// <summary>What a worker calls on the main process.</summary>
    [ServiceContract]
    public interface IHttpExecutorHost
    {
        /// <summary>A started worker announces the address of its own host.</summary>
        [OperationContract] void ConnectToWorker(string workerAddress);
        /// <summary>The result of the request started with <paramref name="guid"/>; <paramref name="cookies"/> is the
        /// exported cookie container (null after a failure).</summary>
        [OperationContract] void SetResult(Guid guid, string requestStatus, byte[] data, int statusCode, bool redirect, string contentType, string errorMessage, byte[] cookies);
        [OperationContract] void OnRequestNotify(RequestNotifyEventArgs e);
        [OperationContract] void OnResponseNotify(ResponseNotifyEventArgs e);
    }
}

namespace CyneRex.EventArguments.TrafficMonitor
{
    /// <summary>A request about to be sent, for the traffic monitor.</summary>
    [DataContract]
    public class RequestNotifyEventArgs : EventArgs
    {
        [DataMember] public int ThreadId { get; set; }
        [DataMember] public string Method { get; set; }
        [DataMember] public string Url { get; set; }
        [DataMember] public string Headers { get; set; }
    }

    /// <summary>A response received, for the traffic monitor.</summary>
    [DataContract]
    public class ResponseNotifyEventArgs : EventArgs
    {
        [DataMember] public int ThreadId { get; set; }
        [DataMember] public string Url { get; set; }
        [DataMember] public int StatusCode { get; set; }
        [DataMember] public string Headers { get; set; }
    }
}

// Namespaces the worker imports that hold nothing it uses.
namespace Global.Http { }
namespace Global.ZExceptions { }
namespace CyneRex.InterfacesLibrary.ProjectModel.Enums { }
namespace CyneRex.InterfacesLibrary.Templates.ArchiveManager { }
