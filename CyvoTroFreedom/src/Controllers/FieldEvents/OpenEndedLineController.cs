/*
 * Records an open ended line on a component by walking the technician through a chain of dialog
 * prompts and saving one OpenEndedLine record. PerformAction builds the record, resets the per-run
 * fields and creates commands that all re-enter Advance. Advance reads _currentStep, applies the
 * answer, moves to the next step and shows the next prompt. Which prompts appear depends on
 * whether the component is new, on its type codes, and on settings read under SettingLabel. The
 * optional M21 confirmation keeps the peak device reading over 15 seconds or takes a manual value.
 * The record is saved at once when double blocked, otherwise in CheckReporting.
 */
using Cyvotro.Common;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    /// <summary>
    /// Controller to record an open ended line
    /// against a component.
    /// </summary>
    public class OpenEndedLineController : IComponentMenuItemController
    {
        #region Fields

        private readonly IDialogService _dialogService;
        private readonly IPictureService _pictureService;
        private readonly ILocationService _locationService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly FreedomContext _freedomContext;
        private readonly IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;

        /// <summary>
        /// Group name for every setting this controller reads, paired with an OpenEndedLine
        /// property name as the key.
        /// </summary>
        private const string SettingLabel = "MOC - Open Ended Line";
        /// <summary>
        /// Running peak reading during a device confirmation. PerformM21Conf zeroes it before its
        /// 15-second loop, DeviceService_ReadingUpdated raises it, and the loop polls it to refresh
        /// the dialog and stores it on the record at the end.
        /// </summary>
        private double _ppm = 0;

        /// <summary>
        /// Existing component chosen as the nearest tag for a new component. It is set in the
        /// NewCompNearestTag step, cleared by PerformAction and read by PrepareSummary for the
        /// reference lines.
        /// </summary>
        private IComponent _referenceComponent;
        /// <summary>
        /// Set as soon as the hang leaker tag prompt is shown, before the technician finishes it,
        /// and read by PrepareSummary.
        /// </summary>
        private bool _leakerTagHung;
        /// <summary>
        /// Set only when the M21 confirmation setting is on and the component is a cap or plug. It
        /// makes the final Ok publish a RequestM21MonitorEvent as well as closing the dialog.
        /// </summary>
        private bool _monitorAfter;

        /// <summary>
        /// Steps of the prompt chain that Advance branches on. The declared order is not the run
        /// order: Initial moves straight to PromptForPicture and then VerifyLocationDescription.
        /// CheckReporting has no branch in Advance, so a non-cancel answer arriving in that step
        /// throws.
        /// </summary>
        private enum Step
        {
            Initial,
            VerifyLocationDescription,
            NewCompIsVoc,
            NewCompNearestTag,
            CheckIfDoubleBlocked,
            PromptM21Conf,
            PerformM21Conf,
            PromptForPicture,
            NewCompReferenceLocation,
            PromptForCapOrPlug,
            HangLeakerTag,
            CheckReporting
        }

        /// <summary>
        /// SetDialogCommands rebuilds these for each run so they close over the current dialog and
        /// record; the prompt helpers receive these same instances.
        /// </summary>
        private DelegateCommand _cancelCommand;
        private DelegateCommand _positiveCommand;
        private DelegateCommand _negativeCommand;
        private DelegateCommand<string> _choiceSelectedCommand;
        /// <summary>
        /// Position in the chain. Each Advance call reads it to decide how to treat the incoming
        /// result, then updates it before showing the next prompt.
        /// </summary>
        private Step _currentStep;

        #endregion

        #region Properties

        /// <summary>
        /// Indicates if the controller should be
        /// available to perform the action.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // Read synchronously from the mobile database on every access, so a change to the
                // Enabled setting applies without recreating the controller.
                return _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(OpenEndedLineController.SettingLabel, nameof(OpenEndedLine.Enabled));
            }
        }

        /// <summary>
        /// Provides the priority for ordering
        /// the sreening value controllers.
        /// </summary>
        public int Priority { get { return 3; } }

        /// <summary>
        /// Provides the label to use for the screening value
        /// controller menu variants.
        /// </summary>
        public string MenuLabel
        {
            get
            {
                return AppResources.OpenEndedLine;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// This is the class constructor.
        /// </summary>
        public OpenEndedLineController(
            IDialogService dialogService,
            IPictureService pictureService,
            ILocationService locationService,
            IEventAggregator eventAggregator,
            IDeviceManagerService deviceManagerService,
            FreedomContext freedomContext,
            IFileManager fileManager,
            IDatabaseProvider databaseProvider)
        {
            // Dependencies are only stored here; no prompt or database read happens until
            // PerformAction.
            _dialogService = dialogService;
            _pictureService = pictureService;
            _locationService = locationService;
            _eventAggregator = eventAggregator;
            _deviceManagerService = deviceManagerService;
            _freedomContext = freedomContext;
            _fileManager = fileManager;
            _databaseProvider = databaseProvider;
        }

        #endregion

        #region Methods

        /// <summary>
        /// This is the meat and potatoes of the descision tree
        /// logic.  It is responsible for branching different
        /// decision paths using the values of previous responses.
        /// It will loop over itself (sometimes making changes to
        /// how the views will be displayed) until all
        /// required values have been entered.
        /// </summary>
        /// <param name="dialog"></param>
        /// <param name="openEndedLine"></param>
        /// <param name="result"></param>
        /// <param name="choice"></param>
        private async Task Advance(UpdatableDialogPackage dialog, OpenEndedLine openEndedLine, FieldEventSharedSteps.FieldEventDialogResult result = FieldEventSharedSteps.FieldEventDialogResult.Nothing, string choice = null)
        {
            // Cancel ends the chain from any step: the dialog closes and Advance writes nothing,
            // whatever step had been reached.
            if (result == FieldEventSharedSteps.FieldEventDialogResult.Cancel)
            {
                dialog.Close();
                return;
            }

            // Initial uses a plain if rather than an else-if. After the optional photo prompt, the
            // same call therefore falls into the PromptForPicture block and shows the dialog.
            if (_currentStep == Step.Initial)
            {
                _currentStep = Step.PromptForPicture;
                // The photo prompt runs before the updatable dialog is shown. A null result leaves
                // Photo null, which PrepareSummary reports as skipped while TakePhoto is on.
                var takePhoto = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.TakePhoto));
                if (takePhoto)
                {
                    var pictureBytes = await FieldEventSharedSteps.PromptForPicture(_dialogService, _locationService, _pictureService);
                    if (pictureBytes != null)
                    {
                        openEndedLine.Photo = pictureBytes;
                        // The copy to OELImages/{Id}.jpg under Documents runs on a background task
                        // that is not awaited, so the chain continues while the file is written.
                        // The Guid from PerformAction gives each record its own file name.
                        Task.Run(() =>
                        {
                            _fileManager.BackupAllBytes(pictureBytes, Path.Combine("OELImages", $"{openEndedLine.Id}.jpg"), BackupFileLocations.Documents);
                        }).DontWait();
                    }
                }
            }

            if (_currentStep == Step.PromptForPicture)
            {
                _currentStep = Step.VerifyLocationDescription;
                // The dialog is shown here for the first time. VerifyLocationDescription gets a
                // continuation that re-enters Advance with the default Nothing result once the
                // location step is done.
                _dialogService.ShowUpdatableDialog(dialog);
                FieldEventSharedSteps.VerifyLocationDescription(dialog, openEndedLine.Component, async () =>
                {
                    await Advance(dialog, openEndedLine);
                }, _freedomContext, _databaseProvider);
                return;
            }
            else if (_currentStep == Step.VerifyLocationDescription)
            {
                // New components go through the VOC and nearest tag questions first; existing ones
                // go straight to the double blocked question when it is enabled.
                if (openEndedLine.Component.IsNew)
                {
                    _currentStep = Step.NewCompIsVoc;
                    FieldEventSharedSteps.NewCompIsVoc(dialog, _positiveCommand, _negativeCommand);
                }
                else if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.AskIfDoubleBlocked)))
                {
                    _currentStep = Step.CheckIfDoubleBlocked;
                    FieldEventSharedSteps.CheckIfDoubleBlocked(dialog, _positiveCommand, _negativeCommand);
                }
                else
                {
                    // With AskIfDoubleBlocked off, the step is set and Advance re-entered with
                    // Nothing. The CheckIfDoubleBlocked branch treats any non-Positive result as
                    // not double blocked, so the question counts as answered no.
                    _currentStep = Step.CheckIfDoubleBlocked;
                    Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Nothing);
                }
                return;
            }
            else if (_currentStep == Step.NewCompIsVoc)
            {
                // Only Positive marks a potential VOC line; Negative leaves the flag false.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    openEndedLine.PotentialVocLine = true;
                }
                _currentStep = Step.NewCompNearestTag;
                FieldEventSharedSteps.NewCompNearestTag(dialog, _choiceSelectedCommand, _databaseProvider);
                return;
            }
            else if (_currentStep == Step.NewCompNearestTag)
            {
                // A blank or missing choice means no nearest tag was picked. The flow then goes to
                // the double blocked question with no reference component.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected && !string.IsNullOrWhiteSpace(choice))
                {
                    // First() takes the first component returned for the tag and throws if none is
                    // returned.
                    var components = await _databaseProvider.GetMobileDatabase().Components.GetByTagAsync(choice);
                    _referenceComponent = components.First();
                    openEndedLine.ReferenceComponentId = _referenceComponent.ComponentId;
                    // NewCompReferenceLocation sets the step itself, which is why this branch
                    // assigns no _currentStep.
                    NewCompReferenceLocation(dialog, openEndedLine, choice);
                }
                else if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.AskIfDoubleBlocked)))
                {
                    _currentStep = Step.CheckIfDoubleBlocked;
                    FieldEventSharedSteps.CheckIfDoubleBlocked(dialog, _positiveCommand, _negativeCommand);
                }
                else
                {
                    _currentStep = Step.CheckIfDoubleBlocked;
                    Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Nothing);
                }
                return;
            }
            else if (_currentStep == Step.NewCompReferenceLocation)
            {
                // Positive keeps the typed text as the reference location. Negative is the skip
                // button and leaves ReferenceLocation unset, which PrepareSummary reports as no
                // location given.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    openEndedLine.ReferenceLocation = dialog.TextEntry;
                }
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.AskIfDoubleBlocked)))
                {
                    _currentStep = Step.CheckIfDoubleBlocked;
                    FieldEventSharedSteps.CheckIfDoubleBlocked(dialog, _positiveCommand, _negativeCommand);
                }
                else
                {
                    _currentStep = Step.CheckIfDoubleBlocked;
                    Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Nothing);
                }
                return;
            }
            else if (_currentStep == Step.CheckIfDoubleBlocked)
            {
                // Compares the lower-cased SysCode of the type, and of the subtype and sub-subtype
                // when present; missing levels become empty strings. For example, a type coded
                // valve with a subtype coded Cap gives isCapOrPlug true.
                var type = (await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(openEndedLine.Component.Type)).SysCode.ToLower();
                var subType = openEndedLine.Component.SubType.HasValue ? (await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(openEndedLine.Component.SubType.Value)).SysCode.ToLower() : string.Empty;
                var subSubType = openEndedLine.Component.SubSubType.HasValue ? (await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(openEndedLine.Component.SubSubType.Value)).SysCode.ToLower() : string.Empty;
                var isCapOrPlug = type == "cap" || type == "plug" || subType == "cap" || subType == "plug" || subSubType == "cap" || subSubType == "plug";

                // A Positive answer saves the record at once and ends the chain with a message
                // whose Ok only closes the dialog. The reporting step and summary are skipped on
                // this path.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    openEndedLine.DoubleBlockedAndClosed = true;
                    await _databaseProvider.GetMobileDatabase().OpenEndedLines.InsertOrUpdateAsync(openEndedLine);
                    dialog.SetForMessage(AppResources.OkSinceThisIsDoubleBlockedAndBothValvesAreClosed, new DelegateCommand(() => { dialog.Close(); }), AppResources.Ok, null, null, AppResources.BackToWork, null, true, true);
                    // Hiding cancel leaves Ok as the only way out after the save.
                    dialog.IsCancelButtonVisible = false;
                }
                else
                {
                    // With the confirmation setting on, a component that is not a cap or plug gets
                    // the M21 confirmation prompt now. A cap or plug skips it and is flagged for
                    // monitoring after saving instead.
                    if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.M21OELConf)) && !isCapOrPlug)
                    {
                        PromptM21Conf(dialog, openEndedLine);
                    }
                    else if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.M21OELConf)) & isCapOrPlug)
                    {
                        // CheckReporting's Ok handler reads this to request an M21 monitor with
                        // the OELConf reason once the record is saved.
                        _monitorAfter = true;
                        if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.DisplayReplaceCap)))
                        {
                            _currentStep = Step.PromptForCapOrPlug;
                            FieldEventSharedSteps.PromptForCapOrPlug(dialog, _choiceSelectedCommand);
                        }
                        else
                        {
                            // With DisplayReplaceCap off, Advance is re-entered with Nothing. No
                            // cap or plug flag is set and the chain goes on to the leaker tag or
                            // reporting.
                            _currentStep = Step.PromptForCapOrPlug;
                            Advance(dialog, openEndedLine);
                        }
                    }
                    else
                    {
                        // Confirmation setting off: same cap or plug handling, without flagging
                        // for monitoring.
                        if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.DisplayReplaceCap)))
                        {
                            _currentStep = Step.PromptForCapOrPlug;
                            FieldEventSharedSteps.PromptForCapOrPlug(dialog, _choiceSelectedCommand);
                        }
                        else
                        {
                            _currentStep = Step.PromptForCapOrPlug;
                            Advance(dialog, openEndedLine);
                        }
                    }
                }
                return;
            }
            else if (_currentStep == Step.PromptM21Conf)
            {
                // Positive starts the reading and returns; the reading's own Ok drives the next
                // Advance. Any other answer sets PerformM21Conf. Because the next block starts
                // with a plain if, that answer falls straight through to the cap or plug step in
                // this same call.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    PerformM21Conf(dialog, openEndedLine);
                    return;
                }
                else
                {
                    _currentStep = Step.PerformM21Conf;
                }
            }
            if (_currentStep == Step.PerformM21Conf)
            {
                // Reached after the reading's Ok, after the unable-to-confirm message, after the
                // manual path, or by falling through from a skipped confirmation.
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.DisplayReplaceCap)))
                {
                    _currentStep = Step.PromptForCapOrPlug;
                    FieldEventSharedSteps.PromptForCapOrPlug(dialog, _choiceSelectedCommand);
                }
                else
                {
                    _currentStep = Step.PromptForCapOrPlug;
                    Advance(dialog, openEndedLine);
                }
            }
            else if (_currentStep == Step.PromptForCapOrPlug)
            {
                // Only a ChoiceSelected result sets flags. A choice matching none of the four
                // labels, or a re-entry with Nothing, leaves all four false. The replaced choices
                // set both the missing and the installed flag.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected)
                {
                    switch (choice)
                    {
                        case string label when label == FieldEventSharedSteps.CapMissingLabel:
                            openEndedLine.CapMissing = true;
                            break;
                        case string label when label == FieldEventSharedSteps.PlugMissingLabel:
                            openEndedLine.PlugMissing = true;
                            break;
                        case string label when label == FieldEventSharedSteps.ReplacedCapLabel:
                            openEndedLine.CapMissing = true;
                            openEndedLine.CapInstalled = true;
                            break;
                        case string label when label == FieldEventSharedSteps.ReplacedPlugLabel:
                            openEndedLine.PlugMissing = true;
                            openEndedLine.PlugInstalled = true;
                            break;
                    }
                }
                // _leakerTagHung is set when the prompt is shown. Its continuation re-enters
                // Advance in the HangLeakerTag step, which goes on to reporting.
                var hangTag = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, nameof(OpenEndedLine.HangLeakerTag));
                if (hangTag)
                {
                    _leakerTagHung = true;
                    _currentStep = Step.HangLeakerTag;
                    FieldEventSharedSteps.OELHangLeakerTag(dialog, () =>
                    {
                        Advance(dialog, openEndedLine);
                    });
                }
                else
                {
                    CheckReporting(dialog, openEndedLine);
                }
            }
            else if (_currentStep == Step.HangLeakerTag)
            {
                CheckReporting(dialog, openEndedLine);
            }
            else
            {
                // Reached only in CheckReporting, the one step with no branch, if a non-cancel
                // command fires after reporting has begun.
                throw new Exception(AppResources.ThisShouldNeverHappen);
            }
        }

        /// <summary>
        /// Sets up the dialog commands so that
        /// they properly advance the data collection
        /// chain.
        /// </summary>
        /// <param name="dialog"></param>
        /// <param name="openEndedLine"></param>
        private void SetDialogCommands(UpdatableDialogPackage dialog, OpenEndedLine openEndedLine)
        {
            // Each command captures this run's dialog and record and maps a button to one
            // FieldEventDialogResult for Advance. The choice command also passes the selected
            // label or tag.
            _cancelCommand = new DelegateCommand(() => { Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Cancel); });
            _positiveCommand = new DelegateCommand(() => { Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Positive); });
            _negativeCommand = new DelegateCommand(() => { Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Negative); });
            _choiceSelectedCommand = new DelegateCommand<string>((choice) => { Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected, choice); });

            // Only cancel is attached to the dialog here; the other commands are handed to prompt
            // helpers as each step needs them.
            dialog.CancelCommand = _cancelCommand;
            dialog.IsCancelButtonVisible = true;
        }

        /// <summary>
        /// Begins the sequence of prompts (user actions) necessary
        /// to record an open end line against a component.
        /// </summary>
        /// <param name="component"></param>
        public void PerformAction(IComponent component)
        {
            // A fresh record with a new Guid for each run; the Guid also names the backed-up photo
            // file.
            var openEndedLine = new OpenEndedLine();
            openEndedLine.Id = Guid.NewGuid();
            openEndedLine.ComponentId = component.ComponentId;
            openEndedLine.DateReported = DateTime.UtcNow;
            openEndedLine.ReportedById = _freedomContext.CurrentTech.Id;
            openEndedLine.Component = component;

            // The controller keeps per-run state in fields. These must be reset before each run,
            // or the summary and the final Ok would reflect the previous line.
            _leakerTagHung = false;
            _referenceComponent = null;
            _monitorAfter = false;

            // GPS fields are filled only when there is a fix; otherwise they keep their defaults.
            // The values come from the averaged location and are cast to decimal.
            if (_locationService.HasLocationFix)
            {
                openEndedLine.Latitude = (decimal)_locationService.AverageLocation.Latitude;
                openEndedLine.Longitude = (decimal)_locationService.AverageLocation.Longitude;
                openEndedLine.GpsAltitude = (decimal)_locationService.AverageLocation.Altitude;
                openEndedLine.GpsAccuracy = (decimal)_locationService.AverageLocation.Accuracy;
            }

            var dialog = new UpdatableDialogPackage();
            dialog.Title = AppResources.OpenEndedLine;
            dialog.IsCancelButtonVisible = true;
            // The step must be Initial before the first Advance so the photo prompt runs.
            // SetDialogCommands must come first because later steps hand its commands to the
            // prompts.
            _currentStep = Step.Initial;

            SetDialogCommands(dialog, openEndedLine);
            Advance(dialog, openEndedLine);
        }

        /// <summary>
        /// Prepares the user prompting for the location
        /// reference entry.  The user can enter a text
        /// value that tells the service crew where this
        /// new tag and association exist in relation
        /// to another tag or landmark.
        /// </summary>
        /// <param name="dialog"></param>
        /// <param name="openEndedLine"></param>
        /// <param name="referenceTag"></param>
        private void NewCompReferenceLocation(UpdatableDialogPackage dialog, OpenEndedLine openEndedLine, string referenceTag)
        {
            // Setting the step routes the text entry's Ok (Positive) or skip (Negative) to the
            // NewCompReferenceLocation branch. The prompt names the chosen reference tag.
            _currentStep = Step.NewCompReferenceLocation;
            dialog.SetForTextEntry(string.Format(AppResources.PleaseDescribeWhereThisTagIsInReferenceTo, referenceTag), _positiveCommand, AppResources.Ok, _negativeCommand, AppResources.SkipReferenceDescription, null, null, false, true);
        }

        /// <summary>
        /// Prompts the user in regards to performing
        /// an M21 confirmation with regards to the end of the open end line.
        /// </summary>
        /// <param name="dialog"></param>
        /// <param name="openEndedLine"></param>
        private void PromptM21Conf(UpdatableDialogPackage dialog, OpenEndedLine openEndedLine)
        {
            // A confirmation is offered when any device is connected or any analyzer allows manual
            // entry; Start leads to PerformM21Conf and skip goes to the cap or plug step.
            if (_deviceManagerService.ConnectedDevices.Any() || _databaseProvider.GetMobileDatabase().Analyzers.GetAll().Any(a => a.AllowManualEntry))
            {
                _currentStep = Step.PromptM21Conf;
                dialog.SetForMessage(
                    AppResources.PerformAnM21Confirmation,
                    _positiveCommand,
                    AppResources.StartInspection,
                    _negativeCommand,
                    AppResources.SkipIt,
                    null,
                    null,
                    true,
                    true);
            }
            else
            {
                // With neither available, the step is set to PerformM21Conf and only an Ok is
                // offered, so pressing it goes straight to the cap or plug step.
                _currentStep = Step.PerformM21Conf;
                dialog.SetForMessage(
                    AppResources.UnableToPerformAnM21Confirmation,
                    _positiveCommand,
                    AppResources.Ok,
                    null,
                    null,
                    AppResources.YoureNotConnectedToAnAnalyzer,
                    null,
                    true,
                    true);
            }
        }

        /// <summary>
        /// Executes an M21 confirmation with the connected
        /// analyzer device.  Collects the value for use
        /// with the open ended line question answers.
        /// </summary>
        /// <param name="dialog"></param>
        /// <param name="openEndedLine"></param>
        private async void PerformM21Conf(UpdatableDialogPackage dialog, OpenEndedLine openEndedLine)
        {
            // Setting the step first means the next Positive result continues at the cap or plug
            // step, however this method ends.
            _currentStep = Step.PerformM21Conf;
            // Only the first connected device is used, and only when it is an IPhxDeviceService.
            // Any other device type leads to the manual-entry path below.
            var deviceService = _deviceManagerService.ConnectedDevices.FirstOrDefault() as IPhxDeviceService;

            if (deviceService == null)
            {
                // With no usable device and no manual-entry analyzer, the technician is told they
                // are not connected and the chain moves on without a reading.
                if (!(await _databaseProvider.GetMobileDatabase().Analyzers.GetAllAsync()).Where(a => a.AllowManualEntry).Any())
                {
                    _dialogService.ShowOk(AppResources.NotConnected, AppResources.YouMustBeConnectedToPerformM21);
                    // Running the dialog's positive command continues the chain as if Ok were
                    // pressed, leaving M21ConfPpm unset.
                    dialog.PositiveCommand.Execute();
                    return;
                }
                else
                {
                    // The cancel button text depends on whether a manual analyzer is already
                    // selected in the shared context.
                    var cancelButtonText = _freedomContext.SelectedManualAnalyzer != null ? AppResources.CancelInspection : AppResources.CancelINeedToConnect;
                    var results = await _dialogService.ShowDialogAsync("ManualPpmDialog", new DialogParameters() {
                        { "Message", AppResources.MonitorUntaggedComponentFor15 },
                        { "CancelButtonText", cancelButtonText }
                    });

                    // A null result, or one missing either PPM or Analyzer, counts as no reading:
                    // the chain continues and M21ConfPpm stays null.
                    if (results == null || !results.Parameters.ContainsKey("PPM") || !results.Parameters.ContainsKey("Analyzer"))
                    {
                        dialog.PositiveCommand.Execute();
                        return;
                    }

                    // The manual value arrives as decimal and is stored as double; Analyzer must
                    // be present for the result to count but its value is not used here.
                    var ppm = results.Parameters.GetValue<decimal>("PPM");
                    openEndedLine.M21ConfPpm = (double)ppm;

                    dialog.PositiveCommand.Execute();
                    return;
                }
            }

            // Both answer buttons are hidden while the reading runs; SetButtons at the end brings
            // back an Ok.
            dialog.MessageTop = AppResources.HoldTheProbeNearTheLeakFor15;
            dialog.IsNegativeButtonVisible = false;
            dialog.IsPositiveButtonVisible = false;

            // seconds holds the last countdown shown and setPpm the last peak shown, so the dialog
            // text changes only when the value does.
            var seconds = 15;
            var sw = Stopwatch.StartNew();
            _ppm = 0;
            double setPpm = 0;

            try
            {
                // Subscribing inside try and removing in finally detaches the handler even if a
                // dialog update throws, so later readings no longer change _ppm.
                deviceService.ReadingUpdated += DeviceService_ReadingUpdated;

                while (sw.ElapsedMilliseconds < 15000)
                {
                    // Countdown from whole elapsed seconds, polled every 200 ms. At 3400 ms, 3400
                    // / 1000 is 3, so the text shows 12.
                    var newValue = 15 - (int)(sw.ElapsedMilliseconds / 1000);
                    if (newValue != seconds)
                    {
                        dialog.MessageTop = string.Format(AppResources.HoldTheProbeNearTheLeakForXseconds2, newValue);
                        seconds = newValue;
                    }
                    if (_ppm != setPpm)
                    {
                        // Shown with two decimals; a peak of 7.456 appears as 7.46.
                        var ppm = $"{_ppm:N2}";
                        dialog.MessageBottom = string.Format(AppResources.MaxPPMAt, ppm);
                        setPpm = _ppm;
                    }
                    await Task.Delay(200);
                }
            }
            finally
            {
                if (deviceService != null)
                {
                    deviceService.ReadingUpdated -= DeviceService_ReadingUpdated;
                }
            }

            // The final peak is shown and stored. If no reading above zero arrived, it stays 0
            // rather than null, so the summary shows a 0.00 reading.
            var finalText = $"{_ppm:N2}";
            dialog.MessageTop = string.Format(AppResources.TheMaxPPMDetectedWas2, finalText);
            dialog.MessageBottom = string.Empty;
            // This Ok is the way forward; the step is already PerformM21Conf, so the next Advance
            // goes to the cap or plug step.
            dialog.SetButtons(AppResources.Ok, null);
            openEndedLine.M21ConfPpm = _ppm;
        }

        /// <summary>
        /// Receives readings from the connected device.
        /// We only care about the peak value while this
        /// is executing.
        /// </summary>
        /// <param name="args"></param>
        private void DeviceService_ReadingUpdated(ReadingUpdatedEventArgs args)
        {
            // Keeps only the maximum: readings of 3.2, 7.5 and then 5.0 leave _ppm at 7.5.
            if (_ppm < args.Reading)
            {
                _ppm = args.Reading;
            }
        }

        /// <summary>
        /// Runs through the reporting prompts and finalizes.
        /// </summary>
        /// <param name="dialog"></param>
        /// <param name="oel"></param>
        private void CheckReporting(UpdatableDialogPackage dialog, OpenEndedLine oel)
        {
            // PrepareSummary runs when this call is made, so the summary reflects the record and
            // per-run fields as they are when reporting starts.
            _currentStep = Step.CheckReporting;
            // CheckImmediateReports receives two continuations. The first saves without report
            // details. The second stamps the report time (UTC), recipient name and signature, then
            // saves. Both show the same saved message.
            FieldEventSharedSteps.CheckImmediateReports(dialog, _databaseProvider, SettingLabel, () =>
            {
                Task.Run(async () =>
                {
                    // The save and the following dialog update run on a background task that is
                    // not awaited.
                    await _databaseProvider.GetMobileDatabase().OpenEndedLines.InsertOrUpdateAsync(oel);
                    dialog.SetForMessage(AppResources.AllDataHasBeenSaved, new DelegateCommand(() =>
                    {
                        // _monitorAfter is read when Ok is pressed. When it is set, the dialog
                        // closes and a RequestM21MonitorEvent is published with the M21Why lookup
                        // whose SysCode is OELConf; First() throws if that lookup is absent.
                        if (_monitorAfter)
                        {
                            dialog.Close();
                            var m21ConfWhy = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.M21Why).First(w => w.SysCode == "OELConf");
                            _eventAggregator.GetEvent<RequestM21MonitorEvent>().Publish(m21ConfWhy);
                            return;
                        }
                        dialog.Close();
                    }), AppResources.Ok, null, null, _monitorAfter ? AppResources.YouWillNowRequiredToPerformAnM21InspectionWithAnInspection : AppResources.Thanks, null, true, true);

                    dialog.IsCancelButtonVisible = false;
                });
            }, (name, signature) =>
            {
                // These report fields are set only on this path, before the save.
                oel.ReportedOn = DateTime.UtcNow;
                oel.ReportedTo = name;
                oel.ReportedToSignature = signature;
                Task.Run(async () =>
                {
                    await _databaseProvider.GetMobileDatabase().OpenEndedLines.InsertOrUpdateAsync(oel);
                    dialog.SetForMessage(AppResources.AllDataHasBeenSaved, new DelegateCommand(() =>
                    {
                        // Same Ok handling as in the first continuation.
                        if (_monitorAfter)
                        {
                            dialog.Close();
                            var m21ConfWhy = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.M21Why).First(w => w.SysCode == "OELConf");
                            _eventAggregator.GetEvent<RequestM21MonitorEvent>().Publish(m21ConfWhy);
                            return;
                        }
                        dialog.Close();
                    }), AppResources.Ok, null, null, _monitorAfter ? AppResources.YouWillNowRequiredToPerformAnM21InspectionWithAnInspection : AppResources.Thanks, null, true, true);

                    dialog.IsCancelButtonVisible = false;
                });
            }, _dialogService, PrepareSummary(oel));
        }

        /// <summary>
        /// Prepares a summary for the supervisor to review
        /// with the service crew.
        /// </summary>
        /// <param name="oel"></param>
        /// <returns></returns>
        private string PrepareSummary(OpenEndedLine oel)
        {
            // Each section is followed by a blank line, and a section is written only when its
            // data or setting applies.
            var overallSb = new StringBuilder();
            overallSb.AppendLine(string.Format(AppResources.OpenEndedLineOnTag, oel.Component.Tag));
            overallSb.AppendLine();

            // A missing photo is mentioned only while TakePhoto is on; with it off, the summary
            // says nothing about photos.
            if (oel.Photo != null)
            {
                overallSb.AppendLine(AppResources.PhotoTaken);
                overallSb.AppendLine();
            }
            else if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, nameof(OpenEndedLine.TakePhoto)))
            {
                overallSb.AppendLine(AppResources.PhotoSkipped);
                overallSb.AppendLine();
            }

            if (oel.PotentialVocLine)
            {
                overallSb.AppendLine(AppResources.NewComponentAndPotentiallyVOC);
                overallSb.AppendLine();
            }

            // New components whose nearest tag was picked get the reference section. A new
            // component with no pick gets a single no-reference line, and existing components get
            // neither.
            if (_referenceComponent != null)
            {
                overallSb.AppendLine(string.Format(AppResources.UsingXAsAReferenceComponent, _referenceComponent.Tag));
                if (!string.IsNullOrWhiteSpace(oel.ReferenceLocation))
                {
                    overallSb.AppendLine(string.Format(AppResources.UsingXAsTheLocationInReferenceTo, oel.ReferenceLocation, _referenceComponent.Tag));
                    overallSb.AppendLine();
                }
                else
                {
                    overallSb.AppendLine(string.Format(AppResources.NoLocationGivenInReferenceToX, _referenceComponent.Tag));
                    overallSb.AppendLine();
                }
            }
            else if (oel.Component.IsNew)
            {
                overallSb.AppendLine(AppResources.NoExistingTagReferenced);
                overallSb.AppendLine();
            }

            // The location description is read through GetPropertyValue by property name.
            overallSb.AppendLine(string.Format(AppResources.XLocationDescriptionIsX, oel.Component.Tag, oel.Component.GetPropertyValue(nameof(Component.LocationDescription))));
            overallSb.AppendLine();


            // A recorded value wins, including 0 from a device reading that never rose. Otherwise
            // the not-connected line is written only if the confirmation setting is on and no
            // device is connected when the summary is built.
            if (oel.M21ConfPpm.HasValue)
            {
                var ppm = $"{oel.M21ConfPpm.Value:N2}";
                overallSb.AppendLine(string.Format(AppResources.M21ConfPPMX, ppm));
                overallSb.AppendLine();
            }
            else if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, nameof(OpenEndedLine.M21OELConf))
                && !_deviceManagerService.ConnectedDevices.Any())
            {
                overallSb.AppendLine(AppResources.NotConnectedSoUnableToPerformOELConfirmation);
                overallSb.AppendLine();
            }

            // Only one cap or plug line is written, in this order of precedence. The replaced
            // choices set both flags, so checking installed first makes a replaced plug read as
            // installed, not missing.
            if (oel.PlugInstalled)
            {
                overallSb.AppendLine(AppResources.AMissingPlugWasInstalled);
                overallSb.AppendLine();
            }
            else if (oel.CapInstalled)
            {
                overallSb.AppendLine(AppResources.AMissingCapWasInstalled);
                overallSb.AppendLine();
            }
            else if (oel.PlugMissing)
            {
                overallSb.AppendLine(AppResources.APlugIsMissing);
                overallSb.AppendLine();
            }
            else if (oel.CapMissing)
            {
                overallSb.AppendLine(AppResources.ACapIsMissing);
                overallSb.AppendLine();
            }

            // True whenever the leaker tag prompt was shown during this run.
            if (_leakerTagHung)
            {
                overallSb.AppendLine(AppResources.OELLeakerTagHung);
                overallSb.AppendLine();
            }

            return overallSb.ToString();
        }

        #endregion
    }
}
