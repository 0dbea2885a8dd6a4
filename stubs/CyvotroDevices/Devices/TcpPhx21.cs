// Stands in for the phx21 driver: memory reads and writes sent to the AnalyzerSimulator.
using System;
using System.Globalization;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// A phx21 reached over the simulator's TCP port.
    /// </summary>
    public class TcpPhx21 : Phx21
    {
        private readonly Func<string, string> _send;

        public TcpPhx21(string host, int port, string serial)
        {
            var connection = new SimulatorConnection(host, port);
            _send = command => connection.Send(serial + " " + command);
        }

        /// <param name="send">Sends a command to this phx21 and returns the reply.</param>
        internal TcpPhx21(Func<string, string> send)
        {
            _send = send;
        }

        public override byte[] ReadDataFromStoredLength(int offset)
        {
            return Convert.FromBase64String(_send(string.Format(CultureInfo.InvariantCulture, "read {0}", offset)));
        }

        public override void WriteDataWithLength(int offset, byte[] data)
        {
            _send(string.Format(CultureInfo.InvariantCulture, "write {0} {1}", offset, Convert.ToBase64String(data)));
        }
    }
}
