/*
 * Root protobuf-net contract for an activity log, holding a host Guid, a list of signatures and a
 * time zone offset. Both constructors create an empty Signatures list.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
    [ProtoContract]
    public class SerializableActivityLog
    {
        

        [ProtoMember(1, IsRequired = false)]
        public Guid HostId { get; set; }



        [ProtoMember(2, IsRequired = false)]
        public List<Signature> Signatures { get; set; }

        [ProtoMember(3)]
        public int TimeZoneOffset { get; set; }
        public SerializableActivityLog(Guid hostId)
        {
            HostId = hostId;
            Signatures = new List<Signature>();
        }

        /// <summary>
        /// protobuf-net calls this parameterless constructor when it deserializes, so Signatures
        /// already exists before any data is read into it.
        /// </summary>
        public SerializableActivityLog()
        {
            Signatures = new List<Signature>();
        }
    }
}
