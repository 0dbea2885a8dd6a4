using System.Net.NetworkInformation;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Util
{
    /// <summary>
    /// Tells the user why a call to the back office failed: no network at all, or the server.
    /// </summary>
    public class CheckCyvoTroConnection
    {
        public void CheckInternetConnection(IDialogService dialogService)
        {
            var message = NetworkInterface.GetIsNetworkAvailable()
                ? AppResources.PleaseSeeLogsForMoreDetails
                : AppResources.NotConnected;
            dialogService.ShowOk(AppResources.ConnectionFailed, message);
        }
    }
}
