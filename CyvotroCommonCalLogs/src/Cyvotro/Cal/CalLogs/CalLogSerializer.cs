/*
 * Reads a protobuf-encoded SerializableActivityLog from a stream by handing it to protobuf-net.
 */
using System.IO;
using Cyvotro.Common.CalLogs;
using ProtoBuf;

namespace Cyvotro.Cal.CalLogs
{
    public static class CalLogSerializer
    {
        public static SerializableActivityLog Deserialize(Stream source)
        {
            return Serializer.Deserialize<SerializableActivityLog>(source);
        }

    }
}
