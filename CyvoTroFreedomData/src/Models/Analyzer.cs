using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table Analyzer: an instrument known by its serial number. IsNew marks one first seen
    /// on this device; CalibrationLog holds the last calibration log read from it.
    /// </summary>
    public class Analyzer
    {
        public Guid Id { get; set; }
        public string SerialNumber { get; set; }
        public string Model { get; set; }
        public Guid AnalyzerModelId { get; set; }
        public Guid TypeId { get; set; }
        public int PegFactor { get; set; }
        public bool AllowManualEntry { get; set; }
        public byte[] CalibrationLog { get; set; }
        public bool IsNew { get; set; }

        public override string ToString() => SerialNumber;
    }
}
