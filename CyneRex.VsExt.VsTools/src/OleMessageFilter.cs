/*
 * Installs a COM message filter on the calling thread so that outgoing calls rejected by a busy
 * server are retried instead of failing at once. Register creates the filter, swaps it in with
 * CoRegisterMessageFilter and keeps the filter it replaced. Disposing the returned object restores
 * that earlier filter, but only on the thread that registered it, since message filters are set
 * per thread. Incoming calls are always accepted, and pending messages get default processing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// Process COM calls justin time, microsoft recommended implement to prevent marshalling errors and deadlocks
    /// </summary>
    internal sealed class OleMessageFilter : IOleMessageFilter, IDisposable
    {
        #region COM return codes

        private const int S_OK = 0;  
        private const int SERVERCALL_ISHANDLED = 0;  
        private const int SERVERCALL_RETRYLATER = 2;  
        private const int PENDINGMSG_WAITDEFPROCESS = 2;  
        private const int CANCEL_CALL = -1;  

        #endregion COM return codes

        private const int RETRY_AFTER_MS = 200;   // try again after 200 ms on RPC_E_CALL_REJECTED
        private const int GIVE_UP_AFTER_MS = 30000; // give up after 30 s

        private IOleMessageFilter _previous;
        private bool _registered;
        private readonly int _threadId = Thread.CurrentThread.ManagedThreadId;

        private static readonly NLog.Logger _vsIntegrationLog = NLog.LogManager.GetLogger("VsIntergrationLogger");

        private OleMessageFilter() { }

        public static IDisposable Register()
        {
            var filter = new OleMessageFilter();
            // The replaced filter comes back through the out parameter and is kept so Dispose can
            // put it back; a failed call, such as on a thread that is not in a single-threaded
            // apartment, leaves the filter unregistered and makes Dispose do nothing.
            var hr = NativeMethods.CoRegisterMessageFilter(filter, out filter._previous);
            filter._registered = hr == S_OK;
            if (!filter._registered)
                _vsIntegrationLog.Debug($"{nameof(OleMessageFilter)} not registered, hr=0x{hr:x8}");
            return filter;
        }

        public void Dispose()
        {
            if (!_registered) return;

            if (Thread.CurrentThread.ManagedThreadId != _threadId)
            {
                _vsIntegrationLog.Warn($"{nameof(OleMessageFilter)} disposed on another thread, left registered");
                return;
            }

            // Cleared before restoring, so a second Dispose returns early.
            _registered = false;
            NativeMethods.CoRegisterMessageFilter(_previous, out _);
        }

        #region IOleMessageFilter members

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller,
                                                 int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return SERVERCALL_ISHANDLED;
        }

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount,
                                                int dwRejectType)
        {
            // Only SERVERCALL_RETRYLATER rejections are retried, and returning 200 tells COM to
            // try again after 200 ms; once the elapsed tick count reaches 30000 the call is
            // cancelled, so a call still rejected after 31 s fails.
            if (dwRejectType == SERVERCALL_RETRYLATER && dwTickCount < GIVE_UP_AFTER_MS)
                return RETRY_AFTER_MS;
            return CANCEL_CALL;
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount,
                                             int dwPendingType)
        {
            // Return value: indicates whether COM should dispatch the call (PENDINGMSG_WAITDEFPROCESS),
            // cancel the call (PENDINGMSG_CANCELCALL), or defer processing of the call (PENDINGMSG_WAITNOPROCESS).
            return PENDINGMSG_WAITDEFPROCESS;
        }

        #endregion
    }
}
