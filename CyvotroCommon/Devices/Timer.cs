using System.Threading;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Calls back on a thread-pool thread after a delay, then once every period, until disposed.
    /// </summary>
    public class Timer : System.IDisposable
    {
        private readonly System.Threading.Timer _timer;

        public Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            _timer = new System.Threading.Timer(callback, state, dueTime, period);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
