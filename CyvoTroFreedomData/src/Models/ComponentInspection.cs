/*
 * Full record of one analyzer inspection: instrument, leak point, background, max and net
 * readings, sample and dwell timing, leak outcome, notes and position. Most fields are nullable,
 * so a partly filled inspection can be stored. Component is held in memory only. InspectorIdString
 * exposes the inspector Guid as text.
 */
using System;
using SQLite;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table ComponentInspection: one Method 21 (analyzer) inspection of a component.
    /// </summary>
    public class ComponentInspection : IHasCoordinates
    {
        [PrimaryKey] public Guid Id { get; set; }
        public Guid ComponentId { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Accuracy { get; set; }
        public double? Altitude { get; set; }
        public bool? IsRemonitor { get; set; }
        public bool? AvoInspection { get; set; }
        public bool? AvoPass { get; set; }
        public string Instrument { get; set; }
        public string LeakPoint { get; set; }
        public float? BackgroundReading { get; set; }
        public float? MaxReading { get; set; }
        public string InspectionRepair { get; set; }
        public string InspectionNotes { get; set; }
        public Guid? InspectorId { get; set; }
        public bool? IsLeak { get; set; }
        /// <summary>
        /// NetReading is stored on its own. Nothing in this class derives it from BackgroundReading
        /// or MaxReading.
        /// </summary>
        public float? NetReading { get; set; }
        /// <summary>
        /// Start and end times for sample and dwell are separate nullable values. No ordering
        /// between them is enforced here.
        /// </summary>
        public DateTime? SampleStartTime { get; set; }
        public DateTime? SampleEndTime { get; set; }
        public DateTime? DwellStartTime { get; set; }
        public DateTime? DwellEndTime { get; set; }
        public DateTime? UtcDateTime { get; set; }
        public Guid? EmissionPoint { get; set; }
        /// <summary>
        /// These are non-nullable Guids, so a row that never had them set stores Guid.Empty.
        /// </summary>
        public Guid M21Why { get; set; }
        public Guid M21Variance { get; set; }
        public int TargetSampleTime { get; set; }
        public int TargetDwellTime { get; set; }
        public bool BarcodeScanned { get; set; }
        public bool ManualEntryGps { get; set; }
        public bool ExtensionProbeUsed { get; set; }
        /// <summary>
        /// [Ignore] keeps sqlite-net from mapping this to a column. It must be loaded and set
        /// separately after the row is read.
        /// </summary>
        [Ignore] public IComponent Component { get; set; }
        /// <summary>
        /// InspectorId as text; text that is not a Guid clears it.
        /// </summary>
        [Ignore]
        public string InspectorIdString
        {
            // Returns null when InspectorId is null. Otherwise it returns the Guid's default form:
            // lowercase hex in hyphen-separated groups.
            get => InspectorId?.ToString();
            // TryParse fails on null, empty or malformed text, and the setter then stores null
            // instead of throwing. For example, assigning "abc" silently clears an existing
            // inspector.
            set => InspectorId = Guid.TryParse(value, out var id) ? id : null;
        }
    }
}
