/*
 * Protobuf-net contract for one signature: a required Guid, an optional technician, the raw
 * signature bytes, and a list of activities that the constructor starts empty.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
    [ProtoContract]
    public class Signature
    {
        [ProtoMember(1, IsRequired = true)]
        public Guid SignatureId { get; set; }
        [ProtoMember(2, IsRequired = false)]
        public Technician Technician { get; set; }
        [ProtoMember(3, IsRequired = false)]
        public byte[] SignatureBytes
        {
            // Returns the stored array itself, not a copy, so changes a caller makes to it also
            // change this signature.
            get { return signatureBytes; }
            set { signatureBytes = value; }
        }
        [ProtoMember(4, IsRequired = false)]
        public List<Activity> Activities { get; set; }

        public Signature()
        {
            Activities = new List<Activity>();
        }
        

        private byte[] signatureBytes;
    }
}
