namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// An analyzer that keeps the background reading last taken with it.
    /// </summary>
    public interface IAnalyzerDeviceService
    {
        /// <summary>
        /// The background in ppm, or null when none is set.
        /// </summary>
        double? LastBackgroundReading { get; set; }
    }
}
