using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// Finds analyzers and keeps the list of the connected ones.
    /// </summary>
    public interface IDeviceManagerService
    {
        /// <summary>
        /// The devices connected now; a device is listed once its Connected event has been raised.
        /// </summary>
        IList<IDeviceService> ConnectedDevices { get; }

        bool IsSearching { get; }

        event Action<IDeviceService> DeviceConnected;

        event Action<IDeviceService> DeviceDisconnected;

        /// <summary>
        /// Raised for each batch of devices found by a search.
        /// </summary>
        event Action<DevicesFoundEventArgs> DevicesFound;

        /// <summary>
        /// Raised when a search ends, also when it is stopped.
        /// </summary>
        event EventHandler DevicesFoundComplete;

        /// <summary>
        /// Starts a search and returns at once.
        /// </summary>
        void FindDevices();

        void StopFindingDevices();
    }
}
