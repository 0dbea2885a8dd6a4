/*
 * Follow-up to an AVO check: a photo, when and to whom it was reported, and that person's
 * signature. InspectionId links it to an AVOInspection, which Inspection can hold once loaded.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Moc
{
    /// <summary>
    /// Row of table MocAvo.
    /// </summary>
    public class MocAvo
    {
        public Guid Id { get; set; }
        public byte[] Photo { get; set; }
        public DateTime? ReportedOn { get; set; }
        public string ReportedTo { get; set; }
        public byte[] ReportedToSignature { get; set; }
        public Guid InspectionId { get; set; }
        public AVOInspection Inspection { get; set; }
    }
}
