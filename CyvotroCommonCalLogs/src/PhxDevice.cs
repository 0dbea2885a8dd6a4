/*
 * Protobuf-net contract that pairs a nullable device id with a device name, both marked required
 * under field numbers 1 and 2.
 */
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
    [ProtoContract]
    public class PhxDevice : IPhxDevice
    {
        #region Implementation of IPhxDevice

        [ProtoMember(1, IsRequired = true)]
        public int? PhxDeviceId { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public string PhxDeviceName { get; set; }

        #endregion

        
    }
}
