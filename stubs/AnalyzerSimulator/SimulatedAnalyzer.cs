// Stands in for an analyzer (phx21, phx42, TVA 1000B or TVA 2020): its reading, flame, clock, calibrations,
// memory and, on a TVA, the menu its remote buttons walk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AnalyzerSimulator
{
    /// <summary>
    /// One simulated analyzer; answers the device commands of the line protocol (see Program).
    /// </summary>
    public class SimulatedAnalyzer
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>A TVA's menu: Next highlights the next item, Select opens it and, on its screen, goes back.</summary>
        private static readonly string[] TvaMenu = { "Run", "Setup", "Info" };
        private readonly List<Calibration> _calibrations = new List<Calibration>();
        private readonly byte[] _memory = new byte[65536];
        private TimeSpan _clockOffset;
        private bool _running;
        private string _failSafe = "none";
        private int _tvaItem;
        private bool _tvaScreenOpen;

        public SimulatedAnalyzer(string type, string serial)
        {
            Type = type;
            Serial = serial;
        }

        /// <summary>"phx21", "phx42", "tva1000b" or "tva2020".</summary>
        public string Type { get; }

        public string Serial { get; }

        public double Ppm { get; set; }

        private bool IsTva => Type.StartsWith("tva", StringComparison.Ordinal);

        private DateTime Now => DateTime.Now + _clockOffset;

        /// <summary>
        /// Runs one command (the words after the serial) and returns the reply payload; throws
        /// ArgumentException for a command it does not know or bad arguments.
        /// </summary>
        public string Handle(string[] words)
        {
            switch (words[0])
            {
                case "connect":
                    return Type;
                case "poll":
                    return string.Format(Inv, "{0:R} {1} {2}", Ppm, _running ? 1 : 0, Properties());
                case "ignite":
                    if (IsTva && (!_tvaScreenOpen || _tvaItem != 0))
                    {
                        throw new ArgumentException("Select Run on the TVA before igniting");
                    }
                    if (IsTva && _running)
                    {
                        throw new ArgumentException("The TVA's flame is already lit");
                    }
                    _running = true;
                    return "";
                case "stop":
                    _running = false;
                    return "";
                case "settime":
                    _clockOffset = DateTime.Parse(words[1], Inv) - DateTime.Now;
                    return "";
                case "gencal":
                    GenerateCalibration(double.Parse(words[1], Inv));
                    return "";
                case "setcal":
                    SetCalibration(int.Parse(words[1], Inv), double.Parse(words[2], Inv), words[5] == "1" || words[5] == "true");
                    return "";
                case "cals":
                    return string.Join(";", _calibrations.OrderBy(c => c.Index).Select(Format));
                case "cal":
                    var index = int.Parse(words[1], Inv);
                    return Format(_calibrations.FirstOrDefault(c => c.Index == index) ?? new Calibration { Index = index });
                case "delrange":
                    var from = double.Parse(words[1], Inv);
                    var to = double.Parse(words[2], Inv);
                    _calibrations.RemoveAll(c => c.Ppm >= from && c.Ppm <= to);
                    return "";
                case "delcals":
                    _calibrations.Clear();
                    return "";
                case "read":
                    return Convert.ToBase64String(Read(int.Parse(words[1], Inv)));
                case "write":
                    Write(int.Parse(words[1], Inv), words.Length > 2 ? Convert.FromBase64String(words[2]) : new byte[0]);
                    return "";
                case "failsafe":
                    if (words.Length > 1)
                    {
                        _failSafe = words[1] == "true" || words[1] == "false" ? words[1] : "none";
                    }
                    return _failSafe;
                case "tva" when IsTva:
                    PressTvaButton(words[1]);
                    return "";
                default:
                    throw new ArgumentException($"{Type} does not know '{words[0]}'");
            }
        }

        /// <summary>
        /// The keys are those the app reads; the gas gauge's key is the app's label for it
        /// (AppResources.TankPressure on a phx21, AppResources.HPH2 on a phx42).
        /// </summary>
        private string Properties()
        {
            var status = _running ? "Running" : "Idle";
            if (IsTva)
            {
                return "Status=" + (_tvaScreenOpen ? TvaMenu[_tvaItem] : "Menu: " + TvaMenu[_tvaItem]) + (_running ? " (flame lit)" : "");
            }
            return Type == "phx21"
                ? $"BatteryVoltage=8.4;Tank pressure=1450;Status={status}"
                : $"SamplePressure=-2.1;CombustionPressure=-1.4;BatteryStatus=Discharging;BatteryCharge=87;HPH2=1620;Altitude=120;Status={status}";
        }

        private void PressTvaButton(string button)
        {
            if (button == "select")
            {
                _tvaScreenOpen = !_tvaScreenOpen;
            }
            else if (button == "next" && !_tvaScreenOpen)
            {
                _tvaItem = (_tvaItem + 1) % TvaMenu.Length;
            }
            else if (button == "next")
            {
                throw new ArgumentException($"Next does nothing on the TVA's {TvaMenu[_tvaItem]} screen; Select goes back to the menu");
            }
            else
            {
                throw new ArgumentException($"The TVA has no '{button}' button");
            }
        }

        /// <summary>
        /// A phx21 has six slots: the slot already holding this ppm, else the first free one, else
        /// the last. A phx42 keeps one entry per ppm.
        /// </summary>
        private void GenerateCalibration(double ppm)
        {
            var same = _calibrations.FirstOrDefault(c => c.Ppm == ppm && c.Valid);
            int index;
            if (same != null)
            {
                index = same.Index;
            }
            else if (Type == "phx21")
            {
                index = Enumerable.Range(0, 6).FirstOrDefault(i => !_calibrations.Any(c => c.Index == i && c.Valid), 5);
            }
            else
            {
                index = _calibrations.Count == 0 ? 0 : _calibrations.Max(c => c.Index) + 1;
            }
            SetCalibration(index, ppm, true);
        }

        private void SetCalibration(int index, double ppm, bool valid)
        {
            _calibrations.RemoveAll(c => c.Index == index);
            _calibrations.Add(new Calibration { Index = index, Ppm = ppm, Valid = valid, Time = Now });
        }

        private static string Format(Calibration c)
        {
            return string.Format(Inv, "{0},{1},{2:R},{3}", c.Index, c.Valid ? 1 : 0, c.Ppm,
                c.Time == default ? "" : c.Time.ToString("s", Inv));
        }

        /// <summary>
        /// Data are stored as a 4-byte length followed by the bytes; an unset or bad length reads
        /// as no data.
        /// </summary>
        private byte[] Read(int offset)
        {
            var length = BitConverter.ToInt32(_memory, offset);
            if (length <= 0 || offset + 4 + length > _memory.Length)
            {
                return new byte[0];
            }
            return _memory.Skip(offset + 4).Take(length).ToArray();
        }

        private void Write(int offset, byte[] data)
        {
            if (offset < 0 || offset + 4 + data.Length > _memory.Length)
            {
                throw new ArgumentException($"{data.Length} bytes at {offset} do not fit the memory");
            }
            BitConverter.GetBytes(data.Length).CopyTo(_memory, offset);
            data.CopyTo(_memory, offset + 4);
        }

        private class Calibration
        {
            public int Index;
            public double Ppm;
            public bool Valid;
            public DateTime Time;
        }
    }
}
