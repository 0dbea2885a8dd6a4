/*
 * Plain row for one issue a user reported: the ChateauUserId, when, the issue text, and a position
 * whose latitude and longitude are each optional.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Safety
{
    /// <summary>
    /// Row of table ReportedSafetyIssue.
    /// </summary>
    public class ReportedSafetyIssue
    {
        public Guid Id { get; set; }
        public Guid ChateauUserId { get; set; }
        public DateTime Date { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Issue { get; set; }
    }
}
