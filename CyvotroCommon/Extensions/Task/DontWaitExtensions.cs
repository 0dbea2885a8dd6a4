using System.Threading.Tasks;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Extensions.Task
{
    public static class DontWaitExtensions
    {
        /// <summary>
        /// Where <see cref="DontWait"/> logs a failure; with none set it goes to <see cref="System.Diagnostics.Trace"/>.
        /// </summary>
        public static ILoggingService Log { get; set; }

        /// <summary>
        /// Lets the task run on without waiting for it; a failure is observed and logged.
        /// </summary>
        public static void DontWait(this System.Threading.Tasks.Task task)
        {
            task.ContinueWith(t =>
            {
                var exception = t.Exception.GetInnerMostException(true);
                var log = Log;
                if (log != null)
                {
                    log.Error("A task that was not awaited failed.", exception);
                }
                else
                {
                    System.Diagnostics.Trace.TraceError($"A task that was not awaited failed: {exception}");
                }
            }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
