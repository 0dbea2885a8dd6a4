using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// A batch of devices found by a search.
    /// </summary>
    public class DevicesFoundEventArgs : EventArgs
    {
        public DevicesFoundEventArgs(IEnumerable<IDeviceService> devices)
        {
            Devices = devices;
        }

        public IEnumerable<IDeviceService> Devices { get; }
    }
}
