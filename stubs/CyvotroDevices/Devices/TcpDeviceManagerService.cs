// Stands in for the analyzer manager in simulation: finds the AnalyzerSimulator's analyzers over loopback TCP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Reaches the simulator at FREEDOM_SIM_HOST (default 127.0.0.1) and FREEDOM_SIM_PORT (default
    /// 5521).
    /// </summary>
    public class TcpDeviceManagerService : DeviceManagerService
    {
        private readonly string _host;
        private readonly int _port;

        public TcpDeviceManagerService()
        {
            _host = Environment.GetEnvironmentVariable("FREEDOM_SIM_HOST") ?? "127.0.0.1";
            var port = Environment.GetEnvironmentVariable("FREEDOM_SIM_PORT");
            _port = port == null ? 5521 : int.Parse(port, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The simulator's list, "type serial;type serial"; none when it cannot be reached.
        /// </summary>
        protected override IEnumerable<PhxDeviceService> Search()
        {
            string reply;
            try
            {
                using (var connection = new SimulatorConnection(_host, _port))
                {
                    reply = connection.Send("list");
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is InvalidOperationException)
            {
                return Enumerable.Empty<PhxDeviceService>();
            }
            var found = new List<PhxDeviceService>();
            foreach (var entry in reply.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var words = entry.Split(' ');
                if (words[0] == "phx21")
                {
                    found.Add(new Phx21DeviceService(_host, _port, words[1]));
                }
                else if (words[0] == "phx42")
                {
                    found.Add(new Phx42DeviceService(_host, _port, words[1]));
                }
                else if (words[0] == "tva1000b")
                {
                    found.Add(new TvaDeviceService<Tva>(_host, _port, words[1]));
                }
                else if (words[0] == "tva2020")
                {
                    found.Add(new TvaDeviceService<Tva2020>(_host, _port, words[1]));
                }
            }
            return found;
        }
    }
}
