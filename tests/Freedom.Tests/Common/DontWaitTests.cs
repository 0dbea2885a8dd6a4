/*
 * Checks that DontWait, on a fire-and-forget task that faults, logs through the static
 * DontWaitExtensions.Log and passes the innermost exception rather than the outer one.
 */
using System;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Xunit;

namespace Freedom.Tests.Common
{
    public class DontWaitTests
    {
        private sealed class RecordingLog : ILoggingService
        {
            /// <summary>
            /// Completed by whichever exception-taking Error overload is called first; all the
            /// other members just return true.
            /// </summary>
            public readonly TaskCompletionSource<Exception> Logged = new TaskCompletionSource<Exception>();

            /// <summary>
            /// TrySetResult makes later log calls return false instead of throwing once the task is
            /// already set.
            /// </summary>
            public bool Error(string message, Exception exception) => Logged.TrySetResult(exception);
            public bool Error(Exception exception) => Logged.TrySetResult(exception);
            public bool Trace(string message) => true;
            public bool Debug(string message) => true;
            public bool Info(string message) => true;
            public bool Warn(string message) => true;
            public bool Error(string message) => true;
            public bool Fatal(string message) => true;
            public bool LogException(Exception exception) => true;
            public bool LogMessage(string message, LogLevel level) => true;
        }

        [Fact]
        public async Task AFailedTaskIsLoggedWithItsInnermostException()
        {
            var log = new RecordingLog();
            // Log is static and shared, so the finally block sets it back to null and later tests
            // do not see this logger.
            DontWaitExtensions.Log = log;
            try
            {
                // The thrown InvalidOperationException wraps a TimeoutException as its inner
                // exception.
                Task.Run(() => throw new InvalidOperationException("outer", new TimeoutException("inner"))).DontWait();

                // The 10-second limit makes the test fail instead of hanging if nothing is ever
                // logged.
                var logged = await log.Logged.Task.WaitAsync(TimeSpan.FromSeconds(10));

                // The logged exception must be the inner TimeoutException, not the outer
                // InvalidOperationException.
                Assert.IsType<TimeoutException>(logged);
            }
            finally
            {
                DontWaitExtensions.Log = null;
            }
        }
    }
}
