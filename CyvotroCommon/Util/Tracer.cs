using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Util
{
    /// <summary>
    /// Logs (at Debug) the entry to a block and, on dispose, its exit with the time taken.
    /// </summary>
    public class Tracer : IDisposable
    {
        private readonly ILoggingService _log;
        private readonly string _name;
        private readonly Stopwatch _stopwatch;

        public Tracer(ILoggingService log, [CallerMemberName] string name = null)
        {
            _log = log;
            _name = name;
            _log?.Debug($"Enter {_name}");
            _stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            _log?.Debug($"Exit {_name} ({_stopwatch.ElapsedMilliseconds} ms)");
        }
    }
}
