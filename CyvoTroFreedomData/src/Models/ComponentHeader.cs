/*
 * Summary of one component's state, in the form of flags for programs and condition plus its last
 * AVO and Method 21 results. It also holds route position, stream, tag, location unit and the
 * tours the component belongs to.
 */
using System;
using System.Collections.Generic;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Summary of a component as the component lists show it, read by the header queries.
    /// </summary>
    public class ComponentHeader
    {
        public bool Cvs { get; set; }
        public bool Dtm { get; set; }
        public Guid Id { get; set; }
        public bool IsEdited { get; set; }
        public bool IsLeaking { get; set; }
        public bool IsMonitored { get; set; }
        public bool IsNew { get; set; }
        public bool IsRepaired { get; set; }
        /// <summary>
        /// Nullable results: null means no result is held, which is distinct from false.
        /// </summary>
        public bool? LastAvoPassed { get; set; }
        public bool? LastM21Passed { get; set; }
        public string LocationDescription { get; set; }
        public LookupItem LocationUnit { get; set; }
        public bool Nde { get; set; }
        /// <summary>
        /// Decimal, so a sequence can fall between whole numbers (for example 10.5 between 10 and
        /// 11).
        /// </summary>
        public decimal RouteSequence { get; set; }
        public Guid StreamId { get; set; }
        public string Tag { get; set; }
        public bool TouredComponent { get; set; }
        /// <summary>
        /// No initializer, so this is null until assigned.
        /// </summary>
        public List<Guid> TourIds { get; set; }
    }
}
