/*
 * Holds the state behind the title bar: the analyzer PPM text, a GPS quality level with its label,
 * and optional context menu items, plus commands that open analyzer dialogs or set the background
 * PPM. The constructor wires everything. Event-aggregator subscriptions set the menu and the
 * manual-analyzer state. Device manager events attach to a connected device's readings. Location
 * service events drive the GPS level and a blocking dialog shown while location is disabled. After
 * construction, all updates arrive through these handlers rather than through calls from the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using MenuItem = CyvoTro.Freedom.Models.MenuItem;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Forms;

namespace CyvoTro.Freedom.ViewModels.Core
{
    internal class TitleBarViewModel : ViewModelBase
    {
        /// <summary>
        /// Ppm shows one of these placeholders or a formatted reading. "--" means no analyzer,
        /// "N/A" means a device that is not running, and "Manual" means a manual analyzer was set.
        /// </summary>
        private const string NotConnectedPpm = "--";
        private const string NotIgnitedPpm = "N/A";
        private const string ManualPpm = "Manual";
        private const double MetersToFt = 3.2808399;
        private readonly IDialogService _dialogService;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly ILocationService _locationService;
        private readonly IEventAggregator _eventAggregator;
        private readonly SetBackgroundPpmController _setBackgroundPpmController;
        /// <summary>
        /// Holds the dialog shown while location is disabled. It lets that dialog be closed when
        /// location returns and prevents a second one from opening.
        /// </summary>
        private UpdatableDialogPackage _currentDialog;
        /// <summary>
        /// The device whose ReadingUpdated handler is attached. It is only set for
        /// IPhxDeviceService devices.
        /// </summary>
        private IPhxDeviceService _connectedDevice;
        private GpsStatus _currentGpsStatus;

        public ICommand SetBackgroundCommand { get; }

        public enum GpsStatus
        {
            Off,
            None,
            Low,
            Med,
            High
        }

        public GpsStatus CurrentGpsStatus
        {
            get => _currentGpsStatus;
            set
            {
                // The early return is an equality check, so GpsStatusText is re-announced only on
                // a real change.
                if (value == _currentGpsStatus) return;

                SetProperty(ref _currentGpsStatus, value);
                RaisePropertyChanged(nameof(GpsStatusText));
            }
        }

        public string GpsStatusText
        {
            get
            {
                switch (CurrentGpsStatus)
                {
                    case GpsStatus.Off:
                    // Off (location disabled) and None (no usable fix) share the same label.
                    case GpsStatus.None:
                        return AppResources.NoGPS;
                    case GpsStatus.Low:
                        return AppResources.GPSWeak;
                    case GpsStatus.Med:
                        return AppResources.GPSGood;
                    case GpsStatus.High:
                        return AppResources.GPSGreat;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private string _ppm = NotConnectedPpm;
        private readonly object _setBackgroundLock = new object();
        private List<MenuItem> _contextMenuItems;
        /// <summary>
        /// Guarded by _setBackgroundLock. It is true from a SetBackground call until two seconds
        /// after that call finishes.
        /// </summary>
        private bool _isSettingBackground;

        public DelegateCommand AnalyzerCommand { get; }

        public string Ppm
        {
            get => _ppm;
            set => SetProperty(ref _ppm, value);
        }

        public List<MenuItem> ContextMenuItems
        {
            get => _contextMenuItems;
            // SetProperty only notifies on change, so ShowContextMenu is raised explicitly to keep
            // visibility in step with the list.
            protected set
            {
                SetProperty(ref _contextMenuItems, value);
                RaisePropertyChanged(nameof(ShowContextMenu));
            }
        }

        /// <summary>
        /// The getter always returns null, so a bound list reads back no selection after the change
        /// notification. Picking an item runs its command on a thread-pool task, and the same item
        /// can then be picked again.
        /// </summary>
        public MenuItem SelectedMenuItem
        {
            get => null;
            set
            {
                Task.Run(() => { value?.Command?.Execute(); });
                RaisePropertyChanged(nameof(SelectedMenuItem));
            }
        }

        public bool ShowContextMenu => ContextMenuItems != null && ContextMenuItems.Any();

        public TitleBarViewModel(INavigationService navigationService, ILoggingService loggingService,
            IDialogService dialogService, IDeviceManagerService deviceManagerService, ILocationService locationService, IEventAggregator eventAggregator, SetBackgroundPpmController setBackgroundPpmController) :
            base(navigationService, loggingService)
        {
            _dialogService = dialogService;
            _deviceManagerService = deviceManagerService;
            _locationService = locationService;
            _eventAggregator = eventAggregator;
            _setBackgroundPpmController = setBackgroundPpmController;
            AnalyzerCommand = new DelegateCommand(ExecuteAnalyzerCommand);
            SetBackgroundCommand = new DelegateCommand(SetBackground);
            // Subscribes to the SetContextMenuEvent and ManualAnalyzerSetEvent events. A non-null
            // manual analyzer shows "Manual", and null goes back to "--".
            _eventAggregator.GetEvent<SetContextMenuEvent>().Subscribe(SetContextMenuItems);
            _eventAggregator.GetEvent<ManualAnalyzerSetEvent>().Subscribe(analyzer =>
            {
                Ppm = analyzer != null ? ManualPpm : NotConnectedPpm;
            });
            _deviceManagerService.DeviceConnected += DeviceManagerService_DeviceConnected;
            _deviceManagerService.DeviceDisconnected += DeviceManagerService_DeviceDisconnected;
            _locationService.LocationChanged += LocationService_LocationChanged;
            _locationService.IsEnabledChanged += _locationService_IsEnabledChanged;
        }

        /// <summary>
        /// When location turns on, any open dialog is closed and forgotten. When it turns off, the
        /// status becomes Off and a dialog is shown if none is already open. All of its buttons are
        /// hidden, so only location being re-enabled dismisses it.
        /// </summary>
        private void _locationService_IsEnabledChanged(object sender, bool e)
        {
            if (_locationService.IsEnabled)
            {
                _currentDialog?.Close();
                _currentDialog = null;
                return;
            }

            CurrentGpsStatus = GpsStatus.Off;

            if (_currentDialog == null)
            {
                _currentDialog = new UpdatableDialogPackage();
                _currentDialog.SetForMessage(
                    "You must enable Location Services to use Freedom.",
                    null,
                    AppResources.Ok,
                    null,
                    null,
                    null,
                    "Please enable Location Services",
                    true,
                    true);
                _currentDialog.IsCancelButtonVisible = false;
                _currentDialog.IsNegativeButtonVisible = false;
                _currentDialog.IsPositiveButtonVisible = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The dialog receives the main-thread dispatcher under "UIAction" alongside
                    // the package.
                    Action<Action> uiAction = Device.BeginInvokeOnMainThread;
                    await _dialogService.ShowDialogAsync("EnableLocationDialog",
                        new DialogParameters
                            {{UpdatableDialogPackage.Key, _currentDialog}, {"UIAction", uiAction}});
                });
            }
        }

        private void ExecuteAnalyzerCommand()
        {
            try
            {
                // A null or empty device list opens the analyzer picker. Otherwise the details of
                // the connected analyzers are shown. Failures from the dialog service are only
                // logged.
                if (_deviceManagerService.ConnectedDevices == null || !_deviceManagerService.ConnectedDevices.Any())
                {
                    _dialogService.ShowDialog("AnalyzerListDialog");
                }
                else
                {
                    _dialogService.ShowDialog("AnalyzerDetailsDialog");
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        private void SetBackground()
        {
            // The test and set happen under one lock, so concurrent taps cannot both start a
            // background set. Repeat calls while the flag is true are dropped.
            lock(_setBackgroundLock)
            {
                if(_isSettingBackground)
                {
                    return;
                }

                _isSettingBackground = true;
            }
            
            try
            {
                _setBackgroundPpmController.SetBackgroundPpm();
            }
            finally
            {
                // The reset runs in finally, so it happens after success or an exception. Because
                // it is delayed by 2000 ms, taps within two seconds after completion are still
                // ignored.
                Task.Delay(2000).ContinueWith(t =>
                {
                    lock(_setBackgroundLock)
                    {
                        _isSettingBackground = false;
                    }
                });
            }
        }

        private void SetContextMenuItems(List<MenuItem> menuItems)
        {
            // Clearing first forces a change notification even when the same list instance is sent
            // again, because SetProperty would otherwise see no change. A null argument leaves the
            // menu hidden.
            ContextMenuItems = null;
            if (menuItems != null)
            {
                ContextMenuItems = menuItems;
            }
        }

        /// <summary>
        /// Builds diagnostic text for the GPS log entries. It contains the last fix with its
        /// accuracy in feet and its age in seconds, plus the average location if there is one.
        /// </summary>
        private string GetLocationStatus()
        {
            var location = _locationService.LastLocation;
            var text = string.Empty;
            if (location == null)
            {
                return "No last location";
            }

            var age = DateTime.UtcNow - location.LocationRetrievedDateTime;
            text = $"Last Location: ({location.Latitude}, {location.Longitude}, {location.Altitude:F0}, {location.Accuracy * MetersToFt:F1} ft, {age.TotalSeconds:F3} s ago)";
            
            var average = _locationService.AverageLocation;
            if (average == null)
            {
                text += "\nNo average location";
            }
            else
            {
                text += $"\nAverage Location: ({average.Latitude}, {average.Longitude}, {average.Accuracy * MetersToFt:F1} ft)";
            }

            return text;
        }

        /// <summary>
        /// Maps fix accuracy to a level after converting metres to feet. For example, 4 m gives
        /// 13.1 ft, which is High (15 ft or less), and 10 m gives 32.8 ft, which is Med. Up to 50
        /// ft is Med, up to 150 ft is Low, and 150 ft or more is None. Each branch also requires
        /// the level to differ, so logging only happens on transitions.
        /// </summary>
        private void LocationService_LocationChanged(object sender, LocationInfo locationInfo)
        {
            if (!_locationService.HasLocationFix &&
                CurrentGpsStatus != GpsStatus.None)
            {
                Log.Info("Location status changed to None: \n" + GetLocationStatus());
                CurrentGpsStatus = GpsStatus.None;
            }
            else if (_locationService.HasLocationFix)
            {
                var ft = locationInfo.Accuracy * MetersToFt;
                if (ft > 0 &&
                    ft <= 15.0 &&
                    CurrentGpsStatus != GpsStatus.High)
                {
                    Log.Info("Location status changed to High: \n" + GetLocationStatus());
                    CurrentGpsStatus = GpsStatus.High;
                }
                else if (ft > 15.0 &&
                         ft < 50.0 &&
                         CurrentGpsStatus != GpsStatus.Med)
                {
                    Log.Info("Location status changed to Medium: \n" + GetLocationStatus());
                    CurrentGpsStatus = GpsStatus.Med;
                }
                else if (ft > 50.0 &&
                         ft < 150.0 &&
                         CurrentGpsStatus != GpsStatus.Low)
                {
                    Log.Info("Location status changed to Low: \n" + GetLocationStatus());
                    CurrentGpsStatus = GpsStatus.Low;
                }
                else if (ft >= 150.0 &&
                         CurrentGpsStatus != GpsStatus.None)
                {
                    Log.Info("Location status changed to None: \n" + GetLocationStatus());
                    CurrentGpsStatus = GpsStatus.None;
                }

            }
        }

        /// <summary>
        /// Detaches from the tracked device whichever analyzer reported the disconnect, then shows
        /// the not-connected placeholder.
        /// </summary>
        private void DeviceManagerService_DeviceDisconnected(IDeviceService analyzer)
        {
            if (_connectedDevice != null)
            {
                _connectedDevice.ReadingUpdated -= Analyzer_ReadingUpdated;
            }
            _connectedDevice = null;
            Ppm = NotConnectedPpm;
        }

        private void DeviceManagerService_DeviceConnected(IDeviceService analyzer)
        {
            // Devices that are not IPhxDeviceService are not tracked, so they never update Ppm.
            if (analyzer is IPhxDeviceService phxDevice)
            {
                _connectedDevice = phxDevice;
                _connectedDevice.ReadingUpdated += Analyzer_ReadingUpdated;
            }
        }

        /// <summary>
        /// A running device shows its formatted reading. Otherwise it shows "N/A", because the
        /// reading is not meaningful when not ignited.
        /// </summary>
        private void Analyzer_ReadingUpdated(ReadingUpdatedEventArgs args)
        {
            if (_connectedDevice.IsRunning)
            {
                Ppm = args.Reading.FormatPpm();
            }
            else
            {
                Ppm = NotIgnitedPpm;
            }
        }
    }
}
