/*
 * Flag record holding a position, the assigned technician, valve counts, grid and carry state and
 * lookup-style code fields. sqlite-net stores only the scalar columns. The typed property lists
 * and tag sequences must be filled from their child rows and saved separately.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table Flag; its typed properties and tag sequences live in child tables keyed by
    /// FlagId.
    /// </summary>
    public class Flag
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid? FlaggerId { get; set; }
        public DateTime? DateCreated { get; set; }
        /// <summary>
        /// These counts are plain ints that default to 0. Nothing here bounds them or relates them
        /// to each other.
        /// </summary>
        public int TotalValves { get; set; }
        public int Obscure { get; set; }
        public int Overhead { get; set; }
        /// <summary>
        /// Position is decimal? here but double? on the inspection records, so values must be
        /// converted when copied between them.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public decimal? GpsAccuracy { get; set; }
        public decimal? Altitude { get; set; }
        public Guid? AssignedTechId { get; set; }
        public string GridState { get; set; }
        public string CarryState { get; set; }
        public string Comment { get; set; }
        public string SysCode { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int Rank { get; set; }
        public string Type { get; set; }
        public Guid? ParentId { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsNew { get; set; }
        /// <summary>
        /// [Ignore] keeps every list off the Flag table. Each list starts empty, so a new Flag can
        /// be iterated without a null check, though the setters still accept null.
        /// </summary>
        [Ignore] public List<FlagBooleanProperty> BooleanProperties { get; set; } = new List<FlagBooleanProperty>();
        [Ignore] public List<FlagDateTimeProperty> DateTimeProperties { get; set; } = new List<FlagDateTimeProperty>();
        [Ignore] public List<FlagDecimalProperty> DecimalProperties { get; set; } = new List<FlagDecimalProperty>();
        [Ignore] public List<FlagIntegerProperty> IntegerProperties { get; set; } = new List<FlagIntegerProperty>();
        [Ignore] public List<FlagLookupProperty> LookupProperties { get; set; } = new List<FlagLookupProperty>();
        [Ignore] public List<FlagStringProperty> StringProperties { get; set; } = new List<FlagStringProperty>();
        [Ignore] public List<TagSequence> TagSequences { get; set; } = new List<TagSequence>();
    }
}
