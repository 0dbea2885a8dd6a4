// Stands in for the TVA device service (Bluetooth): a TVA driven with the commands of its protocol.
using System;
using Cyvotro.Common.Devices.Services;

namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// A TVA 1000B (Tva) or TVA 2020 (Tva2020); the user types its serial number.
    /// </summary>
    public class TvaDeviceService<TProtocol> : PhxDeviceService, ITvaDeviceService
    {
        public TvaDeviceService(string host, int port, string serialNumber)
            : base(host, port, serialNumber, typeof(TProtocol) == typeof(Tva2020) ? DeviceType.TVA2020 : DeviceType.TVA1000B)
        {
        }

        public event EventHandler<TvaErrorEventArgs> TvaError;

        public new string SerialNumber
        {
            get => base.SerialNumber;
            set => base.SerialNumber = value;
        }

        public void PressSelectButton()
        {
            Command("select");
        }

        public void PressNextButton()
        {
            Command("next");
        }

        public void Ignite()
        {
            try
            {
                Start();
            }
            catch (InvalidOperationException e)
            {
                TvaError?.Invoke(this, new TvaErrorEventArgs(e.Message));
            }
        }

        /// <summary>
        /// Sends a command; an error the TVA reports raises TvaError.
        /// </summary>
        public void Command(string command)
        {
            try
            {
                Send("tva " + command);
            }
            catch (InvalidOperationException e)
            {
                TvaError?.Invoke(this, new TvaErrorEventArgs(e.Message));
            }
        }
    }
}
