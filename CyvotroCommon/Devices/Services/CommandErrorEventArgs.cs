using System;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// An error a phx42 reported for a command.
    /// </summary>
    public class CommandErrorEventArgs : EventArgs
    {
        public CommandErrorEventArgs(CommandErrorType errorType, string error)
        {
            ErrorType = errorType;
            Error = error;
        }

        public CommandErrorType ErrorType { get; }

        public string Error { get; }
    }
}
