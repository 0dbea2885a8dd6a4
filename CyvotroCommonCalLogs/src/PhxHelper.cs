/*
 * Moves a SerializableActivityLog between device memory and objects using protobuf-net, for either
 * an IPhxDeviceService or a Phx21. The read methods wrap the bytes returned by the device in a
 * MemoryStream and deserialize them. The write methods serialize the log to a byte array, store
 * that array in the shared static field orig, parse it back into the local log variable, and then
 * send the same bytes to the device.
 */
using System;
using System.IO;
using Cyvotro.Common.Devices;
using ProtoBuf;
using Cyvotro.Common.Devices.Services;

namespace Cyvotro.Common.CalLogs
{
    public static class PhxHelper
    {
        public static SerializableActivityLog GetActivityLog(IPhxDeviceService phxService)
        {
            SerializableActivityLog log;
            using (var memStream = new MemoryStream(phxService.ReadMemory()))
            {
                log = Serializer.Deserialize<SerializableActivityLog>(memStream);
            }
            return log;  
        }

        public static SerializableActivityLog GetActivityLog(Phx21 phx21)
        {
            SerializableActivityLog log;
            // Reads starting from argument 0, the same argument that WriteActivityLog passes to
            // WriteDataWithLength, so both methods address the same stored data.
            using (var memStream = new MemoryStream(phx21.ReadDataFromStoredLength(0)))
            {
                log = Serializer.Deserialize<SerializableActivityLog>(memStream);
            }
            return log;
        }
        /// <summary>
        /// orig is static and shared by both write methods. Each write replaces it with the latest
        /// serialized bytes, whichever caller or thread made that write.
        /// </summary>
        static byte[] orig = new byte[0];
        /// <summary>
        /// Returns as soon as the write has been handed to the service, without waiting for it to
        /// finish. Success is reported later through callback.
        /// </summary>
        public static void WriteActivityLogAsync(SerializableActivityLog log, IPhxDeviceService phx21, Action callback, Action<Exception> errorCallback)
        {
            byte[] byteArray;
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, log);
                byteArray = stream.ToArray();
            }
            orig = byteArray;
            using (var stream = new MemoryStream(byteArray))
            {
                log = Serializer.Deserialize<SerializableActivityLog>(stream);
            }
            // A write failure goes to errorCallback, on whatever thread the service uses for it.
            phx21.WriteMemoryWithLengthAsync(byteArray, callback, errorCallback);
        }
        public static void WriteActivityLog(SerializableActivityLog log, Phx21 phx21)
        {
            byte[] byteArray;
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, log);
                byteArray = stream.ToArray();
            }
            orig = byteArray;
            using (var stream = new MemoryStream(byteArray))
            {
                log = Serializer.Deserialize<SerializableActivityLog>(stream);
            }
            // When phx21 is null, the log is still serialized and stored in orig, but nothing is
            // written to a device.
            if (phx21 != null)
                phx21.WriteDataWithLength(0, byteArray);
        }
    }
}
