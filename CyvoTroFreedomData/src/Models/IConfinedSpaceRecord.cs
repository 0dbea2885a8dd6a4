/*
 * One confined-space entry by a user, with start and end times, and the permit, fire-watch and
 * time-keeper text each paired with signature bytes.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    public interface IConfinedSpaceRecord
    {
        Guid Id { get; set; }
        Guid ConfinedSpaceId { get; set; }
        Guid ChateauUserId { get; set; }
        DateTime StartTime { get; set; }
        DateTime EndTime { get; set; }
        string PermitNumber { get; set; }
        byte[] PermitSignature { get; set; }
        string FireWatch { get; set; }
        byte[] FireWatchSignature { get; set; }
        string TimeKeeper { get; set; }
        byte[] TimeKeeperSignature { get; set; }
    }
}
