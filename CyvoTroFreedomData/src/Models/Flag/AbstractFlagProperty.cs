using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// One typed property value of a flag; each value type has its own table, Flag{Type}Property.
    /// </summary>
    public abstract class AbstractFlagProperty<TValue>
    {
        public TValue Value { get; set; }
        [PrimaryKey] public Guid Id { get; set; }
        public Guid FlagId { get; set; }
        public Guid ComponentPropertyDefinitionId { get; set; }
        public DateTime HistoricalStart { get; set; }
        public DateTime? HistoricalEnd { get; set; }
        public bool IsNew { get; set; }
    }
}
