using System;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// The app's log. Each method returns whether the message was written.
    /// </summary>
    public interface ILoggingService
    {
        bool Trace(string message);

        bool Debug(string message);

        bool Info(string message);

        bool Warn(string message);

        bool Error(string message);

        bool Error(Exception exception);

        bool Error(string message, Exception exception);

        bool Fatal(string message);

        bool LogException(Exception exception);

        bool LogMessage(string message, LogLevel level);
    }
}
