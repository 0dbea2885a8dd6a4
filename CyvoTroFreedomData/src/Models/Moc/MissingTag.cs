/*
 * Report that a component's tag is missing: which component, who reported it and when, and an
 * optional decimal position with accuracy and altitude. Every position field is nullable.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Moc
{
    /// <summary>
    /// Row of table MissingTag.
    /// </summary>
    public class MissingTag
    {
        public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public DateTime DateReported { get; set; }
        public Guid ReportedById { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public decimal? GpsAccuracy { get; set; }
        public decimal? GpsAltitude { get; set; }
    }
}
