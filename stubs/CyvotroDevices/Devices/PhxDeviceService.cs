// Stands in for the analyzer device services: a phx analyzer driven over the AnalyzerSimulator's TCP port.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// One simulated analyzer: its link, flame, polling, calibrations and memory. A broken link
    /// disconnects it.
    /// </summary>
    public abstract class PhxDeviceService : IPhxDeviceService
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly string _host;
        private readonly int _port;
        private readonly string _address;
        private readonly Phx21 _memory;
        private SimulatorConnection _connection;
        private CancellationTokenSource _polling;
        private bool _isRunning;
        private string _status;

        /// <param name="serialNumber">The serial the simulator knows the analyzer by.</param>
        protected PhxDeviceService(string host, int port, string serialNumber, DeviceType deviceType)
        {
            _host = host;
            _port = port;
            _address = serialNumber;
            SerialNumber = serialNumber;
            DeviceType = deviceType;
            _memory = new TcpPhx21(Send);
        }

        public event Action<DeviceEventArgs> Connected;
        public event Action<DeviceEventArgs> Disconnected;
        public event EventHandler StatusChanged;
        public event Action<ReadingUpdatedEventArgs> ReadingUpdated;
        public event EventHandler<DataPolledEventArgs> PhxDataPolled;
        public event PropertyChangedEventHandler PropertyChanged;

        public string SerialNumber { get; protected set; }

        public DeviceType DeviceType { get; }

        public bool IsConnected => _connection != null;

        public bool IsRunning => _isRunning;

        public string Status => _status;

        public bool IsPollingData => _polling != null;

        public double? LastBackgroundReading { get; set; }

        public void Connect(string clientName, string userName, string password)
        {
            Task.Run(() =>
            {
                SimulatorConnection connection = null;
                try
                {
                    connection = new SimulatorConnection(_host, _port);
                    connection.Send(_address + " connect");
                    if (Interlocked.CompareExchange(ref _connection, connection, null) != null)
                    {
                        connection.Dispose();
                        return;
                    }
                    SetStatus("Connected");
                    Connected?.Invoke(new DeviceEventArgs());
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is System.Net.Sockets.SocketException)
                {
                    connection?.Dispose();
                    SetStatus("Connection failed: " + e.Message);
                }
            });
        }

        public void Disconnect()
        {
            var connection = Interlocked.Exchange(ref _connection, null);
            if (connection == null)
            {
                return;
            }
            Interlocked.Exchange(ref _polling, null)?.Cancel();
            connection.Dispose();
            SetStatus("Disconnected");
            Disconnected?.Invoke(new DeviceEventArgs());
        }

        public void Start()
        {
            Send("ignite");
            SetRunning(true);
        }

        public void Stop()
        {
            Send("stop");
            SetRunning(false);
        }

        public void StartPollingData(int intervalMs)
        {
            var polling = new CancellationTokenSource();
            Interlocked.Exchange(ref _polling, polling)?.Cancel();
            Task.Run(async () =>
            {
                while (!polling.IsCancellationRequested)
                {
                    try
                    {
                        var (ppm, properties) = Poll();
                        ReadingUpdated?.Invoke(new ReadingUpdatedEventArgs(ppm));
                        PhxDataPolled?.Invoke(this, new DataPolledEventArgs(ppm, properties));
                    }
                    catch (IOException)
                    {
                        return;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    await Task.Delay(intervalMs).ConfigureAwait(false);
                }
            });
        }

        public double GetPpm()
        {
            return Poll().Ppm;
        }

        public void GenerateCalibration(float ppm)
        {
            Send(string.Format(Inv, "gencal {0:R}", ppm));
        }

        public IEnumerable<PpmCalibrationInfo> GetAllCalibrations()
        {
            var reply = Send("cals");
            return reply.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ParseCalibration).Where(c => c.IsValid).ToList();
        }

        public PpmCalibrationInfo GetCalibration(int index)
        {
            return ParseCalibration(Send(string.Format(Inv, "cal {0}", index)));
        }

        public void SetPpmCalibration(int index, int ppm, int a, int b, bool valid)
        {
            Send(string.Format(Inv, "setcal {0} {1} {2} {3} {4}", index, ppm, a, b, valid ? 1 : 0));
        }

        public byte[] ReadMemory()
        {
            return _memory.ReadDataFromStoredLength(0);
        }

        public void WriteMemoryWithLength(byte[] data)
        {
            _memory.WriteDataWithLength(0, data);
        }

        public void WriteMemoryWithLengthAsync(byte[] data, Action onDone, Action<Exception> onError)
        {
            Task.Run(() =>
            {
                try
                {
                    WriteMemoryWithLength(data);
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                    return;
                }
                onDone?.Invoke();
            });
        }

        /// <summary>
        /// Sends a command for this analyzer and returns the reply; a broken link disconnects it.
        /// </summary>
        protected string Send(string command)
        {
            var connection = _connection ?? throw new InvalidOperationException($"{SerialNumber} is not connected.");
            try
            {
                return connection.Send(_address + " " + command);
            }
            catch (IOException)
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Reply: "ppm running(0|1) key=value;key=value".
        /// </summary>
        private (double Ppm, Dictionary<string, string> Properties) Poll()
        {
            var parts = Send("poll").Split(' ', 3);
            var properties = new Dictionary<string, string>();
            foreach (var pair in parts.Length > 2 ? parts[2].Split(';') : new string[0])
            {
                var keyValue = pair.Split('=', 2);
                if (keyValue.Length == 2)
                {
                    properties[keyValue[0]] = keyValue[1];
                }
            }
            SetRunning(parts[1] == "1");
            if (properties.TryGetValue("Status", out var status))
            {
                SetStatus(status);
            }
            return (double.Parse(parts[0], Inv), properties);
        }

        /// <summary>
        /// Entry: "index,valid(0|1),ppm,time" with the time ISO 8601 in the device's clock.
        /// </summary>
        private static PpmCalibrationInfo ParseCalibration(string entry)
        {
            var fields = entry.Split(',');
            return new PpmCalibrationInfo
            {
                IsValid = fields[1] == "1",
                Ppm = double.Parse(fields[2], Inv),
                Timestamp = fields[3].Length == 0 ? "" : DateTime.Parse(fields[3], Inv).ToString("yyyy/MM/dd_HH:mm:ss", Inv)
            };
        }

        private void SetRunning(bool running)
        {
            if (_isRunning != running)
            {
                _isRunning = running;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
            }
        }

        private void SetStatus(string status)
        {
            if (_status != status)
            {
                _status = status;
                StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
