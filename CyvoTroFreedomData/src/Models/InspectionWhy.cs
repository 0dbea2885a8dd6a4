using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table InspectionWhy.
    /// </summary>
    public class InspectionWhy
    {
        public Guid ComponentId { get; set; }
        public Guid TourId { get; set; }
        public Guid InspectionTypeId { get; set; }
        public Guid WhyId { get; set; }
    }
}
