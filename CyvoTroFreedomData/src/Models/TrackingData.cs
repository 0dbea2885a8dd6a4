/*
 * Plain row for one position fix of a technician: longitude, latitude, accuracy, its Timestamp,
 * and a TrackingDataType telling what kind of point it is.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table TrackingData.
    /// </summary>
    public class TrackingData
    {
        public Guid Id { get; set; }
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double Accuracy { get; set; }
        public Guid TechId { get; set; }
        public DateTime Timestamp { get; set; }
        public TrackingDataType Type { get; set; }
    }
}
