/*
 * Plain pass/fail check of one component by one technician, with reason, type and detector ids and
 * optional position values exposed through IHasCoordinates. sqlite-net keys the row on Id.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table AVOInspection: one audio-visual-olfactory check of a component.
    /// </summary>
    public class AVOInspection : IHasCoordinates
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public Guid TechId { get; set; }
        public Guid WhyId { get; set; }
        public Guid TypeId { get; set; }
        public DateTime TimeStamp { get; set; }
        public bool Pass { get; set; }
        /// <summary>
        /// The position values are nullable, so a row can hold no position at all. Zero is a real
        /// coordinate and is not read as "missing".
        /// </summary>
        public double? Accuracy { get; set; }
        public double? Longitude { get; set; }
        public double? Latitude { get; set; }
        public double? Altitude { get; set; }
        public Guid DetectorTypeId { get; set; }
        public bool ManualEntryGps { get; set; }
        public bool BarcodeScanned { get; set; }
    }
}
