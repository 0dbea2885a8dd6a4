/*
 * AVO finding with no ComponentId of its own; it is placed only by an optional reference component
 * and a text location. Alongside the reporter, photo and position, it records the component type,
 * an optional size and attempt method, an AVO type, a confirming ppm reading, and the signature
 * and name of whoever it was reported to.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Moc
{
    /// <summary>
    /// Row of table MocAvoNotTagged.
    /// </summary>
    public class MocAvoNotTagged
    {
        public Guid Id { get; set; }
        public Guid? ReferenceComponentId { get; set; }
        public string ReferenceLocation { get; set; }
        public DateTime DateReported { get; set; }
        public Guid ReportedById { get; set; }
        public byte[] Photo { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public decimal? GpsAccuracy { get; set; }
        public decimal? GpsAltitude { get; set; }
        public byte[] ReportedToSignature { get; set; }
        public DateTime? ReportedOn { get; set; }
        public string ReportedTo { get; set; }
        public string Comments { get; set; }
        public Guid ComponentTypeId { get; set; }
        public Guid? ComponentSizeId { get; set; }
        public Guid? AttemptMethodId { get; set; }
        /// <summary>
        /// Nullable, so a missing reading is stored as null, not zero.
        /// </summary>
        public double? M21ConfPpm { get; set; }
        public Guid AvoTypeId { get; set; }
    }
}
