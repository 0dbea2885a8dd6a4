using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Android.Host;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>
    /// stubs/AnalyzerSimulator started from its build output on a free port, with
    /// simulate.dat in the app's data folder and FREEDOM_SIM_PORT pointing at it.
    /// </summary>
    public sealed class Simulator : IDisposable
    {
        private readonly Process _process;
        private readonly int _port;
        private readonly string _previousPort = Environment.GetEnvironmentVariable("FREEDOM_SIM_PORT");

        public Simulator()
        {
            _port = AppHarness.FreePort();
            var dll = AppHarness.StubDll("AnalyzerSimulator");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { dll, "--port", _port.ToString() })
            {
                start.ArgumentList.Add(arg);
            }
            _process = Process.Start(start);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            for (var i = 0; Send("list") == null; i++)
            {
                Assert.True(i < 300 && !_process.HasExited, $"AnalyzerSimulator ({dll}) did not start");
                Thread.Sleep(100);
            }
            Environment.SetEnvironmentVariable("FREEDOM_SIM_PORT", _port.ToString());
        }

        /// <summary>simulate.dat in the data folder of the app about to start (call from the seed hook).</summary>
        public static void Mark()
        {
            var marker = Path.Combine(AndroidDevice.DataDirectory, "storage", "Documents", "CyvoTro", "simulate.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, "");
        }

        /// <summary>One command line; its reply, or null when the simulator cannot be reached.</summary>
        public string Send(string line)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", _port);
                using var stream = client.GetStream();
                using var writer = new StreamWriter(stream) { AutoFlush = true };
                using var reader = new StreamReader(stream);
                writer.WriteLine(line);
                return reader.ReadLine();
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FREEDOM_SIM_PORT", _previousPort);
            try
            {
                _process.Kill(true);
                _process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
        }
    }
}
