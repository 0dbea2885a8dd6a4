/*
 * Plain row linking a technician to one WorkPerformedId on a WorkPerformedDate, with its own Id.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table WorkPerformed.
    /// </summary>
    public class WorkPerformed
    {
        public Guid Id { get; set; }
        public Guid TechId { get; set; }
        public DateTime WorkPerformedDate { get; set; }
        public Guid WorkPerformedId { get; set; }
    }
}
