// Stands in for the analyzer link (Bluetooth serial): one TCP connection to the AnalyzerSimulator.
using System;
using System.IO;
using System.Net.Sockets;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Sends one request line and reads its reply, one request at a time.
    /// </summary>
    internal sealed class SimulatorConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private readonly object _lock = new object();

        public SimulatorConnection(string host, int port)
        {
            _client = new TcpClient(host, port);
            _reader = new StreamReader(_client.GetStream());
            _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>
        /// Returns the payload of an OK reply; an ERR reply throws InvalidOperationException, a
        /// broken link IOException.
        /// </summary>
        public string Send(string request)
        {
            string reply;
            lock (_lock)
            {
                try
                {
                    _writer.WriteLine(request);
                    reply = _reader.ReadLine();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    throw new IOException("The analyzer link is closed.", e);
                }
            }
            if (reply == null)
            {
                throw new IOException("The analyzer closed the link.");
            }
            if (reply.StartsWith("ERR", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(reply.Substring(3).Trim());
            }
            return reply.Length > 3 ? reply.Substring(3) : "";
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
