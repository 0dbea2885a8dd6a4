/*
 * Report that a component's route is wrong. It holds a reference location, a component count, the
 * reporter and date, an optional photo and a decimal position. Component holds the related object
 * in memory.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Moc
{
    /// <summary>
    /// Row of table BadRoute.
    /// </summary>
    public class BadRoute
    {
        public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public string ReferenceLocation { get; set; }
        /// <summary>
        /// Stored as text, so this class does not check it as a number.
        /// </summary>
        public string NumberOfComponents { get; set; }
        public DateTime DateReported { get; set; }
        public Guid ReportedById { get; set; }
        public byte[] Photo { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public decimal? GpsAccuracy { get; set; }
        public decimal? GpsAltitude { get; set; }
        public IComponent Component { get; set; }
    }
}
