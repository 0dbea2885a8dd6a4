using System;
using System.Threading;

namespace Cyvotro.Common
{
    public static class TryUtils
    {
        /// <summary>
        /// Runs <paramref name="action"/> up to <paramref name="attempts"/> times, waiting
        /// <paramref name="delayMs"/> between tries; the last try's exception is rethrown.
        /// </summary>
        public static void Retry(Action action, int attempts, int delayMs)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception) when (attempt < attempts)
                {
                    Thread.Sleep(delayMs);
                }
            }
        }
    }
}
