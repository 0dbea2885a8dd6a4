namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// One calibration point of an analyzer.
    /// </summary>
    public class PpmCalibrationInfo
    {
        public bool IsValid { get; set; }

        public double Ppm { get; set; }

        /// <summary>
        /// When the point was taken, as "yyyy/MM/dd_HH:mm:ss".
        /// </summary>
        public string Timestamp { get; set; }
    }
}
