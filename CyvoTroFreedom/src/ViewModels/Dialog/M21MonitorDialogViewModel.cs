/*
 * Runs the timed monitoring dialog for one component inspection. On open it loads the sample and
 * dwell targets, the response factor, the variance choices and the leak trigger from the mobile
 * database. StartMonitoring subscribes to the first connected device's reading and disconnect
 * events, starts a 100 ms tick and launches a background color loop. Scaled readings feed Reading,
 * MaxReading and a running minimum, which the tick, the color loop and the background calculation
 * all share. Once the countdown ends, save is enabled. Saving either starts a dwell after a
 * deflection, or classifies the leak, unsubscribes, stores the inspection and closes the dialog
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels.Core;
using Xamarin.Forms;
using Cyvotro.Common.Devices;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using Prism.Commands;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.Extensions;
using Timer = Cyvotro.Common.Devices.Timer;

namespace CyvoTro.Freedom.ViewModels.Dialog;

/// <summary>
/// Implements IDisposable so that the event subscriptions and the timer are released both when the
/// dialog closes and when the analyzer disconnects.
/// </summary>
internal class M21MonitorDialogViewModel : DialogViewModelBase, IDisposable
{
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IDialogService _dialogService;
    private readonly IDatabaseProvider _databaseProvider;

    /// <summary>
    /// Set in OnDialogOpened from the first connected device. Saving and Dispose set it to null,
    /// and the save error path restores it.
    /// </summary>
    private Cyvotro.Common.Devices.Services.IPhxDeviceService _deviceService;
    /// <summary>
    /// Non-null while the tick is active. StartTimer will not create a second timer while this is
    /// set, and the tick treats null as stopped.
    /// </summary>
    private Timer _monitorTimer;
    private readonly FreedomContext _context = null;
    private ComponentInspection _inspection;
    /// <summary>
    /// Set once the first save finds the max above the deflection threshold. From then on, the next
    /// save takes the dwell branch instead of recording the sample again.
    /// </summary>
    private bool _isDeflection;
    /// <summary>
    /// Deflection threshold in ppm above background, read from the common inspection elements when
    /// the dialog opens.
    /// </summary>
    private int _deflectionPpm;
    private double _maxReading;
    private int _timerSeconds;
    private bool _canSave;
    private double _timerPercent;
    private double _reading;
    private List<string> _variances;
    private string _selectedVariance;
    private bool _responseFactorUsed;
    /// <summary>
    /// Multiplier applied to every raw reading. It stays 1 unless the ResponseFactor setting
    /// exists.
    /// </summary>
    private double _responseFactor = 1d;
    private IComponent _component;
    private double _leakPpm;
    private Color _ppmColor;
    /// <summary>
    /// Origin for ElapsedTime. It is reset to the sample start when monitoring begins.
    /// </summary>
    private DateTime _monitoringStartTime = DateTime.UtcNow;
    /// <summary>
    /// Lowest scaled reading seen so far. NaN means no reading yet, which both GetBackgroundReading
    /// and the save path test for.
    /// </summary>
    private double _minReading = double.NaN;

    // This cancellation token is used to stop the color loop task
    // that shifts the circle color for leaks.
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public M21MonitorDialogViewModel(ILoggingService loggingService, 
                                     IDeviceManagerService deviceManagerService,
                                     IDialogService dialogService,
                                     IDatabaseProvider databaseProvider,
                                     FreedomContext context) 
        : base(loggingService)
    {
        _deviceManagerService = deviceManagerService;
        _dialogService = dialogService;
        _databaseProvider = databaseProvider;
        _context = context;

        CancelCommand = new DelegateCommand(() => Close(null));
        // ObservesCanExecute ties the save button to CanSave, so it is enabled only when the tick
        // or a failed save sets CanSave. Cancel closes the dialog without returning parameters.
        SaveCommand = new DelegateCommand(ExecuteSaveCommand).ObservesCanExecute(() => CanSave);
    }

    /// <summary>
    /// Set by the tick when the device stops running. The next save then skips the deflection
    /// check, and if the max reached 10000 it records the sample directly.
    /// </summary>
    public bool FlameOutDetected { get; set; }
    public ICommand CancelCommand { get; }
    public ICommand SaveCommand { get; }

    public bool CanSave
    {
        get => _canSave;
        set => SetProperty(ref _canSave, value);
    }

    public int TimerSeconds
    {
        get => _timerSeconds;
        set => SetProperty(ref _timerSeconds, value);
    }

    public double TimerPercent
    {
        get => _timerPercent;
        set => SetProperty(ref _timerPercent, value);
    }

    public double Reading
    {
        get => _reading;
        set => SetProperty(ref _reading, value);
    }

    public Color PpmColor
    {
        get => _ppmColor;
        set => SetProperty(ref _ppmColor, value);
    }

    public string ElapsedTime => (DateTime.UtcNow - _monitoringStartTime).ToString("mm\\:ss");
    public double MaxReading
    {
        get => _maxReading;
        set => SetProperty(ref _maxReading, value);
    }

    public List<string> Variances
    {
        get => _variances;
        set => SetProperty(ref _variances, value);
    }

    public string SelectedVariance
    {
        get => _selectedVariance;
        set => SetProperty(ref _selectedVariance, value);
    }

    public bool ResponseFactorUsed
    {
        get => _responseFactorUsed;
        set => SetProperty(ref _responseFactorUsed, value);
    }

    public double LeakPpm
    {
        get => _leakPpm;
        set => SetProperty(ref _leakPpm, value);
    }

    /// <summary>
    /// Expects the 'Inspection' and 'Component' parameters and at least one connected device,
    /// because First throws when the device list is empty. This must run before StartMonitoring,
    /// which reads the fields set here.
    /// </summary>
    public override void OnDialogOpened(IDialogParameters parameters)
    {
        _inspection = parameters.GetValue<ComponentInspection>("Inspection");
        _component = parameters.GetValue<IComponent>("Component");

        _deviceService = _deviceManagerService.ConnectedDevices.First() as Cyvotro.Common.Devices.Services.IPhxDeviceService;

        // Stays null if either the size lookup or the sample time lookup throws, and the default
        // sample time is used instead.
        int? sampleTimeTuple = null;

        try
        {
            // The component's ComponentSize property selects a lookup row whose display value is
            // parsed as the size. When the row's id is Guid.Empty, size stays NaN and the sample
            // time table is queried with NaN.
            LookupItem lookup = _databaseProvider.GetMobileDatabase().Lookups.Get(_inspection.Component.GetGuidPropertyOrDefault("ComponentSize"));
            double size = Double.NaN;
            if (lookup.Id != Guid.Empty)
            {
                size = Convert.ToDouble(lookup.DisplayValue);
            }

            sampleTimeTuple = _databaseProvider.GetMobileDatabase().SampleMonitoringTimes.Get(_inspection.Component.Type, size);
        }
        catch (Exception ex)
        {
            Log.Error("Caught an exception trying to get the sample time: " + ex.Message, ex);
        }

        CommonInspectionElements v = _databaseProvider.GetMobileDatabase().CommonInspectionElements.Get();
        _deflectionPpm = v.DeflectionPpm;
        // Without a table entry, DefaultSampleTime is used. If that is also zero, TimerSeconds
        // falls back to 10 just below, and the tick applies the same 10 second fallback.
        _inspection.TargetSampleTime = sampleTimeTuple == null ? v.DefaultSampleTime : (int)sampleTimeTuple;
        _inspection.TargetDwellTime = v.DwellTime;
        TimerSeconds = _inspection.TargetSampleTime;

        if (TimerSeconds == 0)
        {
            TimerSeconds = 10;
        }

        // Get the background reading
        _inspection.BackgroundReading = (float)GetBackgroundReading();

        // Determine if response factor is used
        FreedomSetting responseFactorSetting = _databaseProvider.GetMobileDatabase().FreedomSettings.Get("ResponseFactor");
        if (responseFactorSetting != null)
        {
            _responseFactor = Convert.ToDouble(responseFactorSetting.Value);
        }
        // Counts as used only when the factor differs from 1 by more than 0.00001. For example,
        // 1.0 gives false and 1.5 gives true.
        ResponseFactorUsed = Math.Abs(_responseFactor - 1d) > .00001;

        // get variances
        Variances = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.M21Variance)
                        .SortByRankIEnumerable()
                        .Where(l => l.Id != Guid.Empty)
                        .Select(v => v.Code)
                        .ToList();
        // The variance starts as the code 'None', and the inspection stores that lookup's id. Save
        // later maps whichever code is selected back to its id.
        SelectedVariance = "None";
        _inspection.M21Variance = _databaseProvider.GetMobileDatabase().Lookups.Get(KnownPicklist.M21Variance, "None").Id;

        //Get Leak PPM from component
        try
        {
            // A trigger of 1 or below, or one that cannot be converted, falls back to 100 ppm. A zero
            // trigger would otherwise make every reading a leak and break the color scaling.
            LeakPpm = Convert.ToDouble(_inspection.Component.TriggerPpm);
            if (LeakPpm <= 1)
                LeakPpm = 100;
        }
        catch
        {
            LeakPpm = 100;
        }
    }

    /// <summary>
    /// Reads _inspection and _deviceService, so OnDialogOpened must have run first. The color loop
    /// runs on a thread-pool task until OnDialogClosed cancels the token.
    /// </summary>
    public void StartMonitoring()
    {

        FlameOutDetected = false;
        using (new Tracer(Log))
        {
            // start the color loop
            Task.Run(async () =>
            {
                await ColorLoop(_cancellationTokenSource.Token);
            });

            Log.Info($"Monitoring of {_inspection.Component.Tag} ({_inspection.ComponentId}) starting");

            // Subscribe to the device service
            _deviceService.ReadingUpdated += ComponentMonitorViewModel_ReadingUpdated;
            _deviceService.Disconnected += PhxDeviceService_Disconnected;

            StartTimer();
            // The sample start and the elapsed-time origin come from the same UtcNow value, so the
            // countdown and ElapsedTime measure from one instant.
            _inspection.SampleStartTime = _monitoringStartTime = DateTime.UtcNow; // update the sample start before we are done
        }
    }

    /// <summary>
    /// Each press handles one pass. If the first pass finds a deflection, it returns early and
    /// leaves the dialog open. The tick then counts down the dwell because DwellStartTime is set,
    /// and the press after the dwell ends takes the dwell branch and saves. Exceptions are handled
    /// here because an async void method has no caller to observe them.
    /// </summary>
    private async void ExecuteSaveCommand()
    {
        using (new Tracer(Log))
        {
            // defensive programming to ensure we don't save before max is determined
            if (!CanSave)
            {
                return;
            }

            // Disabled at once so that a second press during the awaits below cannot start another
            // save. Only the tick or the error path enables it again.
            CanSave = false;
            // Kept in a local because _deviceService is set to null before the database writes.
            // The catch block uses this copy to resubscribe.
            var deviceService = _deviceService;

            try
            {
                Log.Info($"Attempting to save {_inspection.Component.Tag} ({_inspection.ComponentId})");
                // get dwell time
                int dwellTime = _inspection.TargetDwellTime;
                if (dwellTime == 0)
                {
                    dwellTime = 10; // This is the default for target dwell time if we don't have a value from the database
                }

                // Process background
                if (!Double.IsNaN(_minReading) && _minReading < _inspection.BackgroundReading)
                {
                    // Reached only when some reading fell below the stored background.
                    // GetBackgroundReading then takes the lower minimum, and the device's stored
                    // background is lowered to the same value.
                    _inspection.BackgroundReading = (float)GetBackgroundReading(); // recalculate background now that we have more information in sample
                    //update the device so that it will display different once we are done
                    _deviceService.LastBackgroundReading = _minReading;
                }

                // If deflection, show a message for dwell time and set up the timer to run the dwell time
                if (!_isDeflection &&
                    !(FlameOutDetected && MaxReading >= 10000))
                {
                    // First pass of a normal sample: the measured max becomes the inspection max,
                    // and net is max minus background.
                    _inspection.SampleEndTime = DateTime.UtcNow;
                    _inspection.UtcDateTime = _inspection.SampleEndTime.Value.ToUniversalTime();
                    _inspection.BackgroundReading = (float)GetBackgroundReading(); // recalculate background now that we have more information in sample
                    _inspection.MaxReading = (float)MaxReading;
                    _inspection.NetReading = (float)MaxReading - _inspection.BackgroundReading;

                    // Example: a max of 600 with a deflection ppm of 500 and a background of 5
                    // gives 600 > 505, so the dwell prompt follows.
                    if (_inspection.MaxReading > (float)_deflectionPpm + _inspection.BackgroundReading)
                    {
                        Log.Info($"Deflection detected on {_inspection.Component.Tag} ({_inspection.ComponentId}), max reading is {_inspection.MaxReading}, deflection ppm is {_deflectionPpm}, background is {_inspection.BackgroundReading}");

                        _isDeflection = true;
                        // Only Ok starts the dwell. Until DwellStartTime is set, the tick keeps
                        // CanSave false because _isDeflection is true.
                        _dialogService.ShowOk(AppResources.DeflectionDetected, string.Format(AppResources.PlaceProbeAtArea, dwellTime), r =>
                        {
                            if (r == Extensions.DialogResult.Ok)
                            {
                                TimerSeconds = dwellTime;
                                _inspection.DwellStartTime = DateTime.UtcNow;
                                // The dwell value is shown at once. StartTimer does nothing while
                                // the sample timer still exists, and that existing tick switches
                                // to the dwell because DwellStartTime is now set.
                                StartTimer();
                            }
                        });
                        // Returns without saving. CanSave stays false until the dwell countdown
                        // reaches zero.
                        return;
                    }
                }
                else
                {
                    //we are already in dwell time, so just record the end time if necessary
                    _inspection.DwellEndTime = DateTime.UtcNow;
                    // Reached on the press after a deflection dwell, or after a flame-out with a
                    // max of at least 10000. The values recorded on the first pass are kept, and
                    // the max is raised only if the dwell saw a higher reading. A null stored max
                    // compares false, which leaves it for the flame-out block below.
                    double? temp = _inspection.MaxReading;
                    if (temp < MaxReading)
                    {
                        _inspection.MaxReading = (float)MaxReading;
                        _inspection.NetReading = (float)MaxReading - _inspection.BackgroundReading;
                    }
                }

                //If flameout is detected and 10k is reached, stop and save
                if (FlameOutDetected && MaxReading >= 10000)
                {
                    // A flame-out at or above 10000 skips the deflection check and records the
                    // sample as of now.
                    _inspection.SampleEndTime = DateTime.UtcNow;
                    _inspection.UtcDateTime = _inspection.SampleEndTime.Value.ToUniversalTime();
                    _inspection.BackgroundReading = (float)GetBackgroundReading(); // recalculate background now that we have more information in sample
                    _inspection.MaxReading = (float)MaxReading;
                    _inspection.NetReading = (float)MaxReading - _inspection.BackgroundReading;
                }

                // Get leak PPM
                try
                {
                    LeakPpm = Convert.ToDouble(_inspection.Component.TriggerPpm);
                    if (LeakPpm <= 1)
                        LeakPpm = 100;
                }
                catch
                {
                    LeakPpm = 100;
                }

                // Determine if leak or not
                if (_inspection.MaxReading >= (float)LeakPpm + _inspection.BackgroundReading)
                {
                    // A leak means the max is at or above trigger plus background. With a trigger
                    // of 100 and a background of 5, a max of 105 is a leak and 104.9 is a pass. A
                    // null max compares false and is therefore a pass.
                    Log.Info($"Leak detected on {_inspection.Component.Tag} ({_inspection.ComponentId}), max reading is {_inspection.MaxReading}, leak ppm is {LeakPpm}, background is {_inspection.BackgroundReading}");
                    _inspection.IsLeak = true;
                }
                else
                {
                    _inspection.IsLeak = false;
                }

                // The tick is stopped before _deviceService is cleared, because the tick reads
                // _deviceService.IsRunning.
                if (_monitorTimer != null)
                {
                    _monitorTimer.Dispose();
                    _monitorTimer = null;
                }

                _deviceService.ReadingUpdated -= ComponentMonitorViewModel_ReadingUpdated;
                _deviceService.Disconnected -= PhxDeviceService_Disconnected;
                // From here on, if a database call fails, the catch block restores the
                // subscriptions from the local copy.
                _deviceService = null;

                // Save
                _inspection.M21Variance = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.M21Variance)).First(l => l.Code == SelectedVariance).Id;
                // The variance line above throws through First if no lookup code matches
                // SelectedVariance, and that sends the save to the error path. The probe flag
                // compares the context's probe type with the localized Extension text.
                _inspection.ExtensionProbeUsed = _context.ProbeType == AppResources.Extension;
                Log.Info($"Saving inspection: tag={_inspection.Component.Tag} ({_inspection.ComponentId}) barcode={_inspection.BarcodeScanned} with inspection id {_inspection.Id}");
                await _databaseProvider.GetMobileDatabase().Inspections.InsertOrUpdateAsync(_inspection);
                // The component location is updated only when both coordinates are present and
                // non-zero.
                if(_inspection.Latitude != null && _inspection.Latitude != 0 && _inspection.Longitude != null && _inspection.Longitude != 0)
                    await _databaseProvider.GetMobileDatabase().Components.UpdateComponentLocationAsync(_inspection, (Component)_inspection.Component);
                // IsLeak is assigned in both branches above, so .Value does not throw here.
                Log.Info($"M21 {(_inspection.IsLeak.Value ? "Leak" : "Pass")} saved for {_inspection.Component.Tag} ({_inspection.ComponentId}) with inspection id {_inspection.Id}");
                if (_inspection.Latitude != null && _inspection.Latitude != 0 && _inspection.Longitude != null && _inspection.Longitude != 0)
                    await _databaseProvider.GetMobileDatabase().Components.UpdateComponentLocationAsync(_inspection, (Component)_inspection.Component);

                // Close the dialog and return the inspection
                DialogParameters p = new DialogParameters();
                // The caller gets the updated inspection back under the same 'Inspection' key it
                // passed in.
                p.Add("Inspection", _inspection);
                Close(p);
            }
            catch (Exception ex)
            {
                Log.Error("Problem saving inspection " + ex.Message, ex);
                // Resubscribes only if the unsubscribe had already happened, so handlers are never
                // attached twice.
                if (_deviceService == null && deviceService != null)
                {
                    _deviceService = deviceService;
                    _deviceService.ReadingUpdated += ComponentMonitorViewModel_ReadingUpdated;
                    _deviceService.Disconnected += PhxDeviceService_Disconnected;
                }
                // After a flame-out, the tick was stopped on purpose and is not restarted.
                if (!FlameOutDetected)
                {
                    StartTimer();
                }
                CanSave = true;
                _dialogService.ShowOk("There was a problem saving inspection", "Problem: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Does nothing while a timer exists, so calls from the dwell prompt or the error path never
    /// add a second tick.
    /// </summary>
    private void StartTimer()
    {
        if (_monitorTimer != null)
        {
            return;
        }
        // Fires every 100 ms with no state. The countdown is computed from wall-clock start times
        // rather than from tick counts, so late ticks do not skew it.
        _monitorTimer = new Timer(UpdateTimersAction, null, 100, 100);
    }
    private void UpdateTimersAction(object state)
    {
        try
        {
            if (_monitorTimer == null)
            {
                return; // These is a race condition going on, so this is the safety valve
            }
            int sampleOrDwellTime;
            int secondsRemaining;
            // Determine if it's sample monitoring or dwell
            if (_inspection.DwellStartTime == null)
            {
                // A zero target counts as 10 seconds, matching the fallbacks used when the dialog
                // opens and in the save path.
                sampleOrDwellTime = _inspection.TargetSampleTime == 0 ? 10 : _inspection.TargetSampleTime;
                // Despite its name, this holds the whole seconds elapsed since the start,
                // truncated toward zero.
                secondsRemaining = (int)(DateTime.UtcNow - _inspection.SampleStartTime.Value).TotalSeconds;
            }
            else
            {
                sampleOrDwellTime = _inspection.TargetDwellTime == 0 ? 10 : _inspection.TargetDwellTime;
                secondsRemaining = (int)(DateTime.UtcNow - _inspection.DwellStartTime.Value).TotalSeconds;
            }

            // Example: with a target of 30 and 12 seconds elapsed, timerSeconds is 18 and
            // timerPercent is 0.4. After 31 seconds, timerSeconds is -1.
            int timerSeconds = sampleOrDwellTime - secondsRemaining;
            double timerPercent = (double)secondsRemaining / sampleOrDwellTime;

            // Before zero, this runs about once a second. After zero, TimerSeconds stays at 0
            // while timerSeconds goes negative, so the block runs on every tick and keeps
            // re-evaluating CanSave.
            if (TimerSeconds != timerSeconds)
            {
                // The countdown is clamped at zero. Reaching zero fills the progress and allows
                // saving, except while a deflection waits for its dwell to start.
                TimerSeconds = timerSeconds >= 0 ? timerSeconds : 0;
                if (timerSeconds > 0)
                {
                    TimerPercent = timerPercent;
                    CanSave = false;
                }
                else
                {
                    TimerPercent = 1;
                    CanSave = !_isDeflection || _inspection.DwellStartTime != null;
                }
                RaisePropertyChanged(nameof(ElapsedTime));
            }
            if (!_deviceService.IsRunning) // Do this after all of the dwell time checking is done
            {
                // A stopped device counts as a flame-out. Saving is allowed only if the max
                // reached 10000, and the user is told either way. Clearing _monitorTimer makes
                // later ticks return at the first check.
                FlameOutDetected = true;
                CanSave = MaxReading >= 10000;
                if (MaxReading >= 10000)
                {
                    _dialogService.ShowOk(AppResources.FlameOutDetected, AppResources.YourAnalyzerFlamedOutGreater10K);
                }
                else
                {
                    _dialogService.ShowOk(AppResources.FlameOutDetected, AppResources.YourAnalyzerFlamedOutLess10K);
                    CanSave = false;
                }
                _monitorTimer = null; // stop updating the timer
            }
        }
        catch (Exception ex)
        {
            // GetBaseException logs the innermost message when the failure is wrapped.
            Log.Error("Problem ticking down monitor timer " + ex.GetBaseException().Message, ex);
        }
    }

    /// <summary>
    /// Cancels the color loop, then releases the subscriptions and the timer. After a disconnect,
    /// Dispose may already have run, and its null checks make a second call do nothing.
    /// </summary>
    public override void OnDialogClosed()
    {
        _cancellationTokenSource.Cancel();
        Dispose();
    }

    /// <summary>
    /// Does not cancel the color loop; only OnDialogClosed does that. Errors are logged, not
    /// rethrown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_deviceService != null)
            {
                _deviceService.ReadingUpdated -= ComponentMonitorViewModel_ReadingUpdated;
                _deviceService.Disconnected -= PhxDeviceService_Disconnected;
                _deviceService = null;
            }
            if (_monitorTimer != null)
            {
                _monitorTimer.Dispose();
                _monitorTimer = null;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
    }

    /// <summary>
    /// Scales each raw reading by the response factor, so a raw 200 with a factor of 1.5 gives 300,
    /// and then tracks the min and max of the scaled values. MaxReading starts at 0, so it rises
    /// only for positive readings, while the minimum takes the first reading whatever its value.
    /// </summary>
    private void ComponentMonitorViewModel_ReadingUpdated(ReadingUpdatedEventArgs args)
    {
        Reading = args.Reading * _responseFactor;

        if (Double.IsNaN(_minReading) || Reading < _minReading)
        {
            _minReading = Reading;
        }

        if (Reading > MaxReading)
        {
            MaxReading = Reading;
        }
    }

    /// <summary>
    /// Stops monitoring and tells the user. When the message is dismissed, the dialog closes
    /// without an inspection. Device search restarts unless one is already running.
    /// </summary>
    private void PhxDeviceService_Disconnected(Cyvotro.Common.Services.DeviceEventArgs args)
    {
        try
        {
            //stop timer and bark at the user
            Dispose();

            if (_deviceService != null)
            {
                _deviceService.ReadingUpdated -= ComponentMonitorViewModel_ReadingUpdated;
                _deviceService.Disconnected -= PhxDeviceService_Disconnected;
                _deviceService = null;
            }

            _dialogService.ShowOk("Analyzer Disconnected", "Your analyzer has disconnected. Unable to finish inspection!",
                                  result =>
                                  {
                                      Close(null);
                                  });

            //resume searching since could be disconnected.
            if (!_deviceManagerService.IsSearching)
            {
                _deviceManagerService.FindDevices();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex);
        }
    }

    /// <summary>
    /// Moves PpmColor from (0,128,255) at a zero reading toward (255,0,0) at LeakPpm or above. Each
    /// channel's step per 150 ms is limited, so the color eases instead of jumping.
    /// </summary>
    private async Task ColorLoop(CancellationToken token)
    {
        try
        {
            // Calculate max allowed rate of change for each color component (per 150ms)
            int maxRed = Math.Abs(-255) / 20;
            int maxBlue = Math.Abs(255) / 20;
            int maxGreen = Math.Abs(128) / 20;

            // Tweening factor (white -> red at LeakPpm)
            double redFactor = 255.0 / LeakPpm;
            double blueFactor = -255.0 / LeakPpm;
            double greenFactor = -128.0 / LeakPpm;

            // Starting point
            int currentRed = 0;
            int currentBlue = 255;
            int currentGreen = 128;

            while (!token.IsCancellationRequested)
            {
                // Wait 150 milliseconds for next color change
                await Task.Delay(150, token);

                // Calculate the destination color components
                int destRed = Math.Min(255, (int)(Reading * redFactor));
                int destBlue = Math.Max(0, 255 + (int)(Reading * blueFactor));
                int destGreen = Math.Max(0, 128 + (int)(Reading * greenFactor));

                // Calculate the change from current provided it doesn't exceed the maximum delta
                int deltaRed = destRed - currentRed;
                int deltaBlue = destBlue - currentBlue;
                int deltaGreen = destGreen - currentGreen;

                if (Math.Abs(deltaRed) > maxRed)
                {
                    deltaRed = deltaRed > 0 ? maxRed : -maxRed;
                }
                if (Math.Abs(deltaBlue) > maxBlue)
                {
                    deltaBlue = deltaBlue > 0 ? maxBlue : -maxBlue;
                }
                if (Math.Abs(deltaGreen) > maxGreen)
                {
                    deltaGreen = deltaGreen > 0 ? maxGreen : -maxGreen;
                }

                // Calculate the new current color
                currentRed += deltaRed;
                currentBlue += deltaBlue;
                currentGreen += deltaGreen;

                // Use the calculated values to set the color
                PpmColor = Color.FromRgb(currentRed, currentGreen, currentBlue);
            }
        }
        catch (Exception ex)
        {
            // Task.Delay throws TaskCanceledException once the token is cancelled. That is the
            // normal exit, so it is not logged.
            if (ex is TaskCanceledException)
            {
                return;
            }

            Log.Error($"Error in color loop: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The result is zero when background is disabled or excluded for this component. Otherwise it
    /// is the lower of the device's last background and the lowest sample reading, falling back to
    /// whichever exists, and then to zero. Example: a device value of 4.0 and a minimum of 2.5 give
    /// 2.5.
    /// </summary>
    private float GetBackgroundReading()
    {
        // Return zero background if disabled
        if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "BackgroundDisabled"))
        {
            return 0f;
        }

        // Return zero background if only NDE or CVS and this isn't one of them
        string backgroundOption = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("Freedom", "BackgroundOption");
        // Exact, case-sensitive match. A component flagged as either a closed vent system or no
        // detectable emissions still gets a background.
        if (!String.IsNullOrEmpty(backgroundOption)
            && String.Equals(backgroundOption, "Only NDE or CVS")
            && !_component.GetBoolProperty("ClosedVentSystem")
            && !_component.GetBoolProperty("NoDetectableEmissions"))
        {
            return 0f;
        }

        if (_deviceService.LastBackgroundReading.HasValue 
            && !Double.IsNaN(_minReading))
        {
            return (float)Math.Min(_deviceService.LastBackgroundReading.Value, _minReading);
        }

        if (_deviceService.LastBackgroundReading.HasValue)
        {
            return (float)_deviceService.LastBackgroundReading.Value;
        }

        if (!Double.IsNaN(_minReading))
        {
            return (float)_minReading;
        }

        return 0f;
    }
}
