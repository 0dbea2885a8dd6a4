using System;

namespace CyvoTro.Freedom.Data.Models.Safety
{
    /// <summary>
    /// Row of table SafetyAwarenessMoment.
    /// </summary>
    public class SafetyAwarenessMoment
    {
        public Guid Id { get; set; }
        public int Order { get; set; }
        public string Text { get; set; }
    }
}
