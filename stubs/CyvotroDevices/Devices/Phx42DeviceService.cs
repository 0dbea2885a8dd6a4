// Stands in for the phx42 device service (Bluetooth): a phx42 of the AnalyzerSimulator.
using System;
using System.Globalization;
using Cyvotro.Common.Devices.Services;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// A phx42: its clock, calibration entries by ppm, and its M21 fail-safe state.
    /// </summary>
    public class Phx42DeviceService : PhxDeviceService, IPhx42DeviceService
    {
        public Phx42DeviceService(string host, int port, string serialNumber)
            : base(host, port, serialNumber, DeviceType.PHX42)
        {
        }

        public event EventHandler<CommandErrorEventArgs> CommandError;

        public void SetTime(DateTime time)
        {
            Send("settime " + time.ToString("s", CultureInfo.InvariantCulture));
        }

        public void DeleteCalEntryRange(float from, float to)
        {
            Send(string.Format(CultureInfo.InvariantCulture, "delrange {0:R} {1:R}", from, to));
        }

        public void DeleteCalibrations()
        {
            Send("delcals");
        }

        /// <summary>
        /// Whether the analyzer passed its daily calibration; null when it does not say.
        /// </summary>
        public bool? GetM21FailSafe()
        {
            var reply = Send("failsafe");
            return reply == "none" ? (bool?)null : reply == "true";
        }
    }
}
