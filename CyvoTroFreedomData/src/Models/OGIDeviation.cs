/*
 * Plain row holding one deviation text, tied by TechId to a technician, with its own Id and a
 * stamp time.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table OGIDeviation.
    /// </summary>
    public class OGIDeviation
    {
        public Guid Id { get; set; }
        public Guid TechId { get; set; }
        public string DeviationText { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
