using System;

namespace Cyvotro.Common.Devices.Services
{
    /// <summary>
    /// A TVA analyzer, driven through its buttons and commands.
    /// </summary>
    public interface ITvaDeviceService
    {
        event EventHandler<TvaErrorEventArgs> TvaError;

        void PressSelectButton();

        void PressNextButton();

        void Ignite();

        void Command(string command);
    }
}
