using System;

namespace Cyvotro.Common.Services
{
    /// <summary>
    /// Data of a device's Connected and Disconnected events.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
    }
}
