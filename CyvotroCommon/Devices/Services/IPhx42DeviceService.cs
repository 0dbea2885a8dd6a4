using System;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// A phx42: its clock, its calibration entries and its command errors.
    /// </summary>
    public interface IPhx42DeviceService : IPhxDeviceService
    {
        event EventHandler<CommandErrorEventArgs> CommandError;

        void SetTime(DateTime time);

        /// <summary>
        /// Deletes the calibration entries whose ppm lies from..to, both included.
        /// </summary>
        void DeleteCalEntryRange(float from, float to);

        void DeleteCalibrations();
    }
}
