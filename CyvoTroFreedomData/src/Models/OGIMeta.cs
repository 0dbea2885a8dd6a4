/*
 * Plain row tied to an inspection by InspectionId. It holds optional start and end times for that
 * inspection's images and videos, when the row was stamped, and the image audit status with the
 * user recorded against it.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table OGIMeta.
    /// </summary>
    public class OGIMeta
    {
        public Guid Id { get; set; }
        public Guid InspectionId { get; set; }
        public DateTime? ImageStartTime { get; set; }
        public DateTime? ImageEndTime { get; set; }
        public DateTime? VideoStartTime { get; set; }
        public DateTime? VideoEndTime { get; set; }
        public DateTime Timestamp { get; set; }
        public ImageAuditStatus ImageAuditStatus { get; set; }
        public string ImageAuditUser { get; set; }
    }
}
