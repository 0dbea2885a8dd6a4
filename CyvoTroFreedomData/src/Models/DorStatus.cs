using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table DorStatus.
    /// </summary>
    public class DorStatus
    {
        public Guid ComponentId { get; set; }
        public bool Dor { get; set; }
        public bool Leak { get; set; }
    }
}
