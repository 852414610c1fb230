using System;

namespace HttpExecutor
{
    internal static class WorkerProgram
    {
        /// <summary>
        /// Arguments: the main process id, the main process's WCF address, this worker's id. The worker runs
        /// until the main process is gone.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 3 || !int.TryParse(args[0], out var hostPid) || !uint.TryParse(args[2], out var ourId))
            {
                Console.Error.WriteLine("usage: HttpExecutor <main process id> <main process WCF address> <worker id>");
                return 2;
            }
            HttpExecutorWorker.Instance.InitAndRunLoop(hostPid, args[1], ourId).Wait();
            return 0;
        }
    }
}
