// Stands in for the Android Bluetooth service: there is no Bluetooth radio here.
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Android.Services
{
    /// <summary>
    /// The tablet's Bluetooth; nothing uses it here.
    /// </summary>
    public class AndroidBluetoothService : IBluetoothService
    {
    }
}
