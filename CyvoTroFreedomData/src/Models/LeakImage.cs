/*
 * One leak photo stored as raw bytes, tied to both an inspection and a component, with the date it
 * was added and an IsNew flag.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table LeakImage.
    /// </summary>
    public class LeakImage
    {
        public Guid Id { get; set; }
        public Guid InspectionId { get; set; }
        public Guid ComponentId { get; set; }
        public byte[] Image { get; set; }
        public DateTime DateAdded { get; set; }
        public bool IsNew { get; set; }
    }
}
