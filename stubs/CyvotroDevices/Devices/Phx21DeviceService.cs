// Stands in for the phx21 device service (Bluetooth): a phx21 of the AnalyzerSimulator.
namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// A phx21: six calibration slots, and its calibration log in memory.
    /// </summary>
    public class Phx21DeviceService : PhxDeviceService
    {
        public Phx21DeviceService(string host, int port, string serialNumber)
            : base(host, port, serialNumber, DeviceType.PHX21)
        {
        }
    }
}
