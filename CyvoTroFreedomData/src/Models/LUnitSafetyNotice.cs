using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table LUnitSafetyNotice.
    /// </summary>
    public class LUnitSafetyNotice
    {
        public Guid LocationUnitId { get; set; }
        public string SafetyNotice { get; set; }
        public DateTime? LastDisplayed { get; set; }
    }
}
