/*
 * One run of tags under a flag, given by the first and last tag text and a count. FlagId links it
 * to its parent Flag.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table TagSequence.
    /// </summary>
    public class TagSequence
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid FlagId { get; set; }
        public Guid TaggerId { get; set; }
        public DateTime DateCreated { get; set; }
        public string FirstTag { get; set; }
        public string LastTag { get; set; }
        /// <summary>
        /// TotalTags is stored, not computed, so nothing here keeps it consistent with FirstTag and
        /// LastTag.
        /// </summary>
        public int TotalTags { get; set; }
        public bool IsDeleted { get; set; }
    }
}
