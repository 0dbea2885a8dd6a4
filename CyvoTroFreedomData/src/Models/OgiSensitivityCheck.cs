/*
 * Plain row recording one camera sensitivity check: who ran it, the gas cylinder and camera used,
 * the weather and test conditions, optional image and video tag windows, and a set of yes/no
 * checks. Its one behaviour, IsFromToday, turns the stored Timestamp into local time before
 * comparing its date with today's.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table OGISensitivityCheck.
    /// </summary>
    public class OgiSensitivityCheck
    {
        public Guid Id { get; set; }
        public Guid TechId { get; set; }
        public string TechName { get; set; }
        public DateTime Timestamp { get; set; }
        public string CylinderID { get; set; }
        public string GasMixture { get; set; }
        public string CameraMake { get; set; }
        public string CameraModel { get; set; }
        public string CameraSerial { get; set; }
        public double Temperature { get; set; }
        public double WindSpeed { get; set; }
        public string SelectedWindDirection { get; set; }
        public double Pressure { get; set; }
        public string SelectedCloudCover { get; set; }
        public string SelectedMoisture { get; set; }
        public double Distance { get; set; }
        public double FlowRate { get; set; }
        public DateTime? ImageTagStart { get; set; }
        public DateTime? ImageTagEnd { get; set; }
        public DateTime? VideoTagStart { get; set; }
        public DateTime? VideoTagEnd { get; set; }
        /// <summary>
        /// These answers are nullable, so null stays apart from false and code reading them must
        /// handle three states.
        /// </summary>
        public bool? CameraOn { get; set; }
        public bool? LiveIRInViewfinder { get; set; }
        public bool? NoErrors { get; set; }
        public bool? FocusProperly { get; set; }
        public bool? HighSensitivityWorks { get; set; }
        public bool? EnhancedWorks { get; set; }
        public bool? IRWorks { get; set; }
        public long CameraDeltaInSeconds { get; set; }

        /// <summary>
        /// True when the check was recorded today, local time; Timestamp is stored as UTC.
        /// </summary>
        public bool IsFromToday()
        {
            // A Local stamp is used as it is, while Utc and Unspecified are both read as UTC and
            // moved to local time. For example, 02:00 UTC read in a zone five hours behind becomes
            // 21:00 on the previous local day, so the check is not from today even though its UTC
            // date is.
            var stamp = Timestamp.Kind == DateTimeKind.Local ? Timestamp : DateTime.SpecifyKind(Timestamp, DateTimeKind.Utc).ToLocalTime();
            return stamp.Date == DateTime.Today;
        }
    }
}
