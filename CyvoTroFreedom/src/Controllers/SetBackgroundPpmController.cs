/*
 * Sets the background PPM reading, either from the first connected device or, when no device is
 * usable, from a manually entered value. Without a device it offers ManualPpmDialog only if some
 * analyzer allows manual entry, and stores the entered value in the shared context. With a device,
 * the device must be running and the CMM BackgroundDisabled setting must be off; the device's
 * current PPM then becomes its last background reading. Each success shows a toast and publishes
 * BackgroundPpmSetEvent with the value.
 */
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Events;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers
{
    public class SetBackgroundPpmController
    {
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly IDialogService _dialogService;
        private readonly IToastService _toastService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly FreedomContext _context;

        public SetBackgroundPpmController(IDeviceManagerService deviceManagerService, IDialogService dialogService, IToastService toastService, IEventAggregator eventAggregator, IDatabaseProvider databaseProvider,
            FreedomContext context)
        {
            _deviceManagerService = deviceManagerService;
            _dialogService = dialogService;
            _toastService = toastService;
            _eventAggregator = eventAggregator;
            _databaseProvider = databaseProvider;
            _context = context;
        }

        public async Task SetBackgroundPpm()
        {
            // Only the first connected device is considered, and it counts as absent when it is
            // not an IPhxDeviceService.
            var deviceService = _deviceManagerService.ConnectedDevices?.FirstOrDefault() as IPhxDeviceService;
            if (deviceService == null)
            {
                //If not analyzers exist then you really can't do anything with this; however due to manual recordings managed in the database model we actually can set
                //the background even without an analyzer
                if ((await _databaseProvider.GetMobileDatabase().Analyzers.GetAllAsync()).Where(a => a.AllowManualEntry).Any())
                {
                    // The cancel button text depends on whether a manual analyzer is already
                    // selected in the context.
                    var cancelText = _context.SelectedManualAnalyzer != null
                        ? AppResources.Cancel
                        : AppResources.CancelINeedToConnect;
                    var r = await _dialogService.ShowDialogAsync("ManualPpmDialog", new DialogParameters
                    {
                        {"Title", AppResources.SetBackgroundPPM},
                        {"SaveButtonText", AppResources.SetBackground},
                        {"CancelButtonText", cancelText}
                    });
                    // A dialog closed without a PPM parameter leaves the manual background
                    // unchanged and shows no toast.
                    if (r == null || !r.Parameters.ContainsKey("PPM"))
                        return;
                    var bg = r.Parameters.GetValue<decimal>("PPM");
                    _context.ManualBackgroundPpm = bg;

                    _toastService.Toast(string.Format(AppResources.BackgroundPPMSet, bg));
                    // The event carries a double, so the decimal entry is converted.
                    _eventAggregator.GetEvent<BackgroundPpmSetEvent>().Publish((double)bg);
                    return;
                }
                // Reached only when no device is usable and no analyzer allows manual entry.
                _dialogService.ShowOk(AppResources.NotConnected, AppResources.YouMustBeConnectedForBackground);
                return;
            }
            if (!deviceService.IsRunning)
            {
                _dialogService.ShowOk(AppResources.NotIgnited, AppResources.MustBeIgnitedToSetBackground);
                return;
            }

            if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("CMM", "BackgroundDisabled"))
            {
                _dialogService.ShowOk(AppResources.BackgroundDisabled, AppResources.SettingTheBackgroundIsDisabled);
                return;
            }

            var bgPpm = deviceService.GetPpm();
           
            // Stored on the device service itself, while the manual value lives in the context.
            deviceService.LastBackgroundReading = bgPpm;
            _toastService.Toast(string.Format(AppResources.BackgroundPPMSet, bgPpm));
            _eventAggregator.GetEvent<BackgroundPpmSetEvent>().Publish(bgPpm);
        }
    }
}
