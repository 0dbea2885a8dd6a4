/*
 * Watches readings from connected phx analyzers and raises background-level safety alarms from a
 * time-windowed average. Settings from the mobile database's "Safety - Background" group give two
 * ppm thresholds and an averaging window. Each reading goes into an AveragingTimeBuffer, and its
 * average selects Idle, TakeCare or Evacuate. A change between those states starts or ends an
 * alarm: starting one plays a looping sound, saves a SafetyBackgroundEvent and shows a dialog, and
 * the level falling back lets the user acknowledge it. Acknowledging through the shared OK command
 * stops the sound, resets the buffer and completes the saved event, optionally after a signature
 * dialog.
 */
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.String;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models.Safety;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Util;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Cyvotro.Common.Extensions.Enumerable;

namespace CyvoTro.Freedom.Controllers
{
    /// <summary>
    /// Has no public members beyond the constructor, so it works only through the event
    /// subscriptions and device hooks it sets up there.
    /// </summary>
    internal class BackgroundManagementController: IInstantiateOnStart
    {
        private readonly ILocationService _locationService;
        private readonly Cyvotro.Common.Services.ILoggingService _loggingService;
        private readonly FreedomContext _freedomContext;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly IDialogService _dialogService;
        private readonly IAudioService _audioService;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Counts readings whose average is below the take-care level; once it passes three times
        /// the window seconds plus 100, the buffer is truncated and the count restarts.
        /// </summary>
        private int _truncateCount = 0;
        private int _leaveNowPpm;
        private int _takeCarePpm;
        private int _maxTimeAtTakeCarePpm;
        private bool _requiredToNotify;
        private string _personToNotify;
        private bool _requiresSignature; 
        private bool _blockFreedomUntilSafe;
        /// <summary>
        /// Holds recent readings for averaging; it is rebuilt on every successful settings load and
        /// on each acknowledgement.
        /// </summary>
        private AveragingTimeBuffer _buffer;
        /// <summary>
        /// Record of the alarm in progress; saved when created and saved again on acknowledgement,
        /// then set to null so the next alarm creates a new record.
        /// </summary>
        private SafetyBackgroundEvent _backgroundEvent;
        private bool _inInspectionFlow;

        private enum State { Idle, TakeCare, Evacuate };

        private bool _enabled;
        /// <summary>
        /// _evacuate and _takeCare are guarded by _syncLock because TakeCare and Evacuate run on
        /// thread-pool tasks; they stop an alarm from starting twice and are cleared only by
        /// ExecuteOk.
        /// </summary>
        private bool _evacuate;
        private readonly object _syncLock = new object();
        private bool _takeCare;
        /// <summary>
        /// Dialog of the active alarm; UpdateDialog, TakeCareOver and EvacuateOver do nothing while
        /// it is null.
        /// </summary>
        private UpdatableDialogPackage _currentDialog;
        private TimeSpan _averageRange;
        private double _averagePpm;
        private DelegateCommand _okCommand;
        /// <summary>
        /// State chosen for the previous reading, compared with the new one to detect transitions.
        /// </summary>
        private State _currentState;

        public BackgroundManagementController(IEventAggregator eventAggregator, ILocationService locationService, Cyvotro.Common.Services.ILoggingService loggingService, 
            FreedomContext freedomContext, IDeviceManagerService deviceManagerService, IDialogService dialogService, IAudioService audioService, IDatabaseProvider databaseProvider)
        {
            _locationService = locationService;
            _loggingService  = loggingService;
            _freedomContext = freedomContext;
            _deviceManagerService = deviceManagerService;
            _dialogService = dialogService;
            _audioService = audioService;
            _databaseProvider = databaseProvider;

            // A context change without a database path is ignored, so the last loaded settings
            // stay in force.
            eventAggregator.GetEvent<DatabaseContextChangedEvent>().Subscribe(connection => {
                if (!String.IsNullOrWhiteSpace(connection?.SelectedDatabase?.Path)) {
                    Load();
                }
            });
            eventAggregator.GetEvent<SyncDownCompleteEvent>().Subscribe(()=> Load());
            // While an inspection flow runs, readings are dropped entirely, including from the
            // buffer.
            eventAggregator.GetEvent<InspectionFlowStarted>().Subscribe(() => _inInspectionFlow = true);
            eventAggregator.GetEvent<InspectionFlowComplete>().Subscribe(() => _inInspectionFlow = false);

            _deviceManagerService.DeviceConnected += DeviceManagerService_DeviceConnected;
            _deviceManagerService.DeviceDisconnected += DeviceManagerService_DeviceDisconnected;

            // Created once so both alarm dialogs share ExecuteOk as their positive action.
            _okCommand = new DelegateCommand(ExecuteOk);

            // Settings are read at once so readings arriving before any database event are judged
            // against the stored configuration.
            Load();
        }

        /// <summary>
        /// Clears both alarm flags so a new alarm can start, stops the sound, and starts an empty
        /// buffer so the old high readings cannot retrigger at once. With a signature required, the
        /// event is completed only when the signature dialog's OK runs; otherwise it is stamped and
        /// saved here.
        /// </summary>
        private void ExecuteOk() {
            lock (_syncLock)
            {
                _takeCare = false;
                _evacuate = false;
            }
            _audioService.Stop();
            _buffer = new AveragingTimeBuffer(TimeSpan.FromSeconds(_maxTimeAtTakeCarePpm));
            _currentDialog.Close();
            _currentDialog = null;
            if (_requiresSignature) {
                var package = new UpdatableDialogPackage();
                package.Title = AppResources.SignatureRequired;
                package.MessageTop = String.Format(AppResources.HaveEnterAndSignTheirName, _personToNotify);
                package.IsTextEntryVisible = true;
                package.IsSignatureVisible = true;
                package.IsCancelButtonVisible = false;
                package.IsNegativeButtonVisible = false;
                package.IsPositiveButtonVisible = true;
                package.IsPositiveButtonEnabled = false;
                package.PositiveButtonText = AppResources.Ok;
                package.EnablePositiveOnTextEntryAndSignature = true;
                package.PositiveCommand = new DelegateCommand(() =>
                {
                    // Stores the typed name and the signature with the end time, then saves the
                    // event again and releases it.
                    if (_backgroundEvent != null) {
                        _backgroundEvent.EndDate = DateTime.UtcNow;
                        _backgroundEvent.PersonNotified = package.TextEntry;
                        _backgroundEvent.Signature = package.Signature;
                        _databaseProvider.GetMobileDatabase().SafetyBackgroundEvents.InsertOrUpdate(_backgroundEvent);
                        _backgroundEvent = null;
                    }
                    package.Close();
                });
                _dialogService.ShowUpdatableDialog(package);             
            }
            else {
                if (_backgroundEvent != null) {
                    _backgroundEvent.EndDate = DateTime.UtcNow;
                    _databaseProvider.GetMobileDatabase().SafetyBackgroundEvents.InsertOrUpdate(_backgroundEvent);
                    _backgroundEvent = null;
                }
            }
        }

        private void DeviceManagerService_DeviceDisconnected(IDeviceService analyzer) {
            // Only phx devices are unhooked, matching the attach in DeviceConnected.
            if (analyzer != null && analyzer as IPhxDeviceService is IPhxDeviceService phx) {
                phx.ReadingUpdated -= Phx_ReadingUpdated;
            }         
        }

        private void DeviceManagerService_DeviceConnected(IDeviceService analyzer) {
            // Every connected phx device feeds the same buffer and state.
            if (analyzer != null && analyzer as IPhxDeviceService is IPhxDeviceService phx) {
                phx.ReadingUpdated += Phx_ReadingUpdated;
            }
        }

        /// <summary>
        /// Alarms are enabled only when Enabled is exactly "True" and all three numeric settings
        /// exist; the thresholds are ppm and the window is seconds. Notification, person, signature
        /// and blocking are optional and read as off or null when missing. Errors are logged rather
        /// than thrown.
        /// </summary>
        private void Load() {
            try
            {
                var safetySettings = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingsDictionary("Safety - Background");
                if (safetySettings.GetValueOrDefault("Enabled") == "True" &&  safetySettings.ContainsKey("LeaveNowPpm") && safetySettings.ContainsKey("TakeCarePpm") && safetySettings.ContainsKey("MaxTimeAtTakeCarePpm"))
                {
                    _enabled = true;
                    _leaveNowPpm = safetySettings["LeaveNowPpm"].Parse<int>();
                    _takeCarePpm = safetySettings["TakeCarePpm"].Parse<int>();
                    _maxTimeAtTakeCarePpm = safetySettings["MaxTimeAtTakeCarePpm"].Parse<int>();
                    _requiredToNotify = safetySettings.GetValueOrDefault("RequireNotification") == "True";
                    _personToNotify = safetySettings.GetValueOrDefault("RequiredPerson");
                    _requiresSignature = safetySettings.GetValueOrDefault("RequireSignature") == "True";
                    _blockFreedomUntilSafe = safetySettings.GetValueOrDefault("DisableFreedomOnTakeCare") == "True";
                    // A fresh buffer drops readings gathered under the previous settings.
                    _buffer = new AveragingTimeBuffer(TimeSpan.FromSeconds(_maxTimeAtTakeCarePpm));
                }
                else
                {
                    _enabled = false;
                }
            }
            catch(Exception ex) {
                _loggingService.Error(ex);
            }
        }

        /// <summary>
        /// Runs for each reading: buffers it, classifies the average, and dispatches on the change
        /// from _currentState.
        /// </summary>
        private void Phx_ReadingUpdated(ReadingUpdatedEventArgs args)
        {
            double currentPpm;

            try {
                if (!_enabled || _inInspectionFlow || _buffer == null || args == null) {
                    return;
                }

                currentPpm = args.Reading;

                _buffer.Add(currentPpm);
                // _averageRange is kept in a field because TakeCareOver and EvacuateOver reuse it
                // for the maximum over the same window.
                _averageRange = TimeSpan.FromSeconds(_maxTimeAtTakeCarePpm);
                _averagePpm = _buffer.Average(_averageRange);

                var state = State.Idle;
                // The leave-now check comes first so it wins; with take-care 50 and leave-now 100,
                // an average of 120 gives Evacuate, 75 gives TakeCare and 40 gives Idle.
                if (_averagePpm >= _leaveNowPpm) {
                    state = State.Evacuate;
                }
                else if (_averagePpm >= _takeCarePpm) {
                    state = State.TakeCare;
                }
                else {
                    // The post-increment compares the old count: with a 60 s window the limit is
                    // 280, so the 282nd idle reading since the last reset truncates. Readings in
                    // alarm states neither advance nor reset the count.
                    if (_truncateCount++ > (_maxTimeAtTakeCarePpm * 3) + 100) {
                        _buffer.Truncate();
                        _truncateCount = 0;
                    }
                }

                // Staying in the same alarm state only refreshes the dialog text.
                if ((state == State.TakeCare && _currentState == State.TakeCare) || (state == State.Evacuate && _currentState == State.Evacuate)) {
                    UpdateDialog(_averagePpm, currentPpm);
                }
                else if (state == State.TakeCare && _currentState == State.Idle) {
                    // Alarm starts run off the reading handler so it does not wait on audio,
                    // database and dialog calls.
                    Task.Run(() => TakeCare(_averageRange, _averagePpm, currentPpm));
                }
                else if (state == State.Evacuate && state != _currentState) {
                    Task.Run(() => Evacuate(_averageRange, _averagePpm, currentPpm));
                }
                else if (_currentState == State.Evacuate && state != _currentState) {
                    EvacuateOver();
                }
                else if (_currentState == State.TakeCare && state == State.Idle) {
                    TakeCareOver();
                }

                // Stored after dispatch so the next reading compares against this one.
                _currentState = state;
            }
            catch(Exception ex) {
                _loggingService.Error(ex);
            }
        }

        /// <summary>
        /// Puts the current reading and the windowed average into the dialog's bottom message.
        /// </summary>
        private void UpdateDialog(double averagePpm, double currentPpm)
        {
            if (_currentDialog == null) {
                return;
            }

            _currentDialog.MessageBottom = String.Format(AppResources.CurrentlyAtAveragePpm, currentPpm, averagePpm);
        }

        /// <summary>
        /// Lets the user acknowledge once the average is back below take-care: stops the sound,
        /// shows OK even when it was hidden, and records the average and window maximum on the
        /// event that ExecuteOk then saves.
        /// </summary>
        private void TakeCareOver() {
            if(_currentDialog == null) {
                return;
            }
            
            _audioService.Stop();
            _currentDialog.IsPositiveButtonVisible = true;
            _backgroundEvent.AveragePpm = _averagePpm;
            _backgroundEvent.MaxPpm = _buffer.Max(_averageRange);
        }

        private void EvacuateOver()
        {
            if (_currentDialog == null)
            {
                return;
            }

            _audioService.Stop();
            _currentDialog.IsPositiveButtonVisible = true;
            _backgroundEvent.AveragePpm = _averagePpm;
            _backgroundEvent.MaxPpm = _buffer.Max(_averageRange);
        }

        /// <summary>
        /// Setting _evacuate and clearing _takeCare under the lock makes a second evacuation return
        /// early and keeps a running take-care alarm from blocking this one.
        /// </summary>
        private void Evacuate(TimeSpan averageRange, double averagePpm, double currentPpm) {
            try
            {
                lock (_syncLock)
                {
                    if (_evacuate) {
                        return;
                    }

                    _evacuate = true;
                    _takeCare = false;
                }

                _audioService.Play("CyvoTro.Freedom.Assets.Evacuate.mp3", true);

                // An event from an earlier, unacknowledged alarm is reused rather than replaced.
                if (_backgroundEvent == null) {
                    _backgroundEvent = CreateBackgroundEvent(averageRange, averagePpm);
                    _databaseProvider.GetMobileDatabase().SafetyBackgroundEvents.InsertOrUpdate(_backgroundEvent);
                }

                // The dialog swap is locked too: any take-care dialog is closed and replaced, and
                // OK stays hidden until EvacuateOver shows it.
                lock (_syncLock) {
                    _currentDialog?.Close();

                    var message = String.Format(AppResources.YouHaveExceededTheAverageBackgroundPPMThreshold, averagePpm, _leaveNowPpm + " ");
                    if (_requiredToNotify) {
                        message += " " + String.Format(AppResources.Notify, _personToNotify);
                        if (_requiresSignature) {
                            message += String.Format(AppResources.TheyWillBeRequiredToGiveaSignatureOnTheFollowingScreen);
                        }
                        else {
                            message += ".";
                        }
                    }

                    _currentDialog = new UpdatableDialogPackage();
                    _currentDialog.SetForMessage(message, _okCommand, AppResources.Close, null, null, String.Format(AppResources.CurrentlyAtAveragePpm, currentPpm, averagePpm), AppResources.EVACUATE, true, true);
                    _currentDialog.IsCancelButtonVisible = false;
                    _currentDialog.IsNegativeButtonVisible = false;
                    _currentDialog.IsPositiveButtonVisible = false;

                    // Shown on the main thread as "EvacuateDialog", passing
                    // Device.BeginInvokeOnMainThread as the "UIAction" parameter.
                    Device.BeginInvokeOnMainThread(async () => {
                        Action<Action> uiAction = Device.BeginInvokeOnMainThread;
                        await _dialogService.ShowDialogAsync("EvacuateDialog", new DialogParameters { { UpdatableDialogPackage.Key, _currentDialog }, { "UIAction", uiAction } });
                    });
                }
            }
            catch(Exception ex) {
                _loggingService.Error(ex);
            }
        }
        /// <summary>
        /// Returns early while either alarm is active, so a take-care alarm never interrupts an
        /// evacuation. Unlike Evacuate, the dialog is built outside the lock and shown through
        /// ShowUpdatableDialog.
        /// </summary>
        private void TakeCare(TimeSpan averageRange, double averagePpm, double currentPpm) {
            try {
                lock (_syncLock) {
                    if (_takeCare || _evacuate) {
                        return;
                    }

                    _takeCare = true;
                }

                _audioService.Play("CyvoTro.Freedom.Assets.TakeCare.mp3", true);

                // An unsaved event from an earlier alarm (its signature still pending) is kept, as in
                // Evacuate, and the dialog is shown either way, so the sound can be stopped.
                if (_backgroundEvent == null) {
                    _backgroundEvent = CreateBackgroundEvent(averageRange, averagePpm);
                    _databaseProvider.GetMobileDatabase().SafetyBackgroundEvents.InsertOrUpdate(_backgroundEvent);
                }

                var message = String.Format(AppResources.TooHighPPMEnviron, _takeCarePpm);
                if (_requiredToNotify) {
                    message += " " + String.Format(AppResources.Notify, " " + _personToNotify);
                    if (_requiresSignature) {
                        message += AppResources.TheyWillBeRequiredToGiveaSignatureOnTheFollowingScreen;
                    }
                    else {
                        message += ".";
                    }
                }

                _currentDialog = new UpdatableDialogPackage();
                _currentDialog.SetForMessage(message, _okCommand, AppResources.Ok, null, null, String.Format(AppResources.CurrentlyAtAveragePpm, currentPpm, averagePpm), AppResources.TakeCare, true, true);
                _currentDialog.IsCancelButtonVisible = false;
                _currentDialog.IsNegativeButtonVisible = false;

                // With DisableFreedomOnTakeCare on, OK stays hidden until TakeCareOver shows it;
                // otherwise the user can acknowledge at once.
                if (_blockFreedomUntilSafe) {
                    _currentDialog.IsPositiveButtonVisible = false;
                }

                _dialogService.ShowUpdatableDialog(_currentDialog);
            }
            catch(Exception ex) {
                _loggingService.Error(ex);
            }
        }

        /// <summary>
        /// StartDate is set back by the window, since the triggering average covers that span: with
        /// a 60 s window it is 60 s before now. Location fields are filled only when there is a fix
        /// and are otherwise left unset.
        /// </summary>
        private SafetyBackgroundEvent CreateBackgroundEvent(TimeSpan averageRange, double averagePpm) {
            var backgroundEvent = new SafetyBackgroundEvent()
            {
                Id = Guid.NewGuid(),
                TechId = _freedomContext.CurrentTech?.Id ?? Guid.Empty,
                AveragePpm = averagePpm,
                StartDate = DateTime.UtcNow - averageRange
            };

            if (_locationService.HasLocationFix) {
                var loc = _locationService.LastLocation;
                backgroundEvent.Longitude = loc.Longitude;
                backgroundEvent.Latitude = loc.Latitude;
                backgroundEvent.GpsAcuracy = loc.Accuracy;
                backgroundEvent.Altitude = loc.Altitude;
            }

            return backgroundEvent;
        }
    }
}
