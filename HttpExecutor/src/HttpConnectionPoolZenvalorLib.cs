/*
 * Keeps a process-wide pool of HttpClient instances, each built over an Extreme.Net proxy handler,
 * so that requests from the same worker thread can reuse one client when they share the proxy,
 * host, user-agent prefix and credentials. Callers take a client with GetHttp and give it back
 * with ReturnHttp, drop it with RemoveBrokenHttp, or close a thread's clients with
 * CloseConnectionsForCurrentThread. The pool dictionary is keyed by the string from
 * GetConnectionKey, and a second map lists the keys computed for each thread; connectionLock
 * guards the lookup-and-mark steps. A 30-second timer reloads settings and disposes clients idle
 * past the timeout, and adding past the size limit first evicts the oldest idle entries.
 */
using Extreme.Net;
using Global;
using Global.Browser;
using Global.GlobalSettings;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using CyneRex.InterfacesLibrary.Enums.Http;

namespace HttpExecutor
{
    public sealed class HttpConnectionPoolZenvalorLib
    {
        /// <summary>
        /// Holds one pooled client with its handler, the thread and key it was built for, a
        /// last-used tick stamp and an in-use flag. The flag has no locking of its own; the pool
        /// reads and changes it under connectionLock in GetHttp and ReturnHttp.
        /// </summary>
        public sealed class HttpConnectionObject
        {
            private HttpClient httpClient;

            private ProxyHandler proxyHandler;

            /// <summary>
            /// Ticks from DateTime.Now, set at creation and on each return; the idle sweep compares
            /// them, and eviction orders by them.
            /// </summary>
            private long lastUsed;

            private readonly int threadId;

            /// <summary>
            /// The composed key for a pooled client, a GUID string for an overflow client, or empty
            /// for a client built on the paths that skip the pool.
            /// </summary>
            private readonly string connectionKey;

            private bool isInUse = false;

            internal HttpConnectionObject(HttpClient httpClient, ProxyHandler proxyHandler, long lastUsed, int threadId, string connectionKey)
            {
                this.httpClient = httpClient;
                this.proxyHandler = proxyHandler;
                this.lastUsed = lastUsed;
                this.threadId = threadId;
                this.connectionKey = connectionKey;

                SetInUse(false);
            }

            internal HttpClient HttpClient => httpClient;

            internal void SetHttpClient(HttpClient httpClient)
            {
                this.httpClient = httpClient;
            }

            internal ProxyHandler ProxyHandler => proxyHandler;

            internal void SetProxyHandler(ProxyHandler proxyHandler)
            {
                this.proxyHandler = proxyHandler;
            }

            internal long LastUsed => lastUsed;

            internal void SetLastUsed(long lastUsed)
            {
                this.lastUsed = lastUsed;
            }

            internal int ThreadId => threadId;

            internal string ConnectionKey => connectionKey;

            internal bool InUse => isInUse;

            internal void SetInUse(bool inUse)
            {
                isInUse = inUse;
            }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static readonly Lazy<HttpConnectionPoolZenvalorLib> _instance = new Lazy<HttpConnectionPoolZenvalorLib>(() => new HttpConnectionPoolZenvalorLib());

        private bool isReuseEnabled;

        private int idleTimeoutSeconds;

        /// <summary>
        /// Capacity taken from the limit setting; LoadSettings keeps it at 250 or more.
        /// </summary>
        private int size;

        private Timer timer;

        /// <summary>
        /// Entries stay here while handed out, with InUse marking them busy.
        /// </summary>
        private readonly ConcurrentDictionary<string, HttpConnectionObject> connections = new ConcurrentDictionary<string, HttpConnectionObject>();

        /// <summary>
        /// For each thread id, the keys GetConnectionKey has produced for it; each list is locked
        /// on itself when changed. GUID keys are never added here.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<string>> threadConnections = new ConcurrentDictionary<int, List<string>>();

        /// <summary>
        /// Monitor locks are reentrant, so TryAddConnectionChecked can take this lock again while
        /// GetHttp already holds it.
        /// </summary>
        private object connectionLock = new object();

        public static HttpConnectionPoolZenvalorLib Instance => _instance.Value;

        private HttpConnectionPoolZenvalorLib()
        {
            LoadSettings();
            // Settings are loaded before the timer starts, and the first sweep comes 30 seconds
            // later, after the timer field has been assigned.
            timer = new Timer(CloseIdleConnections, null, 30000, 30000);
        }

        /// <summary>
        /// With no proxy address the client stays direct; otherwise the protocol picks the proxy
        /// client type, and a protocol value not listed below also leaves it direct.
        /// </summary>
        private HttpConnectionObject CreateNewHttpConnection(ParseData data, string connectionKey)
        {
            ProxyClient proxyClient = new NoProxyClient();
            if (!string.IsNullOrEmpty(data.ProxyAddress))
            {
                switch (data.ProxyProtocol)
                {
                    case ProxyProtocolV4.HTTP:
                        {
                            HttpProxyClient httpProxyClient = new HttpProxyClient(data.ProxyAddress, data.ProxyPort);
                            httpProxyClient.Username = data.ProxyLogin;
                            httpProxyClient.Password = data.ProxyPassword;
                            httpProxyClient.ConnectTimeout = data.Timeout;
                            httpProxyClient.ReadWriteTimeout = data.Timeout;
                            proxyClient = httpProxyClient;
                            break;
                        }
                    case ProxyProtocolV4.SOCKS4:
                        {
                            Socks4ProxyClient socks4ProxyClient = new Socks4ProxyClient(data.ProxyAddress, data.ProxyPort);
                            socks4ProxyClient.Username = data.ProxyLogin;
                            socks4ProxyClient.Password = data.ProxyPassword;
                            socks4ProxyClient.ConnectTimeout = data.Timeout;
                            socks4ProxyClient.ReadWriteTimeout = data.Timeout;
                            proxyClient = socks4ProxyClient;
                            break;
                        }
                    case ProxyProtocolV4.SOCKS5:
                        {
                            Socks5ProxyClient socks5ProxyClient = new Socks5ProxyClient(data.ProxyAddress, data.ProxyPort);
                            socks5ProxyClient.Username = data.ProxyLogin;
                            socks5ProxyClient.Password = data.ProxyPassword;
                            socks5ProxyClient.ConnectTimeout = data.Timeout;
                            socks5ProxyClient.ReadWriteTimeout = data.Timeout;
                            proxyClient = socks5ProxyClient;
                            break;
                        }
                }
            }
            ProxyHandler proxyHandler = new ProxyHandler(proxyClient);
            proxyHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
            HttpClient httpClientWithProxy = new HttpClient(proxyHandler);
            // Replaces HttpClient's default 100-second timeout, so HttpClient itself does not cut
            // requests off; with a proxy, the connect and read/write timeouts set above still
            // apply.
            httpClientWithProxy.Timeout = TimeSpan.FromDays(7.0);
            return new HttpConnectionObject(httpClientWithProxy, proxyHandler, DateTime.Now.Ticks, data.ThreadId, connectionKey);
        }

        /// <summary>
        /// Returns a client marked in use. With reuse off, each call builds a fresh client with an
        /// empty key. Otherwise an idle client under the composed key is reused, and a missing key
        /// gets a new pooled client. When that client is busy or the add fails, an extra client
        /// under a GUID key is built. Any exception yields a fresh unpooled client.
        /// </summary>
        public HttpConnectionObject GetHttp(ParseData data)
        {
            try
            {
                int threadId = data.ThreadId;
                if (!isReuseEnabled)
                {
                    return CreateNewHttpConnection(data, string.Empty);
                }
                // Address and port are joined with no separator, so "proxy" and 8080 give
                // "proxy8080".
                string proxyString = data.ProxyAddress + data.ProxyPort;
                string connectionKey = GetConnectionKey(proxyString, data.TargetAddress, data.UserAgent, threadId, data.ProxyLogin, data.ProxyPassword);
                lock (connectionLock)
                {
                    if (connections.TryGetValue(connectionKey, out var value))
                    {
                        if (!value.InUse)
                        {
                            value.SetInUse(inUse: true);
                            return value;
                        }
                    }
                    else
                    {
                        value = CreateNewHttpConnection(data, connectionKey);
                        if (TryAddConnectionChecked(value))
                        {
                            value.SetInUse(inUse: true);
                            return value;
                        }
                    }
                }
                // Built outside the lock, and the result of the add is ignored, so the client is
                // handed out even if the pool rejects it. CloseConnectionsForCurrentThread never
                // reaches it, because its key is in no thread list.
                HttpConnectionObject extraConnection = CreateNewHttpConnection(data, Guid.NewGuid().ToString());
                TryAddConnectionChecked(extraConnection);
                extraConnection.SetInUse(inUse: true);
                return extraConnection;
            }
            catch (Exception exception)
            {
                logger.Debug(exception);
            }
            return CreateNewHttpConnection(data, string.Empty);
        }

        /// <summary>
        /// Only idle entries are evicted, oldest LastUsed first, so when too few are idle the add
        /// still goes ahead and the pool grows past size. Returns false only when the key is
        /// already present.
        /// </summary>
        private bool TryAddConnectionChecked(HttpConnectionObject connection)
        {
            lock (connectionLock)
            {
                if (size > 0 && connections.Count >= size)
                {
                    try
                    {
                        // One more than the overshoot, to leave room for the new entry: with size
                        // 250, 250 entries evict 1 and 253 entries evict 4.
                        int evictCount = connections.Count - size + 1;
                        KeyValuePair<string, HttpConnectionObject>[] oldestIdle = (from kvp in connections
                                                                                   where !kvp.Value.InUse
                                                                                   orderby kvp.Value.LastUsed
                                                                                   select kvp).Take(evictCount).ToArray();
                        foreach (KeyValuePair<string, HttpConnectionObject> keyValuePair in oldestIdle)
                        {
                            CloseAndRemoveConnection(keyValuePair.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Eviction errors are logged and the add below still runs.
                        logger.Debug(ex);
                    }
                }
                return connections.TryAdd(connection.ConnectionKey, connection);
            }
        }

        /// <summary>
        /// With reuse off the client is disposed at once. Otherwise it is marked idle and stamped
        /// with the current time only if its key is still in the pool; a client whose key is gone,
        /// such as an evicted or empty-key one, is left as it is. On any exception the client and
        /// handler are disposed, and errors from disposing are swallowed.
        /// </summary>
        public void ReturnHttp(HttpConnectionObject httpConnectionObject, ParseData data)
        {
            try
            {
                _ = data.ThreadId;
                if (!isReuseEnabled)
                {
                    httpConnectionObject.HttpClient.Dispose();
                    httpConnectionObject.ProxyHandler?.Dispose();
                    return;
                }
                string connectionKey = httpConnectionObject.ConnectionKey;
                lock (connectionLock)
                {
                    if (connections.TryGetValue(connectionKey, out _))
                    {
                        httpConnectionObject.SetInUse(inUse: false);
                        httpConnectionObject.SetLastUsed(DateTime.Now.Ticks);
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Debug(exception);
                try
                {
                    httpConnectionObject.HttpClient.Dispose();
                    httpConnectionObject.ProxyHandler?.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unregisters the client from the pool and from its thread's key list without disposing
        /// it. Empty-key clients were never pooled, so they are skipped.
        /// </summary>
        public void RemoveBrokenHttp(HttpConnectionObject httpConnectionObject)
        {
            try
            {
                string connectionKey = httpConnectionObject.ConnectionKey;
                if (!string.IsNullOrEmpty(connectionKey))
                {
                    lock (connectionLock)
                    {
                        connections.TryRemove(connectionKey, out var _);
                    }
                    int threadId = httpConnectionObject.ThreadId;
                    if (threadConnections.TryGetValue(threadId, out var value))
                    {
                        lock (value)
                        {
                            value.Remove(connectionKey);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.Debug(exception);
            }
        }

        /// <summary>
        /// Removes the thread's key list and disposes every pooled client under those keys,
        /// including ones still marked in use, without taking connectionLock. GUID-keyed extras for
        /// the thread stay pooled.
        /// </summary>
        public void CloseConnectionsForCurrentThread(int threadId)
        {
            try
            {
                if (!threadConnections.TryRemove(threadId, out var value))
                {
                    return;
                }
                List<string> list = value.ToList();
                foreach (string item in list)
                {
                    if (connections.TryRemove(item, out var connection))
                    {
                        try
                        {
                            connection.HttpClient?.Dispose();
                            connection.ProxyHandler?.Dispose();
                        }
                        catch (Exception exception)
                        {
                            logger.Debug(exception);
                        }
                    }
                }
                list.Clear();
            }
            catch (Exception exception2)
            {
                logger.Debug(exception2);
            }
        }

        /// <summary>
        /// Composes the pool key and records it in the thread's list. The address is reduced to its
        /// host and the user agent to the text before the first ':', ';' or ','; "Mozilla/5.0 (X11;
        /// Linux)" keeps "Mozilla/5.0 (X11". If a reduction throws, that value stays as it was and
        /// only a trace is logged; a null agent adds nothing to the key.
        /// </summary>
        private string GetConnectionKey(string proxyString, string targetAddress, string userAgent, int threadId, string proxyLogin, string proxyPassword)
        {
            try
            {
                string host;
                try
                {
                    Uri uri = new Uri(targetAddress);
                    host = uri.Host;
                }
                catch
                {
                    if (!targetAddress.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        targetAddress = $"http://{targetAddress}";
                    }
                    Uri uri2 = new Uri(targetAddress);
                    host = uri2.Host;
                }
                targetAddress = host;
                // An agent made only of separators yields an empty array, so [0] throws and the
                // full agent is kept.
                userAgent = userAgent.Split(new string[3] { ":", ";", "," }, StringSplitOptions.RemoveEmptyEntries)[0];
            }
            catch (Exception exception)
            {
                logger.Trace(exception);
            }
            // Parts are joined without separators in this order: thread id, proxy address and
            // port, host, agent prefix, login, password.
            string key = threadId + proxyString + targetAddress + userAgent + proxyLogin + proxyPassword;
            // The key is recorded on every call, even when GetHttp then hands out a GUID-keyed
            // extra instead.
            List<string> threadKeys = threadConnections.GetOrAdd(threadId, new List<string>());
            lock (threadKeys)
            {
                if (!threadKeys.Contains(key))
                {
                    threadKeys.Add(key);
                }
            }
            return key;
        }

        /// <summary>
        /// The timer is stopped first so a slow sweep cannot overlap the next tick, and finally
        /// restarts it even after an early return or an error. Settings are reloaded on each run,
        /// so changes take effect within about 30 seconds; with reuse off, nothing is swept.
        /// </summary>
        private void CloseIdleConnections(object state)
        {
            try
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                LoadSettings();
                if (!isReuseEnabled)
                {
                    return;
                }
                CloseIdleConnectionsOnTimeout();
            }
            catch (Exception exception)
            {
                logger.Trace(exception);
            }
            finally
            {
                timer.Change(30000, 30000);
            }
        }

        private void CloseIdleConnectionsOnTimeout()
        {
            try
            {
                // Cutoff in ticks: with the default of 120 seconds it is 1,200,000,000 ticks
                // before now. The int is multiplied by a long, so the product is computed as long.
                long timeoutTicks = DateTime.Now.Ticks - idleTimeoutSeconds * TimeSpan.TicksPerSecond;
                // The values are copied before closing, so removals during the loop do not affect
                // enumeration. The pool lock is held while idle entries are picked and closed, so
                // GetHttp cannot hand one of them out in between.
                lock (connectionLock)
                {
                    List<HttpConnectionObject> list = connections.Values.Where((HttpConnectionObject _connection) => !_connection.InUse && _connection.LastUsed < timeoutTicks).ToList();
                    foreach (HttpConnectionObject item in list)
                    {
                        CloseAndRemoveConnection(item);
                    }
                    list.Clear();
                }
            }
            catch (Exception exception)
            {
                logger.Trace(exception);
            }
        }

        /// <summary>
        /// Disposes the client only if this call removed its key, so a second call for the same
        /// entry does not dispose it again; the key is removed from the thread list either way.
        /// </summary>
        private void CloseAndRemoveConnection(HttpConnectionObject connection)
        {
            if (connections.TryRemove(connection.ConnectionKey, out var _))
            {
                connection.HttpClient.Dispose();
                connection.ProxyHandler?.Dispose();
            }
            int threadId = connection.ThreadId;
            if (threadConnections.TryGetValue(threadId, out var value))
            {
                lock (value)
                {
                    value.Remove(connection.ConnectionKey);
                }
            }
        }

        /// <summary>
        /// Defaults are reuse on, a 120-second idle timeout and a limit of 2000. The limit is
        /// floored at 250, so a setting of 100 or 0 gives 250 and 5000 stays 5000.
        /// </summary>
        private void LoadSettings()
        {
            isReuseEnabled = GlobalSettings.Settings.ReadSetting<bool>("http", "connection", "enable_reuse", true, false);
            idleTimeoutSeconds = GlobalSettings.Settings.ReadSetting<int>("http", "connection", "timeout_seconds", 120, false);
            int limit = GlobalSettings.Settings.ReadSetting<int>("http", "connection", "limit", 2000, false);
            size = Math.Max(limit, 250);
        }
    }
}
