/*
 * Keeps the details of an inspection after it is deleted: when it was done, by whom, on which
 * component, its type and reason, the pass result, an optional net ppm and position, and who
 * deleted it and when.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table DeletedInspection.
    /// </summary>
    public class DeletedInspection
    {
        public Guid Id { get; set; }
        public DateTime DatePerformed { get; set; }
        public Guid TechId { get; set; }
        public Guid ComponentId { get; set; }
        public Guid InspectionTypeId { get; set; }
        public Guid InspectionReasonId { get; set; }
        public Guid DeletedById { get; set; }
        public DateTime DeletedDate { get; set; }
        public string Comment { get; set; }
        public bool Pass { get; set; }
        /// <summary>
        /// Nullable, so an inspection that had no reading keeps null rather than zero.
        /// </summary>
        public double? NetPpm { get; set; }
        public double? Accuracy { get; set; }
        public double? Longitude { get; set; }
        public double? Latitude { get; set; }
        public double? Altitude { get; set; }
    }
}
