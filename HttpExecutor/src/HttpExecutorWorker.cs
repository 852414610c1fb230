/*
 * Runs as a worker process that serves HTTP download requests for a host process over WCF named
 * pipes. InitAndRunLoop opens this object as a single-instance, concurrent service, starts a
 * once-per-second watchdog loop, then opens a channel back to the host and sends it the worker's
 * own endpoint address. DownloadDirectly queues each request on the thread pool and sends it to
 * one of three client executors, chosen by ParseData.HttpClientSetting. The outcome goes back to
 * the host through SetResult under the caller's guid. Two interlocked counters are shared by the
 * requests and the watchdog, which ends the process when the host is gone, or when the worker is
 * loaded and idle.
 */
using Global.Browser;
using Global.Http;
using Global.Utilities;
using Global.ZExceptions;
using Global.WcfHelpers;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CyneRex.EventArguments.TrafficMonitor;
using CyneRex.InterfacesLibrary;
using CyneRex.InterfacesLibrary.ProjectModel;
using CyneRex.InterfacesLibrary.ProjectModel.Enums;
using CyneRex.InterfacesLibrary.Templates.ArchiveManager;
using static Global.Global;

namespace HttpExecutor
{
    /// <summary>
    /// One instance with ConcurrencyMode.Multiple means calls run at the same time on this one
    /// object, and the shared counters are changed only through Interlocked.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                  ConcurrencyMode = ConcurrencyMode.Multiple,
                  IncludeExceptionDetailInFaults = true,
                  UseSynchronizationContext = false)]
    public class HttpExecutorWorker : IHttpExecutorWorker, IWcfService
    {
        Logger logger = LogManager.GetCurrentClassLogger();
        public static HttpExecutorWorker Instance = new HttpExecutorWorker();

        ServiceHost host;
        Process hostProcess;
        WcfKeeper<IHttpExecutorHost> hostChannel;
        string hostConnectionString;

        /// <summary>
        /// Counts accepted tasks whose result has not yet been delivered to the host; the watchdog
        /// lets the process exit only while it is zero.
        /// </summary>
        long currentTaskCount;
        /// <summary>
        /// Counts accepted tasks and never goes down: after more than 100000
        /// the worker reports itself as loaded and exits once it is idle.
        /// </summary>
        long acceptedTaskCount;
        uint ourId;

        public HttpExecutorWorker()
        {
        }

        /// <summary>
        /// hostPid must name a running process, because Process.GetProcessById throws otherwise and
        /// the exception leaves this method. The returned task is the watchdog loop, which never
        /// completes normally, since the process ends through Kill.
        /// </summary>
        public Task InitAndRunLoop(int hostPid, string hostAddress, uint ourId)
        {
            this.ourId = ourId;

            ServiceHost host;

            var baseAdresses = new[]
            {
                new Uri(string.Format("net.pipe://localhost/httpWorker_{0}/{1}", hostPid, ourId)),
            };

            var hi = new HostInfo
            {
                HostAdresses = baseAdresses,
                HostType = typeof(HttpExecutorWorker),
                HostObj = this,
                EndPointAdresses = new[]
                        {
                            "executor",
                        },
                EndPointType = typeof(IHttpExecutorWorker),
                CloseTimeout = new TimeSpan(0, 20, 0),//20 минут
                ReceiveTimeout = new TimeSpan(48, 0, 0), //48 часа чтобы всегда ждал
                SendTimeout = new TimeSpan(0, 20, 0),
                OverrideBufferSize = int.MaxValue
            };
            hostConnectionString = baseAdresses.First()?.ToString() + "/" + hi.EndPointAdresses.First();

            if (WcfHelper.CreateHost(out host, hi))
            {
                this.host = host;
            }
            else
            {
                logger.Fatal("Cant create HostWcfServer");
                // The process ends here, so nothing below runs when the service host could not be
                // created.
                Process.GetCurrentProcess().Kill();
            }

            this.hostProcess = Process.GetProcessById(hostPid);
            // The loop starts before the host connection, so the host-exit check is already
            // running while ConnectToHost tries to open its channel.
            var runLoopTask = RunLoopAsync(); // Запуск цикла в фоне – не ждем

            ConnectToHost(hostAddress);

            return runLoopTask;
        }

        void ConnectToHost(string hostAddress)
        {
            var wi = new ChannelInfo
            {
                EndPointAdress = hostAddress,
                ConnectTriesCount = 6,
                ReceiveTimeout = new TimeSpan(0, 20, 0),
                SendTimeout = new TimeSpan(0, 20, 0),
                OperationTimeout = new TimeSpan(0, 1, 0),
                MaxConnections = 1000,
            };

            if (!WcfHelper.CreateChannel(out hostChannel, wi))
            {
                logger.Debug("Cant create Worker WcfChannel");
                Process.GetCurrentProcess().Kill();
            }

            try
            {
                // Registers the worker with the host. Any exception is swallowed, and the worker
                // keeps running with its own endpoint open.
                hostChannel.Service.ConnectToWorker(hostConnectionString);
            }
            catch
            {
            }
        }

        async Task RunLoopAsync()
        {
            while (true)
            {
                try
                {
                    // Ends the worker once the host has exited. An exception from HasExited goes
                    // to the catch below, which also ends the process.
                    if (hostProcess == null || hostProcess.HasExited)
                    {
                        Process.GetCurrentProcess().Kill();
                    }

                    // Example: after task 100001 is accepted, the worker exits on the first tick
                    // at which no accepted task is still waiting for delivery.
                    if ((Interlocked.Read(ref acceptedTaskCount) > 100000) && Interlocked.Read(ref currentTaskCount) == 0)
                    {
                        Process.GetCurrentProcess().Kill();
                    }
                }
                catch (Exception e)
                {
                    logger.Debug(e, "HostProcess.HasExited");
                    // Flushes so the log entry is written before Kill stops the process.
                    LogManager.Flush();
                    Process.GetCurrentProcess().Kill();
                }

                await Task.Delay(1000).ConfigureAwait(false);
            }
        }

        public void IsAlive()
        {
            // для периодического вызова из главного процесса, чтобы убедиться в наличии соединения 
        }

        /// <summary>
        /// The flag uses the same threshold as the watchdog, so the host can see a worker that will
        /// exit once it is idle.
        /// </summary>
        public (uint, bool) GetStatus() => (ourId, Interlocked.Read(ref acceptedTaskCount) > 100000); // проверка о загруженности 

        /// <summary>
        /// Returns ourId at once without waiting. The download result reaches the host later
        /// through SetResult under the same guid.
        /// </summary>
        public uint DownloadDirectly(ParseData data, Guid guid, bool needThread = false, bool needDoEvents = false, Func<bool> checkFunc = null, bool useLegacyMultipartHandler = true)
        {
            // Both counters rise before the task is queued, so the watchdog cannot see the worker
            // as idle while this request is pending.
            Interlocked.Increment(ref currentTaskCount);
            Interlocked.Increment(ref acceptedTaskCount);

            Task.Run(() =>
            {
                // These defaults reach the host if the download throws: empty status and error
                // text, null body and cookies, status code 0 and no redirect.
                string requestStatus = string.Empty;
                byte[] responseData = null;
                int responseStatusCode = 0;
                bool getRedirect = false;
                string responseContentType = null;
                string responseErMessage = string.Empty;
                byte[] cookies = null;
                try
                {
                    // Runs before dispatch, so its exceptions are caught like a download failure
                    // and reported with the defaults.
                    data.AfterTransfer();
                    switch (data.HttpClientSetting)
                    {
                        case CyneRex.InterfacesLibrary.Enums.Http.HttpClientSettings.CHILKAT:
                            ResourceExecutorChilkat.Instance.DownloadDirectly(data, out requestStatus, out responseData, out responseStatusCode, out getRedirect, out responseContentType, out responseErMessage, needThread, needDoEvents, checkFunc, useLegacyMultipartHandler);
                            break;
                        case CyneRex.InterfacesLibrary.Enums.Http.HttpClientSettings.ZENNOLIB:
                            ResourceExecutorZenvalorLib.Instance.DownloadDirectly(data, out requestStatus, out responseData, out responseStatusCode, out getRedirect, out responseContentType, out responseErMessage, needThread, needDoEvents, checkFunc, useLegacyMultipartHandler);
                            break;
                        case CyneRex.InterfacesLibrary.Enums.Http.HttpClientSettings.TLSCLIENT:
                            ResourceExecutorTlsClient.Instance.DownloadDirectly(data, out requestStatus, out responseData, out responseStatusCode, out getRedirect, out responseContentType, out responseErMessage, needThread, needDoEvents, checkFunc, useLegacyMultipartHandler);
                            break;
                        default:
                            // This is caught below and reported to the host as a result with the
                            // defaults, so the request is not lost.
                            throw new Exception("Unknown HttpClient");
                    }

                    // Cookies are exported only after a download that returned without throwing; a
                    // null container yields null.
                    cookies = data.CookieContainer?.Export();
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, $"Task {guid}");
                }
                finally
                {
                    try
                    {
                        // The result is sent from finally, so the host hears about every accepted
                        // guid, whether the download succeeded or failed.
                        AttemptMakerHelper.AttemptAction(() => hostChannel.Service.SetResult(guid, requestStatus, responseData, responseStatusCode, getRedirect, responseContentType, responseErMessage, cookies), null, 10);
                        // Decremented only after delivery. If delivery throws, the process is
                        // killed instead and the count is never lowered.
                        Interlocked.Decrement(ref currentTaskCount);
                    }
                    catch (Exception e1)
                    {
                        logger.Fatal(e1,$"Task {guid}");
                        Process.GetCurrentProcess().Kill();
                    }
                }
            });

            return ourId;
        }

        public void EnablePool(int threadId)
        {
        }

        public void ClosePool(int threadId)
        {
            // Closes the pooled Chilkat connections for the given thread id.
            HttpConnectionPoolChilkat.Instance.CloseConnectionsForCurrentThread(threadId);
        }

        public void InvokeRequestNotify(RequestNotifyEventArgs e, ParseData data)
        {
            // Request and response notifications go to the host unless the request data turns them
            // off with IgnoreObserverEvents.
            if (!data.IgnoreObserverEvents)
                AttemptMakerHelper.AttemptAction(() => hostChannel.Service.OnRequestNotify(e), null, 3);
        }

        public void InvokeResponsetNotify(ResponseNotifyEventArgs e, ParseData data)
        {
            if (!data.IgnoreObserverEvents)
                AttemptMakerHelper.AttemptAction(() => hostChannel.Service.OnResponseNotify(e), null, 3);
        }
    }
}
