/*
 * Report of an open-ended line on a tagged component: reporter, photo, position, cap and plug
 * state, whether it is double blocked, an optional confirming ppm reading, and who it was reported
 * to. It also carries further booleans such as AskIfDoubleBlocked, TakePhoto and HangLeakerTag on
 * the same row.
 */
using System;

namespace CyvoTro.Freedom.Data.Models.Moc
{
    /// <summary>
    /// Row of table OpenEndedLine.
    /// </summary>
    public class OpenEndedLine
    {
        public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public DateTime DateReported { get; set; }
        public Guid ReportedById { get; set; }
        public byte[] Photo { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public decimal? GpsAccuracy { get; set; }
        public decimal? GpsAltitude { get; set; }
        /// <summary>
        /// The cap, plug and VOC booleans are independent fields. Any combination of them can be
        /// stored.
        /// </summary>
        public bool PotentialVocLine { get; set; }
        public bool CapInstalled { get; set; }
        public bool PlugInstalled { get; set; }
        public bool CapMissing { get; set; }
        public bool PlugMissing { get; set; }
        public bool DoubleBlockedAndClosed { get; set; }
        /// <summary>
        /// Optional reference point, given in addition to the required ComponentId.
        /// </summary>
        public Guid? ReferenceComponentId { get; set; }
        public string ReferenceLocation { get; set; }
        public byte[] ReportedToSignature { get; set; }
        public DateTime? ReportedOn { get; set; }
        public string ReportedTo { get; set; }
        public double? M21ConfPpm { get; set; }
        public bool AskIfDoubleBlocked { get; set; }
        /// <summary>
        /// Null by default. Nothing in this class fills it.
        /// </summary>
        public IComponent Component { get; set; }
        public bool DisplayReplaceCap { get; set; }
        public bool Enabled { get; set; }
        public bool HangLeakerTag { get; set; }
        public bool M21OELConf { get; set; }
        public bool TakePhoto { get; set; }
    }
}
