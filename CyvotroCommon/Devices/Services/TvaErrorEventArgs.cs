using System;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// An error a TVA reported.
    /// </summary>
    public class TvaErrorEventArgs : EventArgs
    {
        public TvaErrorEventArgs(string error)
        {
            Error = error;
        }

        public string Error { get; }
    }
}
