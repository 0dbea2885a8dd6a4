using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ComponentQuickRepairThreshold.
    /// </summary>
    public class ComponentQuickRepairThreshold
    {
        public Guid ComponentId { get; set; }
        public int PPMThreshold { get; set; }
    }
}
