using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// Named stage of the VS integration: logs its start, its notes and its duration.
    /// </summary>
    public sealed class VsStage : IDisposable
    {
        private static readonly NLog.Logger _vsIntegrationLog = NLog.LogManager.GetLogger("VsIntergrationLogger");
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private VsStage(string name)
        {
            _name = name;
            _vsIntegrationLog.Debug($"[{_name}] begin");
        }

        public static VsStage Begin([CallerMemberName] string name = "") => new VsStage(name);

        public void Note(string note) => _vsIntegrationLog.Debug($"[{_name}] {note} ({_stopwatch.ElapsedMilliseconds} ms)");

        public void Dispose() => _vsIntegrationLog.Debug($"[{_name}] end ({_stopwatch.ElapsedMilliseconds} ms)");
    }
}
