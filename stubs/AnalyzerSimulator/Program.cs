// Stands in for the analyzers: serves a simulated phx21, phx42, TVA 1000B and TVA 2020 on a loopback
// TCP port.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AnalyzerSimulator
{
    /// <summary>
    /// Line protocol, the same on TCP and on standard input: one request a line, one reply a line,
    /// "OK [payload]" or "ERR message".
    /// <list type="bullet">
    /// <item>"list": the analyzers offered, "type serial;type serial".</item>
    /// <item>"SERIAL command [args]": a device command (see SimulatedAnalyzer.Handle).</item>
    /// <item>"ppm VALUE [SERIAL]": sets the reading of one or all analyzers.</item>
    /// <item>"drop": closes every TCP client (a lost connection); "quit": ends the simulator.</item>
    /// </list>
    /// </summary>
    public static class Program
    {
        private static readonly object Lock = new object();
        private static readonly List<TcpClient> Clients = new List<TcpClient>();
        private static readonly List<SimulatedAnalyzer> Analyzers = new List<SimulatedAnalyzer>();

        public static int Main(string[] args)
        {
            var port = 5521;
            string phx21 = "phx21-0001", phx42 = "phx42-0001", tva1000b = "tva1000b-0001", tva2020 = "tva2020-0001";
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--phx21": phx21 = args[i + 1]; break;
                    case "--phx42": phx42 = args[i + 1]; break;
                    case "--tva1000b": tva1000b = args[i + 1]; break;
                    case "--tva2020": tva2020 = args[i + 1]; break;
                    default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
                }
            }
            Analyzers.Add(new SimulatedAnalyzer("phx21", phx21));
            Analyzers.Add(new SimulatedAnalyzer("phx42", phx42));
            Analyzers.Add(new SimulatedAnalyzer("tva1000b", tva1000b));
            Analyzers.Add(new SimulatedAnalyzer("tva2020", tva2020));

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Analyzer simulator on 127.0.0.1:{port}: phx21 {phx21}, phx42 {phx42}, tva1000b {tva1000b}, tva2020 {tva2020}. Type e.g. 'ppm 12.5', 'quit'.");
            Task.Run(() => Accept(listener));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                {
                    return 0;
                }
                if (line.Trim().Length > 0)
                {
                    Console.WriteLine(Handle(line));
                }
            }
            // Without a console (started in the background) it serves until it is stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static async Task Accept(TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (Lock)
                {
                    Clients.Add(client);
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(Handle(line));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (Lock)
                {
                    Clients.Remove(client);
                }
            }
        }

        private static string Handle(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            lock (Lock)
            {
                try
                {
                    switch (words[0])
                    {
                        case "list":
                            return "OK " + string.Join(";", Analyzers.Select(a => a.Type + " " + a.Serial));
                        case "ppm":
                            var ppm = double.Parse(words[1], CultureInfo.InvariantCulture);
                            foreach (var analyzer in Analyzers.Where(a => words.Length < 3 || a.Serial == words[2]))
                            {
                                analyzer.Ppm = ppm;
                            }
                            return "OK";
                        case "drop":
                            Clients.ForEach(c => c.Close());
                            return "OK";
                    }
                    var device = Analyzers.FirstOrDefault(a => a.Serial == words[0]);
                    if (device == null || words.Length < 2)
                    {
                        return $"ERR no analyzer '{words[0]}'";
                    }
                    return ("OK " + device.Handle(words.Skip(1).ToArray())).TrimEnd();
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    return "ERR " + e.Message;
                }
            }
        }
    }
}
