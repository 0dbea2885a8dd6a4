using System;
using Cyvotro.Common.Devices;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// One analyzer, connected or not.
    /// </summary>
    public interface IDeviceService
    {
        string SerialNumber { get; }

        DeviceType DeviceType { get; }

        bool IsConnected { get; }

        event Action<DeviceEventArgs> Connected;

        /// <summary>
        /// Starts connecting and returns at once; Connected is raised when the device is connected.
        /// </summary>
        void Connect(string clientName, string userName, string password);

        void Disconnect();
    }
}
