/*
 * Pairs a nullable PhxDeviceId with a PhxDeviceName; both properties are settable.
 */
namespace Cyvotro.Common.CalLogs
{
    public interface IPhxDevice
    {
        int? PhxDeviceId { get; set; }
        string PhxDeviceName { get; set; }
    }
}
