/*
 * Runs a dialog where the user picks an analyzer found by device discovery and connects to it.
 * Opening the dialog subscribes to device manager events and starts a search, and each found
 * device is added once to Analyzers, by serial number, on the main thread. Selecting a row stops
 * the search, disconnects every listed device and starts CheckBeforeConnect on a worker task; that
 * check either calls DoConnect or clears the selection again. When the device reports it is
 * connected, the handler records calibration state in FreedomContext and saves the analyzer
 * record, then either disconnects under the M21FailSafe setting or starts polling and closes the
 * dialog. The _isSetting and _isConnecting flags, guarded by _connectingLock, are shared by the
 * selection setter, the connect check and the search-complete handler.
 */
using Cyvotro.Cal.CalLogs;
using Cyvotro.Common.CalLogs;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using resx =CyvoTro.Freedom.Resources;
using ILoggingService = Cyvotro.Common.Services.ILoggingService;


namespace CyvoTro.Freedom.ViewModels.Dialog
{
    /// <summary>
    /// Prism calls OnDialogOpened and OnDialogClosed. Raising RequestClose with null parameters
    /// closes the dialog, both from Cancel and after a successful connect.
    /// </summary>
    public class AnalyzerListDialogViewModel : BindableBase, IDialogAware
    {
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly IToastService _toastService;
        private readonly IContainerExtension _container;
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// This row's DeviceService is the one whose Connected event is hooked, and
        /// AnalyzerServiceOnConnected reads this field throughout. Replacing it while a connect is
        /// running changes what that handler acts on.
        /// </summary>
        private AnalyzerListItemViewModel _selectedAnalyzer;
        /// <summary>
        /// Guards the two flags below, which are read and written from the UI thread, the
        /// CheckBeforeConnect worker task and device manager callbacks.
        /// </summary>
        readonly object _connectingLock = new object();
        private readonly ILoggingService _loggingService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Cleared around StopFindingDevices in the selection setter, so a completion event raised
        /// during that stop shows no "search complete" toast.
        /// </summary>
        private bool _toastOnSearchComplete = true;
        public event Action<IDialogParameters> RequestClose;
        /// <summary>
        /// True while the SelectedAnalyzer setter runs. Any set that arrives meanwhile is dropped,
        /// such as one from the disconnect handler reacting to the setter's own Disconnect loop.
        /// </summary>
        private bool _isSetting;
        /// <summary>
        /// Set when a selection starts CheckBeforeConnect and cleared only in that method's finally
        /// block. While set, it refuses new non-null selections and silences the search-complete
        /// handler.
        /// </summary>
        private bool _isConnecting;

        private bool _isBusy;
        private string _busyMessage;

        public string BusyMessage
        {
            get { return _busyMessage; }
            set { SetProperty(ref _busyMessage, value); }
        }

        public AnalyzerListItemViewModel SelectedAnalyzer
        {
            get => _selectedAnalyzer;
            set
            {
                // A change is refused while another one is being applied, a new selection also
                // while a connect check is still running, so only one connect can be in flight at
                // a time; the check itself may drop its selection.
                lock (_connectingLock)
                {
                    if (_isSetting || (_isConnecting && value != null))
                    {
                        return;
                    }

                    _isSetting = true;
                }

                try
                {
                    // IsBusy is set by ExecuteSearchForAnalyzersCommand and cleared by the
                    // completion handler, so here it means a search may still be running.
                    if (this.IsBusy)
                    {
                        this._toastOnSearchComplete = false;
                        _deviceManagerService.StopFindingDevices();
                        this._toastOnSearchComplete = true;
                    }

                    // Choosing the row that is already selected only stops the search; nothing is
                    // disconnected or reconnected.
                    if (value != _selectedAnalyzer)
                    {
                        if (_selectedAnalyzer != null)
                        {
                            // Unhooks the previous device so a late Connected event from it cannot
                            // start the post-connect flow.
                            _selectedAnalyzer.DeviceService.Connected -= AnalyzerServiceOnConnected;
                        }

                        _selectedAnalyzer = value;
                        // Every listed device that reports itself connected is disconnected, the
                        // newly chosen one included, so each connect attempt starts from a
                        // disconnected state.
                        foreach (var analyzer in Analyzers)
                        {
                            if (analyzer.DeviceService.IsConnected)
                            {
                                analyzer.DeviceService.Disconnect();
                            }
                        }
                        RaisePropertyChanged(nameof(SelectedAnalyzer));

                        //Now do our checks. Like is it in the system. TVA serial number is correct?
                        if (_selectedAnalyzer != null)
                        {
                            lock (_connectingLock)
                            {
                                _isConnecting = true;
                            }

                            // Not awaited: the setter returns at once, and CheckBeforeConnect
                            // catches its own errors and clears _isConnecting when it finishes.
                            Task.Run(async () => { await CheckBeforeConnect(); });
                        }
                    }
                }
                finally
                {
                    lock (_connectingLock)
                    {
                        _isSetting = false;
                    }
                }
            }

        }

        public bool IsBusy
        {
            get { return _isBusy; }
            protected set { SetProperty(ref _isBusy, value); }
        }

        /// <summary>
        /// Bound to the dialog's list. The found handler keeps rows unique by Name, which is the
        /// device serial number.
        /// </summary>
        public ObservableCollection<AnalyzerListItemViewModel> Analyzers { get; } = new ObservableCollection<AnalyzerListItemViewModel>();

        public AnalyzerListDialogViewModel(
            IDeviceManagerService deviceManagerService,
            ILoggingService loggingService,
            IDialogService dialogService,
            IToastService toastService,
            IContainerExtension container,
            FreedomContext freedomContext,
            IDatabaseProvider databaseProvider)
        {
            _loggingService = loggingService;
            _dialogService = dialogService;


            _deviceManagerService = deviceManagerService;
            _toastService = toastService;
            _container = container;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;

            SearchForAnalyzersCommand = new DelegateCommand(ExecuteSearchForAnalyzersCommand);
            DisconnectCommand = new DelegateCommand(ExecuteDisconnectCommand);
            CancelCommand = new DelegateCommand(ExecuteCancelCommand);
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public ICommand CancelCommand { get; }

        private void ExecuteCancelCommand()
        {
            // Passes no parameters back to the code that opened the dialog.
            RequestClose?.Invoke(null);
        }

        /// <summary>
        /// Undoes every subscription made in OnDialogOpened, plus the Connected hook. If any device
        /// is still connected, for instance after a successful connect, the details dialog is
        /// opened on the main thread.
        /// </summary>
        public void OnDialogClosed()
        {
            _deviceManagerService.DevicesFound -= DeviceManagerServiceOnDevicesFound;
            _deviceManagerService.DevicesFoundComplete -= DeviceManagerServiceDevicesFoundComplete;
            _deviceManagerService.DeviceDisconnected -= DeviceManagerServiceOnDeviceDisconnected;
            if (_selectedAnalyzer != null)
                _selectedAnalyzer.DeviceService.Connected -= AnalyzerServiceOnConnected;
            if (_deviceManagerService.ConnectedDevices != null && _deviceManagerService.ConnectedDevices.Any())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        _dialogService.ShowDialog("AnalyzerDetailsDialog");
                    }
                    catch (Exception ex)
                    {
                        _loggingService.Error(ex);
                    }
                });
            }
        }

        /// <summary>
        /// Subscribes before starting the search, so found and complete events from this search
        /// reach the handlers.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            _deviceManagerService.DevicesFound += DeviceManagerServiceOnDevicesFound;
            _deviceManagerService.DevicesFoundComplete += DeviceManagerServiceDevicesFoundComplete;
            _deviceManagerService.DeviceDisconnected += DeviceManagerServiceOnDeviceDisconnected;
            ExecuteSearchForAnalyzersCommand();
        }

        /// <summary>
        /// The selection is cleared only if the setter is not already running. The disconnect toast
        /// is shown in either case.
        /// </summary>
        private void DeviceManagerServiceOnDeviceDisconnected(IDeviceService analyzer)
        {
            SelectedAnalyzer = null;
            _toastService.Toast($"{resx.AppResources.Disconnected} {analyzer.SerialNumber}");
        }

        public ICommand SearchForAnalyzersCommand { get; protected set; }

        public ICommand DisconnectCommand { get; protected set; }

        /// <summary>
        /// Disconnects every listed device whatever its state. Used by the Disconnect command and
        /// by the Connected handler when the failsafe rejects an analyzer.
        /// </summary>
        private void ExecuteDisconnectCommand()
        {
            if (Analyzers == null)
            {
                return;
            }

            foreach (var analyzer in Analyzers)
            {
                analyzer.DeviceService.Disconnect();
            }
        }

        /// <summary>
        /// While a selection is being applied or a connect check runs, the completion is ignored.
        /// IsBusy is then left to CheckBeforeConnect, whose finally block clears it.
        /// </summary>
        private void DeviceManagerServiceDevicesFoundComplete(object sender, EventArgs e)
        {
            lock (_connectingLock)
            {
                if (_isSetting || _isConnecting)
                {
                    return;
                }
            }

            IsBusy = false;
            if (_toastOnSearchComplete)
            {
                _toastService.Toast(resx.AppResources.AnalyzerSearchComplete);
            }
        }

        /// <summary>
        /// Each reported device is matched to existing rows by serial number, so a device reported
        /// in several events is listed once. New rows are added on the main thread because the
        /// collection is bound to the UI.
        /// </summary>
        void DeviceManagerServiceOnDevicesFound(DevicesFoundEventArgs args)
        {
            foreach (var deviceService in args.Devices)
            {
                var item = Analyzers.Any(a => a.Name == deviceService.SerialNumber);
                if (!item)
                {
                    var itemToAdd = new AnalyzerListItemViewModel(deviceService);

                    if (MainThread.IsMainThread)
                    {
                        Analyzers.Add(itemToAdd);
                    }
                    else
                    {
                        // The add is queued and not awaited, so this handler returns before the
                        // row appears.
                        MainThread.InvokeOnMainThreadAsync(() => Analyzers.Add(itemToAdd)).DontWait();
                    }
                }
            }
        }

        /// <summary>
        /// Restarts discovery from an empty list: it disconnects connected devices, stops any
        /// running search, then starts a new one and marks the view busy. Each disconnect and the
        /// stop are wrapped separately, so one failure does not block the rest.
        /// </summary>
        private void ExecuteSearchForAnalyzersCommand()
        {
            try
            {
                Analyzers.Clear();

                foreach (var analyzer in _deviceManagerService.ConnectedDevices)
                {
                    try
                    {
                        if (analyzer.IsConnected)
                        {
                            analyzer.Disconnect();
                        }
                    }
                    catch (Exception ex)
                    {
                        _loggingService.Error(ex);
                    }
                }

                try
                {
                    _deviceManagerService.StopFindingDevices();
                }
                catch (Exception ex)
                {
                    _loggingService.Error(ex);
                }

                BusyMessage = $"{resx.AppResources.SearchingForAnalyzers}...";
                _toastService.Toast(resx.AppResources.SearchingForAnalyzers);
                _deviceManagerService.FindDevices();

                // Set only after FindDevices returns; if it throws, the outer catch logs the error
                // and IsBusy keeps its earlier value.
                IsBusy = true;
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
            }
        }

        /// <summary>
        /// For Tva and Tva2020 devices, asks for the serial number twice. Two non-blank, equal
        /// entries become the device's serial and it connects; a mismatch, or a blank or cancelled
        /// entry, clears the selection. Other types are looked up in the mobile database, and an
        /// unknown analyzer connects only if the user does not answer No. Clearing the selection
        /// here works even though _isConnecting is still set, because the setter refuses only
        /// non-null values while a check runs.
        /// </summary>
        private async Task CheckBeforeConnect()
        {
            try
            {
                IsBusy = true;
                BusyMessage = resx.AppResources.AvailableAnalyzers;
                if (SelectedAnalyzer.DeviceService.DeviceType == DeviceType.Tva || SelectedAnalyzer.DeviceService.DeviceType == DeviceType.Tva2020)
                {
                    var screen1 = new TextEntryDialogPackage { Title = resx.AppResources.EnterSerialNumber, Message = resx.AppResources.PleaseEnterTVASerial };
                    // Both prompts are shown one after the other before either answer is examined.
                    var result = await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters { { TextEntryDialogPackage.Key, screen1 } });

                    var screen2 = new TextEntryDialogPackage { Title = resx.AppResources.EnterSerialNumberAgain, Message = resx.AppResources.PleaseEnterTVASerialAgain };
                    var result2 = await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters { { TextEntryDialogPackage.Key, screen2 } });
                    // TryGetValue replaces screen1 and screen2 with the packages the dialogs
                    // returned, whose Text holds what was typed.
                    if (result.Parameters != null && result.Parameters.TryGetValue(TextEntryDialogPackage.Key, out screen1) && !string.IsNullOrWhiteSpace(screen1.Text)
                                                  && result2.Parameters != null && result2.Parameters.TryGetValue(TextEntryDialogPackage.Key, out screen2) && !string.IsNullOrWhiteSpace(screen2.Text))
                    {
                        if (screen1.Text != screen2.Text)
                        {
                            SelectedAnalyzer = null;
                            await _dialogService.ShowOkAsync(resx.AppResources.SerialNumbersDoNotMatch, resx.AppResources.SerialNumbersDoNotMatchDesc);
                            return;
                        }
                        else
                        {
                            if (SelectedAnalyzer.DeviceService is TvaDeviceService<Tva> tva2)
                            {
                                // Stores the confirmed entry as the device's serial number before
                                // DoConnect runs.
                                tva2.SerialNumber = screen1.Text;
                            }
                            else if (SelectedAnalyzer.DeviceService is TvaDeviceService<Tva2020> tva2020)
                            {
                                tva2020.SerialNumber = screen1.Text;
                            }
                            DoConnect();
                            return;
                        }
                    }
                    else
                    {
                        SelectedAnalyzer = null;
                        return;
                    }
                }

                // The lookup key is Name, the serial number the device reported during discovery.
                var dbAnalyzer = await _databaseProvider.GetMobileDatabase().Analyzers.GetAsync(SelectedAnalyzer.Name);
                if (dbAnalyzer == null)
                {
                    var result = await _dialogService.ShowYesNoAsync(resx.AppResources.UnrecognizedAnalyzer, resx.AppResources.AnalyzerNotInDatabaseContinue);
                    // Any answer other than No goes on to connect.
                    if (result == DialogResult.No)
                    {
                        SelectedAnalyzer = null;
                        return;
                    }
                }
                DoConnect();
            }
            catch (Exception ex)
            {
                _loggingService.Error($"Problem connecting to {SelectedAnalyzer.Name}: {ex.Message}", ex);
                // The error dialog is not awaited, so the finally block runs straight away.
                _dialogService.ShowOk(string.Format(resx.AppResources.ProblemConnectingToAnalyzer, SelectedAnalyzer.Name), resx.AppResources.PleaseSeeLogsForMoreDetails, null);
            }
            finally
            {
                // Cleared whatever the outcome, so new selections are accepted again and the
                // search-complete handler resumes.
                lock (_connectingLock)
                {
                    _isConnecting = false;
                }

                IsBusy = false;
            }
        }

        /// <summary>
        /// Hooks Connected before starting the connection so the event is not missed. It then asks
        /// the background service resolved from the container to connect by serial, and connects
        /// the device service with the current technician's name, or null if there is none. On
        /// failure it logs, toasts and clears the selection, which disconnects any listed device
        /// still reported as connected.
        /// </summary>
        void DoConnect()
        {
            try
            {
                var analyzerService = _container.Resolve<IAnalyzerBackgroundService>();
                _selectedAnalyzer.DeviceService.Connected += AnalyzerServiceOnConnected;
                analyzerService.ConnectToDevice(_selectedAnalyzer.DeviceService.SerialNumber);
                _selectedAnalyzer.DeviceService.Connect("Chateau_Mobile", _freedomContext.CurrentTech?.Name, "");
            }
            catch (Exception ex)
            {
                _loggingService.Error("BlueTooth device connection failed.", ex);
                _toastService.Toast(resx.AppResources.ConnectionFailed);
                SelectedAnalyzer = null;
            }
        }

        /// <summary>
        /// Async void event handler that runs once the device reports it is connected. It works out
        /// whether today's calibration exists and stores that in FreedomContext, saves or creates
        /// the analyzer record, and then applies the M21FailSafe setting before polling starts and
        /// the dialog closes.
        /// </summary>
        async void AnalyzerServiceOnConnected(DeviceEventArgs args)
        {
            _loggingService.Info("AnalyzerServiceOnConnected");
            if (_selectedAnalyzer == null)
            {
                return;
            }
            // The phx42 clock is set to the tablet's local time on every connect.
            if (_selectedAnalyzer.DeviceService is IPhx42DeviceService phx42d)
            {
                phx42d.SetTime(DateTime.Now);
            }

            // Starts as calibrated; only the Phx21 and Phx42 branches below can clear it, so other
            // device types count as calibrated.
            _freedomContext.ConnectedAnalyzerCalibrated = true;

            byte[] calibrationActivityLogBytes = null;

            if (_selectedAnalyzer.DeviceService is Phx21DeviceService phx21DeviceService)
            {
                //get the activity log
                try
                {
                    _loggingService.Debug("Getting calibration records");
                    // The raw bytes are kept even if parsing fails below, and they are later saved
                    // on the analyzer record.
                    calibrationActivityLogBytes = phx21DeviceService.ReadMemory();
                    var calibrationLog = CalLogSerializer.Deserialize(new MemoryStream(calibrationActivityLogBytes));
                    // The cutoff is local midnight converted to UTC: in a UTC−5 zone it is 05:00
                    // UTC today. Only attempts with Pass set to true count. If reading or parsing
                    // throws, the catch only logs, so the flag stays true.
                    if (!calibrationLog.Signatures.Any(s => s.Activities.Any(a => a.ActivityType == ActivityTypeEnum.CalibrationAttempt && a.ActivityTime >= DateTime.Today.ToUniversalTime() && (a.Pass.HasValue && a.Pass.Value))))
                    {
                        _freedomContext.ConnectedAnalyzerCalibrated = false;
                    }
                    _loggingService.Debug("Done getting calibration records");

                }
                catch (Exception ex)
                {
                    _loggingService.Error(ex);
                }
            }
            else if (_selectedAnalyzer.DeviceService is Phx42DeviceService phx42DeviceService)
            {
                _freedomContext.ConnectedAnalyzerCalibrated = true;
                _loggingService.Info($"Getting calibrations for {phx42DeviceService.SerialNumber}");
                // Unlike the failsafe read below, this call is not inside a try block.
                var cals = phx42DeviceService.GetAllCalibrations();

                try
                {
                    _loggingService.Info($"Getting M21Failsafe for {phx42DeviceService.SerialNumber}");
                    // Nullable result. If the read throws, the empty catch leaves the previous
                    // value in FreedomContext.
                    _freedomContext.ConnectedAnalyzerPassedCalibration = phx42DeviceService.GetM21FailSafe();
                    _loggingService.Info($"M21FailSafe =  {(!_freedomContext.ConnectedAnalyzerPassedCalibration.HasValue ? "null" : _freedomContext.ConnectedAnalyzerPassedCalibration.Value.ToString())}");
                }
                catch (Exception)
                {
                }

                // Timestamps must match "yyyy/MM/dd_HH:mm:ss", for example "2000/01/31_14:05:09",
                // whatever the tablet's date separator; ParseExact throws on anything else. Any
                // calibration from today onward counts, pass or fail.
                if (!cals.Any(c => DateTime.ParseExact(c.Timestamp, "yyyy/MM/dd_HH:mm:ss", DateTimeFormatInfo.InvariantInfo) >= DateTime.Today))
                {
                    _freedomContext.ConnectedAnalyzerCalibrated = false;
                }
            }

            // This lookup runs for every device type and uses the listed Name.
            var result = _databaseProvider.GetMobileDatabase().Analyzers.GetAsync(_selectedAnalyzer.Name);

            Analyzer dbAnalyzer = await result;

            if (dbAnalyzer == null)
            {
                //see if we recognize the type
                var detectorTypes = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.DetectorType);
                var models = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.AnalyzerModel);
                // A new record is built only when detector types are found and the model list is
                // not null. Otherwise dbAnalyzer stays null and nothing is saved.
                if (detectorTypes != null && detectorTypes.Count() > 0 && models != null)
                {
                    // Prefers the detector type whose SysCode is FID, and otherwise takes the
                    // first one.
                    var detectorType = detectorTypes.FirstOrDefault(d => d.SysCode == "FID") ?? detectorTypes.First();

                    string analyzerModel = "phx42";
                    // Types other than Phx and Tva, including Tva2020, default to model phx42. A
                    // missing or deleted model lookup leaves the id null, which is stored as
                    // Guid.Empty.
                    var analyzerModelId = models.FirstOrDefault(m => !m.IsDeleted && m.SysCode == "phx42")?.Id;
                    if (_selectedAnalyzer.DeviceService.DeviceType == DeviceType.Phx)
                    {
                        analyzerModel = "phx21";
                        analyzerModelId = models.FirstOrDefault(m => !m.IsDeleted && m.SysCode == "phx21")?.Id;
                    }
                    else if (_selectedAnalyzer.DeviceService.DeviceType == DeviceType.Tva)
                    {
                        analyzerModel = "1000B";
                        analyzerModelId = models.FirstOrDefault(m => !m.IsDeleted && m.SysCode == "1000B")?.Id;
                    }

                    // Phx gives model phx21 and peg factor 10000; Tva gives 1000B and 10000; any
                    // other type gives phx42 and 100000.
                    int pegFactor = 10000;
                    if (analyzerModel == "phx42")
                    {
                        pegFactor = 100000;
                    }
                    dbAnalyzer = new Analyzer
                    {
                        Id = Guid.NewGuid(),
                        SerialNumber = _selectedAnalyzer.Name,
                        IsNew = true,
                        TypeId = detectorType.Id,
                        Model = analyzerModel,
                        AnalyzerModelId = analyzerModelId ?? Guid.Empty,
                        PegFactor = pegFactor,
                        AllowManualEntry = false,
                        CalibrationLog = calibrationActivityLogBytes
                    };
                }
            }
            else
            {
                // An existing record's CalibrationLog is overwritten, with null for any device
                // other than Phx21.
                dbAnalyzer.CalibrationLog = calibrationActivityLogBytes;
            }

            if (dbAnalyzer != null)
            {
                await _databaseProvider.GetMobileDatabase().Analyzers.InsertOrUpdateAsync(dbAnalyzer);
            }

            // When this setting is false, neither rejection below applies and the connect always
            // proceeds to polling and closing.
            var m21FailsafeSetting = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("Freedom", "M21FailSafe");

            _loggingService.Info($"Failsafe setting = {m21FailsafeSetting}");

            // There are two rejections: no calibration found today, or a calibration today while
            // the failsafe read returned false (a null read does not reject). Both show a message
            // and disconnect all listed devices, leaving the dialog open.
            if (_freedomContext.ConnectedAnalyzerCalibrated == false && m21FailsafeSetting)
            {
                _loggingService.Info($"Analyzer not calibrated, showing dialog");
                var mass = "";
                if (m21FailsafeSetting)
                {
                    mass = $"\n{resx.AppResources.NotAbleToMonitorUntilCalibrated}";
                }
                await _dialogService.ShowOkAsync(resx.AppResources.UncalibratedAnalyzer, string.Format(resx.AppResources.AnalyzerNotHaveCalibration, SelectedAnalyzer.Name) + mass);
                ExecuteDisconnectCommand();
                return;
            }
            else if (_freedomContext.ConnectedAnalyzerCalibrated == true && _freedomContext.ConnectedAnalyzerPassedCalibration == false && m21FailsafeSetting)
            {
                _loggingService.Info($"Analyzer failed calibration and m21failsafe on, showing dialog");
                await _dialogService.ShowOkAsync(resx.AppResources.UncalibratedAnalyzer, string.Format(resx.AppResources.AnalyzerFailedDailyCalibration, SelectedAnalyzer.Name));
                ExecuteDisconnectCommand();
                return;
            }

            // Only IPhxDeviceService devices start polling here.
            if (_selectedAnalyzer.DeviceService is IPhxDeviceService phxDeviceService)
            {
                phxDeviceService.StartPollingData(333);
            }

            // Closing is marshalled to the main thread. OnDialogClosed then finds the connected
            // device and opens the details dialog.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    this.RequestClose?.Invoke(null);
                }
                catch (Exception ex)
                {
                    _loggingService.Error(ex);
                }
            });
        }
    }

    /// <summary>
    /// One row of the list. Name reads DeviceService.SerialNumber on every access instead of
    /// keeping a copy.
    /// </summary>
    public class AnalyzerListItemViewModel
    {
        public IDeviceService DeviceService { get; }
        public string Name => DeviceService.SerialNumber;

        public AnalyzerListItemViewModel(IDeviceService deviceService)
        {
            DeviceService = deviceService;
        }
    }
}
