using System;

namespace Cyvotro.Common.CalLogs
{
    /// <summary>
    /// Dispose is declared directly rather than through IDisposable, so a using statement cannot
    /// take this interface.
    /// </summary>
    public interface ILoggingService
    {
        void Dispose();
        /// <summary>
        /// Gets file path to log file if one has been specified
        /// </summary>
        string OutputFilePath { get; }
        /// <summary>
        /// Sets the output file path to the specified 'Outputfilepath'
        /// </summary>
        void SetOuputFilePath(string outputFilePath);
        /// <summary>
        /// Sets the verbosity to the specified level
        /// </summary>
        void SetVerbosity(VerbosityLevelFlags verbosity);
        /// <summary>
        /// Gets the default verbosity 
        /// </summary>
        VerbosityLevelFlags Verbosity { get; }
        /// <summary>
        /// Writes error message
        /// </summary>
        void WriteError(string message);
        /// <summary>
        /// Writes information message
        /// </summary>
        void WriteInfo(string message);
        /// <summary>
        /// Writes warning message
        /// </summary>
        void WriteWarning(string message);
        /// <summary>
        /// Writes exception 
        /// </summary>
        void WriteException(Exception exception);
    }
}
