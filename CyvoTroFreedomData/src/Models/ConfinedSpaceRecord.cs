/*
 * One entry into a confined space by a user. It holds the start and end times and the permit, fire
 * watch and time keeper names, each paired with a signature image held as raw bytes.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ConfinedSpaceRecord.
    /// </summary>
    public class ConfinedSpaceRecord : IConfinedSpaceRecord
    {
        public Guid Id { get; set; }
        public Guid ConfinedSpaceId { get; set; }
        public Guid ChateauUserId { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Not nullable, so until it is set this holds DateTime's default value (MinValue), not an
        /// empty value.
        /// </summary>
        public DateTime EndTime { get; set; }
        public string PermitNumber { get; set; }
        public byte[] PermitSignature { get; set; }
        public string FireWatch { get; set; }
        public byte[] FireWatchSignature { get; set; }
        public string TimeKeeper { get; set; }
        public byte[] TimeKeeperSignature { get; set; }
    }
}
