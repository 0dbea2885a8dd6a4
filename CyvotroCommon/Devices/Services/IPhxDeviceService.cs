using System;
using System.Collections.Generic;
using System.ComponentModel;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// A flame ionization analyzer (phx21, phx42, TVA): flame, readings, calibrations and memory.
    /// </summary>
    public interface IPhxDeviceService : IDeviceService, IAnalyzerDeviceService, INotifyPropertyChanged
    {
        /// <summary>
        /// True while the flame is lit; a change raises PropertyChanged.
        /// </summary>
        bool IsRunning { get; }

        string Status { get; }

        bool IsPollingData { get; }

        event EventHandler StatusChanged;

        event Action<ReadingUpdatedEventArgs> ReadingUpdated;

        event EventHandler<DataPolledEventArgs> PhxDataPolled;

        event Action<DeviceEventArgs> Disconnected;

        /// <summary>
        /// Ignites the flame.
        /// </summary>
        void Start();

        /// <summary>
        /// Puts the flame out.
        /// </summary>
        void Stop();

        /// <summary>
        /// Polls the device every intervalMs, raising ReadingUpdated and PhxDataPolled.
        /// </summary>
        void StartPollingData(int intervalMs);

        /// <summary>
        /// The current reading in ppm.
        /// </summary>
        double GetPpm();

        /// <summary>
        /// Stores a calibration point for the gas now applied, of the given ppm.
        /// </summary>
        void GenerateCalibration(float ppm);

        IEnumerable<PpmCalibrationInfo> GetAllCalibrations();

        PpmCalibrationInfo GetCalibration(int index);

        void SetPpmCalibration(int index, int ppm, int a, int b, bool valid);

        /// <summary>
        /// Reads the data stored in the device's memory.
        /// </summary>
        byte[] ReadMemory();

        /// <summary>
        /// Writes the data, with its length, to the device's memory.
        /// </summary>
        void WriteMemoryWithLength(byte[] data);

        /// <summary>
        /// As WriteMemoryWithLength, in the background; onDone or onError is called when it ends.
        /// </summary>
        void WriteMemoryWithLengthAsync(byte[] data, Action onDone, Action<Exception> onError);
    }
}
