using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using Cyvotro.Common;
using Cyvotro.Common.CalLogs;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using ProtoBuf;
using Xamarin.Forms;
using AppResources = CyvoTro.Freedom.Resources.AppResources;
using ILoggingService = Cyvotro.Common.Services.ILoggingService;
using Activity = Cyvotro.Common.CalLogs.Activity;

namespace CyvoTro.Freedom.ViewModels
{
    /// <summary>
    /// View model for the detector calibration screen. It always works on the first connected
    /// device only, as ConnectedDevices[0]. Each visibility flag has a paired negated flag, and
    /// both must be set together to stay consistent.
    /// </summary>
    public class CalibratePhxPageViewModel : ViewModelBase
    {
        private readonly IDeviceManagerService _analyzerManagerService;
        private readonly IDialogService _dialogService;
        private readonly IToastService _toastService;
        private readonly FreedomContext _freedomContext;
        private bool _isCalibratingZero;
        private bool _isInCalibrationMode;
        private bool _isInputBoxVisible;
        private bool _isPhx21;
        private bool _isPhxIgnited;
        private SerializableActivityLog _tinySig;
        private byte[] _tinyBytes;
        private bool _isPhx21ButtonVisible;

        public double TargetPPM { get; set; }
        public bool IsPhx21CalibrateButtonVisible {
            get => _isPhx21ButtonVisible;
            protected set
            {
                if (Equals(value, _isPhx21ButtonVisible)) return;
                _isPhx21ButtonVisible = value;
                RaisePropertyChanged();
            }
        }

        public bool IsPhx42 {
            get => _isPhx42;
            protected set
            {
                if (Equals(value, _isPhx42)) return;
                _isPhx42 = value;
                RaisePropertyChanged();
            }
        }
        public bool IsPhx21
        {
            get => _isPhx21;
            protected set
            {
                if (Equals(value, _isPhx21)) return;
                _isPhx21 = value;
                RaisePropertyChanged();
            }
        }
        public bool IsCalibrateSpansButtonVisible {
            get => _isCalibrateSpansButtonVisible;
            protected set
            {
                if (Equals(value, _isCalibrateSpansButtonVisible)) return;
                _isCalibrateSpansButtonVisible = value;
                RaisePropertyChanged();
            }
        }
        public bool IsCalibrateZeroButtonVisible {
            get => _isCalibrateZeroButtonVisible;
            protected set
            {
                if (Equals(value, _isCalibrateZeroButtonVisible)) return;
                _isCalibrateZeroButtonVisible = value;
                RaisePropertyChanged();
            }
        }

        public bool IsNotInCalibrationMode
        {
            get => _isNotInCalibrationMode;
            protected set
            {
                if (Equals(value, _isNotInCalibrationMode)) return;
                _isNotInCalibrationMode = value;
                RaisePropertyChanged();
            }
        }
        public bool IsInCalibrationMode
        {
            get => _isInCalibrationMode;
            protected set
            {
                if (Equals(value, _isInCalibrationMode)) return;
                _isInCalibrationMode = value;
                RaisePropertyChanged();
            }
        }
        public bool IsNotRunningCalibration
        {
            get => _isNotRunningCalibration;
            protected set
            {
                if (Equals(value, _isNotRunningCalibration)) return;
                _isNotRunningCalibration = value;
                RaisePropertyChanged();
            }
        }

        public bool IsNotCalibratingZero 
        {
            get => _isNotCalibratingZero;
            protected set
            {
                if (Equals(value, _isNotCalibratingZero)) return;
                _isNotCalibratingZero = value;
                RaisePropertyChanged();
            }
        }
        public bool IsCalibratingZero
        {
            get => _isCalibratingZero;
            protected set
            {
                if (Equals(value, _isCalibratingZero)) return;
                _isCalibratingZero = value;
                RaisePropertyChanged();
            }
        }
        public bool IsInputBoxVisible
        {
            get => _isInputBoxVisible;
            protected set
            {
                if (Equals(value, _isInputBoxVisible)) return;
                _isInputBoxVisible = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// This value is kept in the shared FreedomContext rather than a field, so the calibrated
        /// state outlives this page and is seen by other screens.
        /// </summary>
        public bool IsConnectedAnalyzerCalibrated
        {
            get => _freedomContext.ConnectedAnalyzerCalibrated;
            protected set
            {
                if (Equals(value, _freedomContext.ConnectedAnalyzerCalibrated)) return;
                _freedomContext.ConnectedAnalyzerCalibrated = value;
                RaisePropertyChanged();
            }
        }
        public bool IsPhxIgnited
        {
            get => _isPhxIgnited;
            protected set
            {
                if (Equals(value, _isPhxIgnited)) return;
                _isPhxIgnited = value;
                RaisePropertyChanged();
            }
        }
        public bool IsPhxNotIgnited
        {
            get => _isPhxNotIgnited;
            protected set
            {
                if (Equals(value, _isPhxNotIgnited)) return;
                _isPhxNotIgnited = value;
                RaisePropertyChanged();
            }
        }

        public bool IsCalibrateButtonVisible
        {
            get => _isCalibrateButtonVisible;
            protected set
            {
                if (Equals(value, _isCalibrateButtonVisible)) return;
                _isCalibrateButtonVisible = value;
                RaisePropertyChanged();
            }
        }
        public string DeviceName
        {
            get => _deviceName;
            protected set
            {
                if (Equals(value, _deviceName)) return;
                _deviceName = value;
                RaisePropertyChanged();
            }
        }

        public string Status
        {
            get => _status;
            protected set
            {
                if (Equals(value, _status)) return;
                _status = value;
                RaisePropertyChanged();
            }
        }

        public DelegateCommand ClearCalibrationsCommand { get; protected set; }
        public DelegateCommand CalibrateCommand { get; protected set; }
        public DelegateCommand CalibrateZeroCommand { get; protected set; }
        public DelegateCommand CalibrateSpansCommand { get; protected set; }
        public DelegateCommand ExitCalibrationModeCommand { get; protected set; }
        public DelegateCommand GenerateCommand { get; protected set; }

        private string _status = string.Empty;
        private string _deviceName = string.Empty;
        private bool _isNotRunningCalibration = true;
        private bool _isNotCalibratingZero = true;
        private bool _isNotInCalibrationMode = true;
        private bool _isCalibrateSpansButtonVisible = true;
        private bool _isCalibrateZeroButtonVisible = true;
        private bool _isPhx42 = true;
        private bool _isPhxNotIgnited = true;
        private bool _isCalibrateButtonVisible = true;

        public ObservableCollection<PpmCalibrationInfo> Calibrations { get; } = new ObservableCollection<PpmCalibrationInfo>();

        public CalibratePhxPageViewModel(
            INavigationService navigationService,
            ILoggingService loggingService,
            IDeviceManagerService analyzerManagerService,
            IDialogService dialogService,
            IToastService toastService,
            FreedomContext freedomContext) : base(navigationService, loggingService)
        {
            _analyzerManagerService = analyzerManagerService;
            _dialogService = dialogService;
            _toastService = toastService;
            _freedomContext = freedomContext;
            ClearCalibrationsCommand = new DelegateCommand(ClearCalibrations);
            CalibrateCommand = new DelegateCommand(Calibrate);
            CalibrateZeroCommand = new DelegateCommand(CalibrateZero);
            CalibrateSpansCommand = new DelegateCommand(CalibrateSpans);
            ExitCalibrationModeCommand = new DelegateCommand(ExitCalibrationMode);
            GenerateCommand = new DelegateCommand(Generate);
        }

        /// <summary>
        /// Device state is read on a background task. The flags set here are bindable properties,
        /// so the page fills in once the task finishes. With no device connected, only Status
        /// changes and all flags keep their initial values.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {

            base.OnNavigatedTo(parameters);
            Task.Run(async () =>
            {
                if (!_analyzerManagerService.ConnectedDevices.Any())
                {
                    Status = AppResources.NotConnectedToPhx;
                    return;
                }
                IsPhxIgnited = (_analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService).IsRunning;
                IsPhxNotIgnited = !IsPhxIgnited;
                IsCalibrateButtonVisible = IsPhxIgnited && IsNotInCalibrationMode;
                DeviceName = _analyzerManagerService.ConnectedDevices[0].SerialNumber;
                // The serial number alone decides the model. A serial containing "phx21" gets the
                // single Calibrate button and hides the separate zero and span buttons. Any other
                // serial is treated as a phx42.
                if (DeviceName.Contains("phx21"))
                {
                    IsPhx42 = false;
                    IsPhx21 = !IsPhx42;
                    IsCalibrateSpansButtonVisible = IsPhx42;
                    IsCalibrateZeroButtonVisible = IsPhx42;
                    IsPhx21CalibrateButtonVisible = IsNotInCalibrationMode && IsPhx21;
                }
                else
                {
                    IsPhx42 = true;
                    IsPhx21 = !IsPhx42;
                    IsCalibrateSpansButtonVisible = IsPhx42;
                    IsCalibrateZeroButtonVisible = IsPhx42;
                }
                Status = AppResources.Ready;
                try
                {
                    // If every retry of the read fails, the error is only logged. The calibration
                    // list then stays empty and the page still shows Ready.
                    TryUtils.Retry(ReadCalibrations, 3, 300);
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }

        /// <summary>
        /// IsNotInCalibrationMode must be cleared first. The button visibilities below are computed
        /// from it, so the new mode hides all calibrate buttons. The input box appears only in span
        /// mode, where isNotZeroMode is true. In zero mode the target stays at the 0 set by
        /// CalibrateZero.
        /// </summary>
        private void EnterCalibrationMode(bool isNotZeroMode = true)
        {
            IsNotInCalibrationMode = false;
            IsInCalibrationMode = true;
            IsCalibrateButtonVisible = false;
            IsCalibrateSpansButtonVisible = IsNotInCalibrationMode && IsPhx42;
            IsCalibrateZeroButtonVisible = IsNotInCalibrationMode && IsPhx42;
            IsPhx21CalibrateButtonVisible = IsNotInCalibrationMode && !IsPhx42;
            IsNotCalibratingZero = isNotZeroMode;
            IsCalibratingZero = !isNotZeroMode;
            IsInputBoxVisible = IsInCalibrationMode && isNotZeroMode;
            Status = AppResources.Ready;
        }

        /// <summary>
        /// IsNotInCalibrationMode is set before the derived visibilities are recomputed, so they
        /// see the restored state. The zero and input-box flags are reset unconditionally,
        /// whichever mode was entered.
        /// </summary>
        private void ExitCalibrationMode()
        {
            IsNotInCalibrationMode = true;
            IsInCalibrationMode = false;
            IsCalibrateButtonVisible = false;
            IsCalibrateButtonVisible = true;
            IsCalibrateSpansButtonVisible = IsNotInCalibrationMode && IsPhx42;
            IsCalibrateZeroButtonVisible = IsNotInCalibrationMode && IsPhx42;
            IsPhx21CalibrateButtonVisible = IsNotInCalibrationMode && !IsPhx42;
            IsNotCalibratingZero = true;
            IsCalibratingZero = false;
            IsInputBoxVisible = false;
        }

        /// <summary>
        /// Records one calibration point at TargetPPM. The gas must be applied for a fixed 12
        /// seconds before the device is told to generate the point. The device must be connected
        /// and running, otherwise the method returns before touching any mode flags.
        /// </summary>
        private async void Generate()
        {
            try
            {
                if (!_analyzerManagerService.ConnectedDevices.Any())
                {
                    _dialogService.ShowOk(AppResources.ConnectPhx, AppResources.YouMustBeConnectedPhx);
                    return;
                }
                var phxDevice = _analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService;
                IsPhxIgnited =  phxDevice.IsRunning;
                IsPhxNotIgnited = !IsPhxIgnited;


                if (!(_analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService).IsRunning)
                {
                    _dialogService.ShowOk(AppResources.IgnitePhx, AppResources.PhxMustBeIgnited);
                    return;
                }
                IsNotRunningCalibration = false;
                if (IsNotInCalibrationMode)
                {
                    EnterCalibrationMode();
                }
                Status = string.Format(AppResources.ContinueApplyingPpmGas, TargetPPM) + $" ({12})";
                // Polling at 333 starts only if it is not already running, so a second Generate
                // does not restart it.
                if (!phxDevice.IsPollingData)
                {
                    phxDevice.StartPollingData(333);
                }
                var sw = Stopwatch.StartNew();
                var seconds = 0;
                // The loop checks every 100 ms, but Status changes only when a new whole second
                // passes. For example, at 4300 ms elapsed, seconds becomes 4 and the countdown
                // shows 12 - 4 = 8.
                while (sw.ElapsedMilliseconds < 12000)
                {
                    await Task.Delay(100);
                    if(sw.ElapsedMilliseconds/1000 > seconds)
                    {
                        seconds = (int)(sw.ElapsedMilliseconds/1000);
                        Status = string.Format(AppResources.ContinueApplyingPpmGas, TargetPPM) + $" ({12-seconds})";
                    }
                }
                Status = TargetPPM + " " + AppResources.PpmCalibrationComplete;
                IsNotRunningCalibration = true;
                IsConnectedAnalyzerCalibrated = true;
                _dialogService.ShowOk(AppResources.CalibrationComplete, string.Format(AppResources.CalibrationSetForPpm, TargetPPM));
                // DONT REMOVE, XAMARIN IS KARTING ME AROUND ON THIS
                Status = TargetPPM + " " + AppResources.PpmCalibrationComplete;
                // The point is generated only after the countdown ends and the completion dialog
                // has been shown. TargetPPM is narrowed to float here.
                phxDevice.GenerateCalibration((float) TargetPPM);
                _freedomContext.ConnectedAnalyzerCalibrated = true;
                // Only serials starting with "phx21" get the pass record written to device memory.
                if (phxDevice.SerialNumber.StartsWith("phx21"))
                    WriteSmallPassRecord(phxDevice);
                // Clear out the calibrations so the popup can be forced to refresh
                Calibrations.Clear();
                // The list was cleared just above, so the read replaces it from scratch on the
                // main thread.
                ReadCalibrations();

            }
            catch (Exception e)
            {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e).DontWait();
            }            
        }

        /// <summary>
        /// Starting a phx21 calibration wipes every stored point first. The method then enters span
        /// mode, where the technician types the target.
        /// </summary>
        private void Calibrate()
        {
            try
            {
                if (!_analyzerManagerService.ConnectedDevices.Any())
                {
                    _dialogService.ShowOk(AppResources.ConnectPhx, AppResources.YouMustBeConnectedPhx);
                    return;
                }
                var phxDevice = _analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService;
                if (!(_analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService).IsRunning)
                {
                    _dialogService.ShowOk(AppResources.IgnitePhx, AppResources.PhxMustBeIgnited);
                    return;
                }
                IsPhxIgnited = phxDevice.IsRunning;
                IsPhxNotIgnited = !IsPhxIgnited;
                ClearCalibrations();
                if (IsNotInCalibrationMode)
                {
                    EnterCalibrationMode();
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e).DontWait();
                
            }
        }

        private void CalibrateSpans()
        {
            try
            {
                if (!_analyzerManagerService.ConnectedDevices.Any())
                {
                    _dialogService.ShowOk(AppResources.ConnectPhx, AppResources.YouMustBeConnectedPhx);
                    return;
                }
                // The cast yields null for a device that is not an IPhx42DeviceService. The
                // IsRunning read below then throws, and that is reported through the catch block.
                var phx42 = _analyzerManagerService.ConnectedDevices[0] as IPhx42DeviceService;
                IsPhxIgnited = phx42.IsRunning;
                IsPhxNotIgnited = !IsPhxIgnited;
                IsPhxIgnited = phx42.IsRunning;
                IsPhxNotIgnited = !IsPhxIgnited;
                if (!(_analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService).IsRunning)
                {
                    _dialogService.ShowOk(AppResources.IgnitePhx, AppResources.PhxMustBeIgnited);
                    return;
                }

                // This warning does not stop the step; span calibration continues either way.
                if (!IsConnectedAnalyzerCalibrated)
                {
                    _dialogService.ShowOk(AppResources.UncalibratedAnalyzer, string.Format(AppResources.AnalyzerNotHaveCalibration, phx42.SerialNumber));
                }

                // Deletes entries in the range 1 to float.MaxValue. The 0 entry managed by
                // CalibrateZero is left in place.
                phx42?.DeleteCalEntryRange(1, float.MaxValue);
                RaisePropertyChanged("CalibrateSpans");
                EnterCalibrationMode();
                RaisePropertyChanged("CalibrateSpans");
            }
            catch (Exception e)
            {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e).DontWait();

            }
        }

        private void CalibrateZero()
        {
            try
            {
                if (!_analyzerManagerService.ConnectedDevices.Any())
                {
                    _dialogService.ShowOk(AppResources.ConnectPhx, AppResources.YouMustBeConnectedPhx);
                    return;
                }
                // The same null cast applies here as in CalibrateSpans.
                var phx42 = _analyzerManagerService.ConnectedDevices[0] as IPhx42DeviceService;
                IsPhxIgnited = phx42.IsRunning;
                IsPhxNotIgnited = !IsPhxIgnited;
                if (!(_analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService).IsRunning)
                {
                    _dialogService.ShowOk(AppResources.IgnitePhx, AppResources.PhxMustBeIgnited);
                    return;
                }

                // As with spans, the step goes ahead after the warning.
                if (!IsConnectedAnalyzerCalibrated)
                {
                    _dialogService.ShowOk(AppResources.UncalibratedAnalyzer, string.Format(AppResources.AnalyzerNotHaveCalibration, phx42.SerialNumber));
                }

                // Only the 0 to 0 entry is removed, and TargetPPM is forced to 0. A following
                // Generate therefore records the zero point, with no input box shown.
                phx42?.DeleteCalEntryRange(0, 0);
                TargetPPM = 0;
                RaisePropertyChanged("CalibrateZero");
                EnterCalibrationMode(false);
                RaisePropertyChanged("CalibrateZero");
            }
            catch (Exception e)
            {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e).DontWait();
            }
        }
        
        /// <summary>
        /// The record is built and serialized only once per view model instance, then cached. Later
        /// writes reuse the same bytes, including the activity time taken on the first call.
        /// </summary>
        private void WriteSmallPassRecord(IPhxDeviceService service)
        {
            if (_tinySig == null)
            {
                // set the drifttest to true
                _tinySig = new SerializableActivityLog
                {
                    Signatures = new List<Signature>
                    {
                        new Signature
                        {
                            Activities = new List<Activity>()
                        }
                    }
                };
                _tinySig.Signatures.First().Activities.Add(new Activity
                {
                    ActivityTime = DateTime.UtcNow,
                    ActivityType = ActivityTypeEnum.DriftTest,
                    Pass = true
                });
            }

            if (_tinyBytes == null)
            {
                using (var memoryStream = new MemoryStream())
                {
                    Serializer.Serialize(memoryStream, _tinySig);
                    _tinyBytes = memoryStream.ToArray();
                }
            }

            service.WriteMemoryWithLength(_tinyBytes);
        }

        /// <summary>
        /// The bound list empties immediately on the calling thread. The device work and the
        /// re-read run in the background.
        /// </summary>
        private void ClearCalibrations()
        {
            Calibrations.Clear();
            Task.Run(async () =>
            {
                try
                {
                    if (!_analyzerManagerService.ConnectedDevices.Any())
                    {
                        _dialogService.ShowOk(AppResources.ConnectPhx, AppResources.MustBeConnectedPhxClearCalibrations);
                        return;
                    }
                    var phx42 = _analyzerManagerService.ConnectedDevices[0] as IPhx42DeviceService;
                    // On a phx42, the delete is followed by a 3 second wait before the list is
                    // read back. Any other device takes the phx21 path, which resets slots 5 down
                    // to 0, six slots in all, with zeroed values and false.
                    if (phx42 != null)
                    {
                        phx42.DeleteCalibrations();
                        await Task.Delay(3000);
                    }
                    else
                    {
                        for (int x = 5; x >= 0; x--)
                        {
                            (_analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService)
                                .SetPpmCalibration(x, 0, 0, 0, false);
                        }
                    }

                    // The cleared state is written to the shared context, so later span and zero
                    // steps show the not-calibrated warning.
                    IsConnectedAnalyzerCalibrated = false;
                    _toastService.Toast(AppResources.AllCalibrationsCleared);

                    ReadCalibrations();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    _dialogService.ShowUnexpectedException(e).DontWait();
                }
            });
        }

        /// <summary>
        /// Reads the phx21 calibrations, probing indices 0 to 5 to match the six slots reset in
        /// ClearCalibrations.
        /// </summary>
        private void Read21Calibrations(IPhxDeviceService deviceService)
        {
            var calibrations = deviceService.GetAllCalibrations();
            for (int i = 0; i < 6; i++)
            {
                var calibration = deviceService.GetCalibration(i);
                if (calibration.IsValid)
                    calibrations.Append(calibration);
            }


            // The collection is bound to the UI and this runs from background tasks, so the
            // replace is marshalled to the main thread. Clear and AddRange run together there.
            Device.BeginInvokeOnMainThread(() =>
            {
                Calibrations.Clear();
                Calibrations.AddRange(calibrations);

            });
        }

        private void Read42Calibrations(IPhx42DeviceService deviceService)
        {
            var calibrationInfos = deviceService.GetAllCalibrations();

            Device.BeginInvokeOnMainThread(() =>
            {
                Calibrations.Clear();
                Calibrations.AddRange(calibrationInfos);
            });

        }

        private void ReadCalibrations()
        {
            if (!_analyzerManagerService.ConnectedDevices.Any())
                return;
            var deviceService = _analyzerManagerService.ConnectedDevices[0] as IPhxDeviceService;
            // The IPhx42DeviceService test comes first. Any device that is not a phx42, including
            // a null cast result, goes to the phx21 reader.
            if(deviceService is IPhx42DeviceService phx42DeviceService)
                Read42Calibrations(phx42DeviceService);
            else
                Read21Calibrations(deviceService);
        }

        /// <summary>
        /// Open popups are cleared before navigating, so the home page is not left underneath a
        /// popup.
        /// </summary>
        public void MainPageNavigate()
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await NavigationService.ClearPopupStackAsync(null, true);
                await Navigate("HomePage");
            });
        }
    }
}
