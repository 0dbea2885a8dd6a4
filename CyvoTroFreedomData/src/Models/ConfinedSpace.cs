/*
 * Describes a confined space within a location unit and which entry details it asks for: permit
 * number, fire watch and time keeper, each with a separate flag for a signature. Rank orders
 * entries. IsDeleted, IsDeletable and IsReadOnly hold the entry's edit state.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ConfinedSpace.
    /// </summary>
    public class ConfinedSpace : IConfinedSpace
    {
        public Guid Id { get; set; }
        public string SysCode { get; set; }
        public string Code { get; set; }
        public string Desc { get; set; }
        public int Rank { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsDeletable { get; set; }
        public bool IsReadOnly { get; set; }
        public Guid LocationUnitId { get; set; }
        public string CustomerIdNumber { get; set; }
        public bool FireWatchRequired { get; set; }
        /// <summary>
        /// Each Required flag and its SignatureRequired flag are independent booleans. No rule here
        /// links one to the other.
        /// </summary>
        public bool FireWatchSignatureRequired { get; set; }
        public string Notice { get; set; }
        public bool PermitNumberRequired { get; set; }
        public bool PermitSignatureRequired { get; set; }
        public bool TimeKeeperRequired { get; set; }
        public bool TimeKeeperSignatureRequired { get; set; }
    }
}
