/*
 * An ILoggingService for tests. Trace to Warn calls are dropped, and every Error or Fatal call
 * queues its message, with any exception text appended, in a thread-safe queue that tests read
 * after the code under test has run.
 */
using System;
using System.Collections.Concurrent;
using Cyvotro.Common.Services;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// The app's log for tests: keeps the errors, so a test sees failures the code only logs.
    /// </summary>
    public sealed class RecordingLog : ILoggingService
    {
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        public bool Trace(string message) => true;
        public bool Debug(string message) => true;
        public bool Info(string message) => true;
        public bool Warn(string message) => true;
        public bool Error(string message) => Record(message);
        public bool Error(Exception exception) => Record(exception.ToString());
        public bool Error(string message, Exception exception) => Record(message + " " + exception);
        public bool Fatal(string message) => Record(message);
        public bool LogException(Exception exception) => Record(exception.ToString());
        /// <summary>
        /// Levels below Error short-circuit to true without recording, and Error or above is
        /// queued, so this depends on LogLevel's ordering.
        /// </summary>
        public bool LogMessage(string message, LogLevel level) => level < LogLevel.Error || Record(message);

        private bool Record(string message)
        {
            Errors.Enqueue(message);
            // Always reports success, so logging never changes the caller's path.
            return true;
        }
    }
}
