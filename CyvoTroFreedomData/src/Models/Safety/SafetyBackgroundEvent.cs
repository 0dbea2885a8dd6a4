/*
 * Plain row for one background safety event: an optional technician, an optional position with
 * accuracy and altitude, a start and an optional end, the maximum and average ppm readings, who
 * was notified, and a signature kept as raw bytes.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Safety
{
    /// <summary>
    /// Row of table SafetyBackgroundEvent.
    /// </summary>
    public class SafetyBackgroundEvent
    {
        public Guid Id { get; set; }
        public Guid? TechId { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? GpsAcuracy { get; set; }
        public double? Altitude { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public double MaxPpm { get; set; }
        public double AveragePpm { get; set; }
        public string PersonNotified { get; set; }
        public byte[] Signature { get; set; }
    }
}
