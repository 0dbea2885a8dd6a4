namespace Cyvotro.Common.Services
{
    /// <summary>
    /// The platform's Bluetooth radio, used to reach analyzers.
    /// </summary>
    public interface IBluetoothService
    {
    }
}
