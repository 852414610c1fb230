using System;
using System.Threading;

namespace CyneRex.CommonAiLibrary
{
    /// <summary>
    /// A named lock held from construction until Dispose (a named mutex: machine-wide on Windows; Mono shares named
    /// mutexes only inside one process).
    /// </summary>
    public sealed class CrossProcessGuard : IDisposable
    {
        private readonly Mutex mutex;

        public CrossProcessGuard(string name)
        {
            mutex = new Mutex(false, name.Replace('\\', '_'));
            try { mutex.WaitOne(); }
            catch (AbandonedMutexException) { /* the previous owner died; the lock is ours now */ }
        }

        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
