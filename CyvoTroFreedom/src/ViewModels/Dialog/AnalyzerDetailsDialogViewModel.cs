/*
 * Backs a Prism dialog that shows live readings for the first connected analyzer and lets the user
 * ignite, disconnect or press TVA buttons. The constructor takes the first device from the device
 * manager and subscribes to its status, property-change, data-poll and type-specific error events.
 * OnDialogClosed removes those same handlers. Each poll updates the reading, gas pressure, battery
 * and pressure properties according to the device type. Parse failures are logged and swallowed
 * block by block. The probe-type choice is written back to the shared FreedomContext only between
 * OnDialogOpened and OnDialogClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Extensions;

using CyvoTro.Freedom.Resources;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class AnalyzerDetailsDialogViewModel : BindableBase, IDialogAware
    {
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly FreedomContext _context;
        private readonly IDialogService _dialogService;
        private readonly ILoggingService _loggingService;
        private readonly IPhxDeviceService _analyzerService;
        private string _reading;
        private string _battery;
        private string _status;
        private double _samplePressure;
        private double _combustionPressure;
        private string _batteryStatus;
        private string _tvaStatus;
        private double _h2;
        private double _batteryPercent;
        private string _h2Label;
        /// <summary>
        /// True only while the dialog is open; it keeps SelectedProbeType from writing to the
        /// context while OnDialogOpened loads the stored value.
        /// </summary>
        private bool _opened;

        public event Action<IDialogParameters> RequestClose;
        /// <summary>
        /// These device-type flags are read from the service on every call and are not cached; the
        /// simulator type matches none of the PHX42, PHX21 or TVA checks.
        /// </summary>
        public bool IsPhx42 => _analyzerService.DeviceType == DeviceType.PHX42;
        public bool IsPhx21 => _analyzerService.DeviceType == DeviceType.PHX21;

        public bool IsTva => _analyzerService.DeviceType == DeviceType.TVA1000B ||
                             _analyzerService.DeviceType == DeviceType.TVA2020;

        public bool IsTva1000 => _analyzerService.DeviceType == DeviceType.TVA1000B;
        public bool IsTva2020 => _analyzerService.DeviceType == DeviceType.TVA2020;
        public bool IsNotTva => !IsTva;

        public bool IsPhxSim => _analyzerService.DeviceType == DeviceType.Phx42Sim;



        public string SerialNumber { get; protected set; }

        public IDeviceService AnalyzerService => _analyzerService;


        public double SamplePressure
        {
            get => _samplePressure;
            set => SetProperty(ref _samplePressure, value);
        }

        public double CombustionPressure
        {
            get => _combustionPressure;
            set => SetProperty(ref _combustionPressure, value);
        }

        public string BatteryStatus
        {
            get => _batteryStatus;
            set => SetProperty(ref _batteryStatus, value);
        }


        public string Status
        {
            get => _status;
            protected set => SetProperty(ref _status, value);
        }

        public List<string> ProbeTypes { get; } = new List<string>
        {
            AppResources.Standard, AppResources.Extension
        };

        /// <summary>
        /// Starts as Standard and is replaced in OnDialogOpened by the context's stored value, if
        /// there is one.
        /// </summary>
        private string _selectedProbeType = AppResources.Standard;

        public double H2
        {
            get => _h2;
            set => SetProperty(ref _h2, value);
        }

        public string H2Label
        {
            get => _h2Label;
            set => SetProperty(ref _h2Label, value);
        }

        public string Reading
        {
            get => _reading;
            set => SetProperty(ref _reading, value);
        }

        public string Battery
        {
            get => _battery;
            set => SetProperty(ref _battery, value);
        }

        public double BatteryPercent
        {
            get => _batteryPercent;
            set
            {
                // BatteryPercentLabel is computed, so it needs its own notification; for example,
                // 87 gives "87 %".
                SetProperty(ref _batteryPercent, value);
                RaisePropertyChanged(nameof(BatteryPercentLabel));
            }
        }

        public string BatteryPercentLabel => $"{BatteryPercent} %";

        public string TvaStatus
        {
            get => _tvaStatus;
            set => SetProperty(ref _tvaStatus, value);
        }

        public bool SkipCalCheck { get; set; }


        /// <summary>
        /// Change notification for this comes from AnalyzerServiceRaisePropertyChanged when the
        /// service's IsRunning changes.
        /// </summary>
        public bool IsIgnited => _analyzerService.IsRunning;

        public string SelectedProbeType
        {
            get => _selectedProbeType;
            set
            {
                SetProperty(ref _selectedProbeType, value);
                // Stores the choice in the shared context only after the dialog has opened, so
                // loading the initial value does not write it straight back.
                if (_opened)
                    _context.ProbeType = value;
            }
        }

        public ICommand DisconnectCommand { get; protected set; }
        public ICommand IgniteCommand { get; protected set; }
        public ICommand DoneCommand { get; protected set; }

        public ICommand TvaPressSelectButtonCommand { get; }
        public ICommand TvaPressNextButtonCommand { get; }
        public ICommand TvaPressIgniteButtonCommand { get; }
        public ICommand TvaGenericButtonCommand { get; }

        public AnalyzerDetailsDialogViewModel(ILoggingService loggingService, IDialogService dialogService,
            IDeviceManagerService deviceManagerService, FreedomContext context)
        {
            _deviceManagerService = deviceManagerService;
            _context = context;
            _dialogService = dialogService;
            _loggingService = loggingService;
            // First() throws if no device is connected, and the cast throws if the device service
            // does not implement IPhxDeviceService.
            _analyzerService =
                (IPhxDeviceService) _deviceManagerService.ConnectedDevices
                    .First();

            _analyzerService.StatusChanged += AnalyzerServiceOnStatusChanged;
            _analyzerService.PropertyChanged += AnalyzerServiceRaisePropertyChanged;
            _analyzerService.PhxDataPolled += AnalyzerServiceOnPhxDataPolled;
            SerialNumber = _analyzerService.SerialNumber;
            // Each subscription based on device type has a matching unsubscribe in OnDialogClosed
            // under the same condition.
            if (IsPhx42)
                ((IPhx42DeviceService) _analyzerService).CommandError += Phx42DeviceService_CommandError;
            // This relies on a TVA device service implementing ITvaDeviceService; the ! operator
            // only quiets the nullable warning.
            if (IsTva) ((_analyzerService as ITvaDeviceService)!).TvaError += AnalyzerServiceViewModel_TvaError;
            DisconnectCommand = new DelegateCommand(ExecuteDisconnectCommand);
            IgniteCommand = new DelegateCommand(ExecuteIgniteCommand);
            DoneCommand = new DelegateCommand(ExecuteDoneCommand);

            // Each TVA button runs on the thread pool and is not awaited, so the command returns
            // at once; the ?. makes it do nothing for a service that is not a TVA.
            TvaPressSelectButtonCommand = new DelegateCommand(() => Task.Run(() => {
                (_analyzerService as ITvaDeviceService)?.PressSelectButton();
            }));
            TvaPressNextButtonCommand = new DelegateCommand(() => Task.Run(() => {
                (_analyzerService as ITvaDeviceService)?.PressNextButton();
            }));
            TvaPressIgniteButtonCommand = new DelegateCommand(() => Task.Run(() => {
                (_analyzerService as ITvaDeviceService)?.Ignite();
            }));
            // The command parameter string is passed unchanged to the TVA service.
            TvaGenericButtonCommand = new DelegateCommand<string>((string cmd) => Task.Run(() =>
            {
                (_analyzerService as ITvaDeviceService)?.Command(cmd);

            }));
        }

        private void AnalyzerServiceViewModel_TvaError(object sender, TvaErrorEventArgs e)
        {

            // The TVA error text becomes the body of an OK dialog under a fixed title.
            _dialogService.ShowOk(AppResources.TvaHasProblem, e.Error, null);
        }

        private void Phx42DeviceService_CommandError(object sender, CommandErrorEventArgs e)
        {
            // Every command error is logged first; the dialog title then depends on the error
            // type, and unlisted types get the generic PHX42 error title.
            _loggingService.Error($"{e.ErrorType}: {e.Error}");
            switch (e.ErrorType)
            {
                case CommandErrorType.FlameoutDuringIgnite:
                    _dialogService.ShowOk(AppResources.Phx42FlamedOut, e.Error, null);
                    break;
                case CommandErrorType.FailedToIgnite:
                    _dialogService.ShowOk(AppResources.Phx42FailedToIgnite, e.Error, null);
                    break;
                default:
                    _dialogService.ShowOk(AppResources.Phx42Error, e.Error, null);
                    break;
            }
        }



        /// <summary>
        /// Runs once per polled sample; each device-specific block has its own try so that one bad
        /// field does not stop the later updates.
        /// </summary>
        private void AnalyzerServiceOnPhxDataPolled(object sender, DataPolledEventArgs args)
        {
            using (new Tracer(_loggingService, "AnalyzerServiceViewModel.AnalyzerServiceOnPhxDataPolled"))
            {
                // The ppm reading is set before any device-specific parsing and is outside any try
                // block.
                Reading = args.Ppm.FormatPpm();
                try
                {
                    // A PHX21 reports tank pressure and other types report HP H2, and the property
                    // key is the resource string itself.
                    var gasLabel = IsPhx21 ? AppResources.TankPressure : AppResources.HPH2;
                    if (args.PhxProperties.ContainsKey(gasLabel))
                    {
                        // Rounded to a whole number; for example, "845.4" gives 845 and the label
                        // "845 " followed by the PSI text.
                        var value = Math.Round(
                            double.Parse(args.GetPropertyOrDefault(gasLabel)), 0);
                        // Values above 1200 are clamped; for example, 1234.6 rounds to 1235, so H2
                        // becomes 1200 and the label begins "> 1200".
                        if (value > 1200)
                        {
                            H2 = 1200;
                            H2Label = "> 1200 " + AppResources.PSI;
                        }
                        else
                        {
                            H2 = value;
                            H2Label = H2.ToString("F0") + " " + AppResources.PSI;
                        }
                    }
                }
                catch (Exception e1)
                {
                    _loggingService.Error("Could not get H2 level", e1);
                }

                if (IsPhx21 && args.PhxProperties.ContainsKey("BatteryVoltage"))
                {
                    try
                    {
                        // Example: a voltage of 8.1 gives the text "8.1v", and 8.1/9*100 = 90
                        // gives 90. Math.Max only floors the result at 0, so voltages above 9 give
                        // more than 100.
                        var batteryVoltage = Math.Round(
                            double.Parse(args.GetPropertyOrDefault("BatteryVoltage")), 1);
                        Battery = batteryVoltage + "v";
                        BatteryPercent = Math.Max(0, Math.Round(batteryVoltage/9*100, 0));
                    }
                    catch (Exception e1)
                    {
                        _loggingService.Error("Could not get Battery level", e1);
                    }
                }

                try
                {
                    // PHX42 fields are read only when SamplePressure is present.
                    // SetDoubleValueFromArgs returns NaN instead of throwing, so one unreadable
                    // field leaves the others to update.
                    if (IsPhx42 && args.PhxProperties.ContainsKey("SamplePressure"))
                    {
                        SamplePressure = SetDoubleValueFromArgs("SamplePressure", args);
                        CombustionPressure = SetDoubleValueFromArgs("CombustionPressure", args);
                        BatteryStatus = args.GetPropertyOrDefault("BatteryStatus");
                        BatteryPercent = SetDoubleValueFromArgs("BatteryCharge", args);
                        // Only the exact strings "Charging" and "Discharging" are mapped to
                        // localized text; any other status is shown as received.
                        if (BatteryStatus == "Charging")
                            BatteryStatus = AppResources.Charging;
                        else if (BatteryStatus == "Discharging")
                            BatteryStatus = AppResources.Discharging;
                    }
                }
                catch (Exception e1)
                {
                    _loggingService.Error("Could not get phx42 props", e1);
                }

                // The simulator gets only the battery charge; its other fields are not read.
                if (IsPhxSim)
                {
                    try
                    {
                        BatteryPercent = SetDoubleValueFromArgs("BatteryCharge", args);
                    }
                    catch (Exception e1)
                    {
                        _loggingService.Error("Could not get phxSim props", e1);
                    }
                }


                if (IsTva)
                {
                    // Reads the Status entry with the indexer, without a ContainsKey check and
                    // outside a try block.
                    TvaStatus = args.PhxProperties["Status"];
                }
            }
        }

        /// <summary>
        /// Parses the named property and rounds it to one decimal, so "12.345" gives 12.3. On any
        /// failure it logs the error, except for Altitude, and returns NaN.
        /// </summary>
        private double SetDoubleValueFromArgs(string name, DataPolledEventArgs args)
        {
            try
            {
                return Math.Round(double.Parse(args.GetPropertyOrDefault(name)), 1);
            }
            catch (Exception e)
            {
                if (name != "Altitude")
                    _loggingService.Error("Could not get " + name, e);
                // possibly a NaN or something was off
            }

            return Double.NaN;
        }

        private void AnalyzerServiceOnStatusChanged(object sender, EventArgs eventArgs)
        {
            // Copies the service's status text so that bindings see the change through
            // SetProperty.
            Status = _analyzerService.Status;
        }

        private void AnalyzerServiceRaisePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // nameof here gives "IsRunning", so only that property is forwarded, as IsIgnited.
            if (args.PropertyName == nameof(_analyzerService.IsRunning))
            {
                RaisePropertyChanged(nameof(IsIgnited));
            }
        }



        private void ExecuteDoneCommand()
        {
            // Closes the dialog without passing any result parameters back.
            RequestClose?.Invoke(null);
        }

        /// <summary>
        /// Toggles ignition: an idle device is started, a running PHX21 is stopped, and any other
        /// running type gets an instruction dialog. Exceptions are logged and not shown to the
        /// user.
        /// </summary>
        private void ExecuteIgniteCommand()
        {
            try
            {
                if (!_analyzerService.IsRunning)
                {
                    _analyzerService.Start();
                }
                else
                {
                    if (IsPhx21) // PHX42s do not stop running once ignited (maintain flame via power button)
                        _analyzerService.Stop();
                    else
                    {
                        _dialogService.ShowOk(AppResources.QuadPressPowerButton,
                            AppResources.IfYouWishUnignite, null);
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
            }
        }

        /// <summary>
        /// The dialog closes whether or not Disconnect succeeds; a failure is only logged.
        /// </summary>
        private void ExecuteDisconnectCommand()
        {
            using (new Tracer(_loggingService, "AnalyzerServiceViewModel.ExecuteDisconnectCommand"))
            {
                try
                {
                    _loggingService.Info($"Attempting to disconnect from {SerialNumber}");
                    _analyzerService.Disconnect();
                    _loggingService.Info($"Disconnect from {SerialNumber} success");
                }
                catch (Exception ex)
                {
                    _loggingService.Error(ex);
                }

                ExecuteDoneCommand();
            }
        }

        /// <summary>
        /// The dialog can always be closed.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
            // Clearing the flag first means later probe-type changes are no longer stored. The
            // unsubscribes then mirror the constructor's subscriptions, so the service stops
            // calling into this instance.
            _opened = false;
            _analyzerService.StatusChanged -= AnalyzerServiceOnStatusChanged;
            _analyzerService.PropertyChanged -= AnalyzerServiceRaisePropertyChanged;
            _analyzerService.PhxDataPolled -= AnalyzerServiceOnPhxDataPolled;
            if (IsPhx42)
                ((IPhx42DeviceService) _analyzerService).CommandError -= Phx42DeviceService_CommandError;
            if (IsTva) ((_analyzerService as ITvaDeviceService)!).TvaError -= AnalyzerServiceViewModel_TvaError;
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Loads the stored probe type, or Standard when none is stored, while _opened is still
            // false, and only then enables write-back.
            SelectedProbeType = _context.ProbeType ?? AppResources.Standard;
                _opened = true;
        }
    }
}
