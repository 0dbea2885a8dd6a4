/*
 * Runs a step-by-step dialog for reporting an AVO found on an untagged component, then saves the
 * resulting MocAvoNotTagged record to the mobile database. PerformAction builds the record and the
 * dialog, wires the shared commands and calls Advance. Advance reads _currentStep to pick the next
 * prompt, and each prompt's buttons or choice callbacks call Advance again with a result. Settings
 * under the "MOC - AVO" label switch the photo, M21 confirmation, leaker tag and simple
 * maintenance stages on or off. PerformM21Conf records a peak PPM from a connected device over 15
 * seconds or from a manual-entry dialog, and CheckReporting builds a summary before the record is
 * inserted.
 */
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.NavigationParameters;
using Cyvotro.Common.IO;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Devices.Services;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Services.Interfaces;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Prism.Services.Dialogs;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;
using CyvoTro.Freedom.Controllers.FieldEvents;

namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    /// <summary>
    /// Holds per-flow state in instance fields (step, reference component, commands, peak PPM,
    /// leaker tag flag), and PerformAction overwrites all of them, so one instance drives one flow
    /// at a time.
    /// </summary>
    public class AvoNotTaggedController : IComponentMenuItemController
    {
        #region Fields

        private readonly IDialogService _dialogService;
        private readonly IPictureService _pictureService;
        private readonly ILocationService _locationService;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly FreedomContext _freedomContext;
        private readonly IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;

        /// <summary>
        /// Running maximum PPM during a device-based M21 confirmation. PerformM21Conf writes it and
        /// DeviceService_ReadingUpdated raises it.
        /// </summary>
        private double _ppm;
        /// <summary>
        /// Set only when the leaker tag prompt reports Positive. PrepareSummary reads it because
        /// the record itself has no matching property.
        /// </summary>
        private bool _leakerTagHung;

        /// <summary>
        /// Stages of the flow. Advance moves between them, and the helper methods also set some of
        /// them directly. Initial only starts the flow, and CheckReporting has no branch in
        /// Advance.
        /// </summary>
        private enum Step
        {
            Initial,
            AVOType,
            UseComponentAsReference,
            NewCompNearestTag,
            NewCompType,
            NewCompSize,
            NewCompLocationDescription,
            PromptM21Conf,
            PerformM21Conf,
            PromptForPicture,
            NewCompReferenceLocation,
            VerifyLocationDescription,
            PerformSimpleMaintenance,
            SelectSimpleMaintenance,
            HangLeakerTag,
            CheckReporting,
        }

        /// <summary>
        /// Group name for every setting this controller reads: Enabled, TakePhoto,
        /// PromptForM21Conf, HangLeakerTag and PromptForSimpleMaintenence.
        /// </summary>
        private const string SettingLabel = "MOC - AVO";
        /// <summary>
        /// Component the report is placed relative to. It starts as the component passed to
        /// PerformAction and is replaced when the user picks a nearest tag.
        /// </summary>
        private IComponent _referenceComponent;

        private DelegateCommand _cancelCommand;
        private DelegateCommand _positiveCommand;
        private DelegateCommand _negativeCommand;
        private DelegateCommand<string> _choiceSelectedCommand;
        private Step _currentStep;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Read from the settings store on each access, so a change to the Enabled setting takes
        /// effect without rebuilding the controller.
        /// </summary>
        public bool IsEnabled => _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "Enabled");

        public int Priority => 4;

        public string MenuLabel => Resources.AppResources.AVONotTagged;

        #endregion Properties

        #region Constructors

        public AvoNotTaggedController(IDialogService dialogService, IPictureService pictureService, ILocationService locationService, IDeviceManagerService deviceManagerService, FreedomContext freedomContext, IFileManager fileManager, IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _pictureService = pictureService;
            _locationService = locationService;
            _deviceManagerService = deviceManagerService;
            _freedomContext = freedomContext;
            _fileManager = fileManager;
            _databaseProvider = databaseProvider;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Creates the commands once per flow, each capturing this dialog and record, so any button
        /// press routes back into Advance with the matching result. The cancel button stays visible
        /// until the record is saved.
        /// </summary>
        private void SetDialogCommands(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged)
        {
            _cancelCommand = new DelegateCommand(() => Advance(dialog, mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult.Cancel));
            _positiveCommand = new DelegateCommand(() => Advance(dialog, mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult.Positive));
            _negativeCommand = new DelegateCommand(() => Advance(dialog, mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult.Negative));
            _choiceSelectedCommand = new DelegateCommand<string>((string choice) => Advance(dialog, mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected, choice));

            dialog.CancelCommand = _cancelCommand;
            dialog.IsCancelButtonVisible = true;
        }

        /// <summary>
        /// State machine for the whole flow. The step is usually updated before the next prompt is
        /// shown, so the next button press lands in the right branch. Some branches call Advance
        /// again directly, without awaiting it, to skip a stage whose setting is off.
        /// </summary>
        private async void Advance(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult result = FieldEventSharedSteps.FieldEventDialogResult.Nothing, string choice = null)
        {
            // Cancel ends the flow from any step. Nothing is inserted on this path, so the record
            // is discarded.
            if (result == FieldEventSharedSteps.FieldEventDialogResult.Cancel)
            {
                dialog.Close();
                return;
            }

            if (_currentStep == Step.Initial)
            {
                // The step is set before the photo prompt so that, whether or not a photo is
                // taken, execution falls through to the PromptForPicture branch below in this same
                // call.
                _currentStep = Step.PromptForPicture;
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "TakePhoto"))
                {
                    var pictureBytes = await FieldEventSharedSteps.PromptForPicture(_dialogService, _locationService, _pictureService);
                    if (pictureBytes != null)
                    {
                        mocAvoNotTagged.Photo = pictureBytes;
                        // The backup runs in the background and is not awaited. The file is named
                        // after the record Id, for example AVONotTaggedImages/<Id>.jpg, in the
                        // Downloads backup location.
                        Task.Run(() => { _fileManager.BackupAllBytes(pictureBytes, Path.Combine("AVONotTaggedImages", $"{mocAvoNotTagged.Id}.jpg"), BackupFileLocations.Downloads); }).DontWait();
                    }
                }
            }

            if (_currentStep == Step.PromptForPicture)
            {
                // The dialog is first shown here, after any photo prompt, and stays open while
                // later steps change its content.
                _dialogService.ShowUpdatableDialog(dialog);
                PromptForAvoType(dialog, mocAvoNotTagged, _referenceComponent);
            }
            else if (_currentStep == Step.AVOType)
            {
                _currentStep = Step.UseComponentAsReference;
                FieldEventSharedSteps.UseComponentAsReference(dialog, _referenceComponent, _positiveCommand, _negativeCommand);
            }
            else if (_currentStep == Step.UseComponentAsReference)
            {
                // Positive means the user accepted the component passed to PerformAction as the
                // reference, so _referenceComponent must be non-null for this path.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    mocAvoNotTagged.ReferenceComponentId = _referenceComponent.ComponentId;
                    _currentStep = Step.VerifyLocationDescription;
                    // The callback calls Advance with no result, which leads into the
                    // VerifyLocationDescription branch.
                    FieldEventSharedSteps.VerifyLocationDescription(dialog, _referenceComponent, () => Advance(dialog, mocAvoNotTagged), _freedomContext, _databaseProvider);
                }
                else
                {
                    _currentStep = Step.NewCompNearestTag;
                    FieldEventSharedSteps.NewCompNearestTag(dialog, _choiceSelectedCommand, _databaseProvider);
                }
            }
            else if (_currentStep == Step.VerifyLocationDescription)
            {
                _currentStep = Step.NewCompReferenceLocation;
                // Asks for a reference location relative to the reference component's tag. Both
                // answers move on to the NewCompReferenceLocation branch.
                FieldEventSharedSteps.ReferenceLocation(dialog, _referenceComponent.Tag, _positiveCommand, _negativeCommand);
            }
            else if (_currentStep == Step.NewCompNearestTag)
            {
                // A chosen tag becomes the new reference component. Any other result skips the tag
                // and asks for a free-text location description instead.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected)
                {
                    _currentStep = Step.VerifyLocationDescription;
                    var components = await _databaseProvider.GetMobileDatabase().Components.GetByTagAsync(choice);
                    // Takes the first component with that tag, so duplicate tags resolve to
                    // whichever the query returns first. An empty result makes First throw.
                    _referenceComponent = components.First();
                    mocAvoNotTagged.ReferenceComponentId = _referenceComponent.ComponentId;
                    FieldEventSharedSteps.VerifyLocationDescription(dialog, _referenceComponent, () => Advance(dialog, mocAvoNotTagged), _freedomContext, _databaseProvider);
                }
                else
                {
                    _currentStep = Step.NewCompLocationDescription;
                    FieldEventSharedSteps.NewCompLocationDescription(dialog, _positiveCommand);
                }
            }
            else if (_currentStep == Step.NewCompLocationDescription)
            {
                // Only a Positive result records the typed text. Either way the flow continues to
                // the component type prompt.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    mocAvoNotTagged.ReferenceLocation = dialog.TextEntry;
                _currentStep = Step.NewCompType;
                FieldEventSharedSteps.NewCompType(dialog, _choiceSelectedCommand, _databaseProvider);
            }
            else if (_currentStep == Step.NewCompReferenceLocation)
            {
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    mocAvoNotTagged.ReferenceLocation = dialog.TextEntry;
                _currentStep = Step.NewCompType;
                FieldEventSharedSteps.NewCompType(dialog, _choiceSelectedCommand, _databaseProvider);
            }
            else if (_currentStep == Step.NewCompType)
            {
                // The chosen display text is matched against top-level, non-deleted types other
                // than "<None>". First throws if the choice is not in that filtered list.
                var componentTypes = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ComponentType)).Where(t => t.ParentId == null && t.DisplayValue != "<None>" && !t.IsDeleted).ToList().AsReadOnly().SortByRankIEnumerable();
                mocAvoNotTagged.ComponentTypeId = componentTypes.First(t => t.DisplayValue == choice).Id;
                _currentStep = Step.NewCompSize;
                FieldEventSharedSteps.NewCompSize(dialog, _choiceSelectedCommand, _databaseProvider);
            }
            else if (_currentStep == Step.NewCompSize)
            {
                var size = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.Size)).Where(s => !s.IsDeleted).SortByRankIEnumerable().First(t => t.DisplayValue == choice).Id;
                // A size whose Id is Guid.Empty is stored as null, and PrepareSummary then leaves
                // the size line out.
                mocAvoNotTagged.ComponentSizeId = size == Guid.Empty ? null : (Guid?)size;
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "PromptForM21Conf"))
                    PromptM21Conf(dialog, mocAvoNotTagged);
                else
                {
                    // With the M21 prompt turned off, this jumps straight to the step after
                    // confirmation. The immediate Advance call goes into the PerformM21Conf
                    // branch, which leads on to the leaker tag stage.
                    _currentStep = Step.PerformM21Conf;
                    Advance(dialog, mocAvoNotTagged);
                }
            }
            else if (_currentStep == Step.PromptM21Conf)
            {
                // Positive starts the confirmation. Skip follows the same path as the setting
                // being off.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    PerformM21Conf(dialog, mocAvoNotTagged);
                else
                {
                    _currentStep = Step.PerformM21Conf;
                    Advance(dialog, mocAvoNotTagged);
                }
            }
            else if (_currentStep == Step.PerformM21Conf)
            {
                // The step is set before the optional prompt, so both the prompt's callback and
                // the direct call land in the HangLeakerTag branch.
                _currentStep = Step.HangLeakerTag;
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "HangLeakerTag"))
                    FieldEventSharedSteps.AVOHangLeakerTag(dialog, () => Advance(dialog, mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult.Positive));
                else
                    Advance(dialog, mocAvoNotTagged);
            }
            else if (_currentStep == Step.HangLeakerTag)
            {
                // Only the prompt's callback passes Positive. When the setting is off, the direct
                // call passes Nothing and the flag stays false.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    _leakerTagHung = true;

                var attemptMethods = (await _databaseProvider.GetMobileDatabase().AttemptMethods.GetAllAsync()).OrderByRank().ToList();
                // Simple maintenance is offered only when the setting is on and at least one
                // attempt method exists. Otherwise the flow goes straight to reporting.
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "PromptForSimpleMaintenence") && attemptMethods.Any())
                    PerformSimpleMaintenance(dialog, mocAvoNotTagged);
                else
                    CheckReporting(dialog, mocAvoNotTagged);
            }
            else if (_currentStep == Step.PerformSimpleMaintenance)
            {
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    SelectSimpleMaintenance(dialog, mocAvoNotTagged);
                else
                    CheckReporting(dialog, mocAvoNotTagged);
            }
            else if (_currentStep == Step.SelectSimpleMaintenance)
            {
                CheckReporting(dialog, mocAvoNotTagged);
            }
            else
                throw new Exception(Resources.AppResources.ThisShouldNeverHappen);
        }

        /// <summary>
        /// Entry point from the component menu. It builds a new record with a fresh Id, a UTC
        /// report time and the current tech, and resets the per-flow state before the first
        /// Advance.
        /// </summary>
        public void PerformAction(IComponent possibleReferenceComponent)
        {
            var mocAvoNotTagged = new MocAvoNotTagged() { Id = Guid.NewGuid(), DateReported = DateTime.UtcNow, ReportedById = _freedomContext.CurrentTech.Id };
            _referenceComponent = possibleReferenceComponent;
            _leakerTagHung = false;
            // Coordinates are copied from the averaged location only when a fix exists. Otherwise
            // they stay unset on the record.
            if (_locationService.HasLocationFix)
            {
                mocAvoNotTagged.Latitude = (decimal)_locationService.AverageLocation.Latitude;
                mocAvoNotTagged.Longitude = (decimal)_locationService.AverageLocation.Longitude;
                mocAvoNotTagged.GpsAltitude = (decimal)_locationService.AverageLocation.Altitude;
                mocAvoNotTagged.GpsAccuracy = (decimal)_locationService.AverageLocation.Accuracy;
            }
            var dialog = new UpdatableDialogPackage() { Title = MenuLabel, IsCancelButtonVisible = true };
            // Must be reset before Advance, because a previous flow on this instance may have left
            // any step behind.
            _currentStep = Step.Initial;
            SetDialogCommands(dialog, mocAvoNotTagged);
            Advance(dialog, mocAvoNotTagged);
        }

        /// <summary>
        /// Sets the step before showing the choices, so the choice callback's call to Advance takes
        /// the AVOType branch. The choice list excludes "&lt;None&gt;" and deleted entries and is
        /// sorted by rank.
        /// </summary>
        private void PromptForAvoType(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged, IComponent component)
        {
            _currentStep = Step.AVOType;
            var avoTypes = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.AvoType).Where(t => t.DisplayValue != "<None>" && !t.IsDeleted).SortByRankIEnumerable();
            dialog.SetForChoice(Resources.AppResources.WhatTypeOfAVOIsIt, avoTypes.Select(t => t.DisplayValue), new DelegateCommand<string>((choice) =>
            {
                // Maps the chosen display text back to its lookup Id. If two types share a display
                // value, the first in rank order wins.
                mocAvoNotTagged.AvoTypeId = avoTypes.First(t => t.DisplayValue == choice).Id;
                Advance(dialog, mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected, choice);
            }), null, false, null);
        }

        /// <summary>
        /// Offers "maintenance performed" (Positive) or "can't perform" (Negative). Advance's
        /// PerformSimpleMaintenance branch handles the answer.
        /// </summary>
        private void PerformSimpleMaintenance(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged)
        {
            _currentStep = Step.PerformSimpleMaintenance;
            dialog.SetForMessage(Resources.AppResources.PerformSimpleMaintenanceIfPossible, _positiveCommand, Resources.AppResources.MaintenancePerformed, _negativeCommand, Resources.AppResources.CantPerformMaintenance);
        }

        /// <summary>
        /// Lists attempt methods by name. The callback stores the first method matching the chosen
        /// name and then advances into CheckReporting.
        /// </summary>
        private void SelectSimpleMaintenance(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged)
        {
            _currentStep = Step.SelectSimpleMaintenance;
            var attemptMethods = _databaseProvider.GetMobileDatabase().AttemptMethods.GetAll().SortByRankAm().ToList();
            dialog.SetForChoice(Resources.AppResources.WhatDidYouDo, attemptMethods.Select(t => t.Name), new DelegateCommand<string>((choice) =>
            {
                dialog.IsChoiceListVisible = false;
                mocAvoNotTagged.AttemptMethodId = attemptMethods.First(t => t.Name == choice).Id;
                Advance(dialog, mocAvoNotTagged, FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected, choice);
            }), null, true, null);
        }

        /// <summary>
        /// The confirmation is offered when an analyzer device is connected or any analyzer allows
        /// manual entry.
        /// </summary>
        private void PromptM21Conf(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged)
        {
            if (_deviceManagerService.ConnectedDevices.Any() || _databaseProvider.GetMobileDatabase().Analyzers.GetAll().Any(a => a.AllowManualEntry))
            {
                _currentStep = Step.PromptM21Conf;
                dialog.SetForMessage(Resources.AppResources.PerformAnM21Confirmation, _positiveCommand, Resources.AppResources.StartInspection, _negativeCommand, Resources.AppResources.SkipIt);
            }
            else
            {
                // With no way to take a reading, the step is set to PerformM21Conf, so the OK
                // button's Positive result skips to the leaker tag stage.
                _currentStep = Step.PerformM21Conf;
                dialog.SetForMessage(Resources.AppResources.UnableToPerformAnM21Confirmation, _positiveCommand, Resources.AppResources.Ok, messageBottom: Resources.AppResources.YoureNotConnectedToAnAnalyzer);
            }
        }

        /// <summary>
        /// Sets the step first so that, when the dialog's positive command runs at the end, Advance
        /// moves on to the leaker tag stage. FirstOrDefault plus the cast gives null both when no
        /// device is connected and when the first device is another kind. That null case uses the
        /// manual path.
        /// </summary>
        private async void PerformM21Conf(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged)
        {
            _currentStep = Step.PerformM21Conf;
            var deviceService = _deviceManagerService.ConnectedDevices.FirstOrDefault() as IPhxDeviceService;
            if (deviceService == null)
            {
                // Re-checks for manual-entry analyzers. If there are none, the user is told and
                // the flow continues without a reading.
                if (!(await _databaseProvider.GetMobileDatabase().Analyzers.GetAllAsync()).Where(a => a.AllowManualEntry).Any())
                {
                    _dialogService.ShowOk(Resources.AppResources.NotConnected, Resources.AppResources.YouMustBeConnectedToPerformM21);
                    dialog.PositiveCommand.Execute();
                    return;
                }

                var negativeButtonText = _freedomContext.SelectedManualAnalyzer != null ? Resources.AppResources.CancelInspection : Resources.AppResources.CancelINeedToConnect;
                var parameters = new DialogParameters();
                parameters.Add("Message", Resources.AppResources.MonitorUntaggedComponentFor15);
                parameters.Add("CancelButtonText", negativeButtonText);
                var dialogResult = await _dialogService.ShowDialogAsync("ManualPpmDialog", parameters);
                // A dismissed dialog, or a result missing either PPM or Analyzer, leaves
                // M21ConfPpm unset and simply continues.
                if (dialogResult == null || !dialogResult.Parameters.ContainsKey("PPM") || !dialogResult.Parameters.ContainsKey("Analyzer"))
                {
                    dialog.PositiveCommand.Execute();
                    return;
                }
                // The dialog returns the reading as a decimal, and it is converted to double for
                // the record.
                var dialogPpm = dialogResult.Parameters.GetValue<decimal>("PPM");
                mocAvoNotTagged.M21ConfPpm = (double)dialogPpm;
                dialog.PositiveCommand.Execute();
            }
            else
            {
                dialog.MessageTop = Resources.AppResources.HoldTheProbeNearTheLeakFor15;
                // Both buttons are hidden so the 15-second reading cannot be interrupted. Only the
                // positive button is shown again at the end.
                dialog.IsNegativeButtonVisible = false;
                dialog.IsPositiveButtonVisible = false;
                // The countdown starts at 15, so the text first changes once a full second has
                // passed. For example, at 3400 ms elapsed, 15 - 3 = 12 seconds is shown.
                var seconds = 15;
                var sw = Stopwatch.StartNew();
                // Resetting to 0 means readings at or below zero never register, so the peak is
                // never negative. setPpm tracks the last value shown, so the bottom text changes
                // only when the peak changes.
                _ppm = 0;
                var setPpm = _ppm;
                try
                {
                    // The handler raises _ppm between polls. The loop redraws the text every 200
                    // ms rather than on every reading.
                    deviceService.ReadingUpdated += DeviceService_ReadingUpdated;
                    while (sw.ElapsedMilliseconds < 15000)
                    {
                        var remaining = 15 - (int)(sw.ElapsedMilliseconds / 1000);
                        if (remaining != seconds)
                        {
                            dialog.MessageTop = string.Format(Resources.AppResources.HoldTheProbeNearTheLeakForXseconds2, remaining);
                            seconds = remaining;
                        }

                        if (_ppm != setPpm)
                        {
                            string ppm = $"{_ppm:N2}";
                            dialog.MessageBottom = string.Format(Resources.AppResources.MaxPPMAt, ppm);
                            setPpm = _ppm;
                        }
                        await Task.Delay(200);
                    }
                }
                finally
                {
                    // Unsubscribes even if the loop throws, so later readings no longer change
                    // _ppm.
                    deviceService.ReadingUpdated -= DeviceService_ReadingUpdated;
                }

                // N2 gives two decimals with group separators, for example 1234.5 becomes
                // "1,234.50" in an en-US culture.
                string displayPPM = $"{_ppm:N2}";
                dialog.MessageTop = string.Format(Resources.AppResources.TheMaxPPMDetectedWas2, displayPPM);
                dialog.MessageBottom = string.Empty;
                dialog.PositiveButtonText = Resources.AppResources.Ok;
                dialog.IsPositiveButtonVisible = true;
                mocAvoNotTagged.M21ConfPpm = _ppm;
            }
        }

        /// <summary>
        /// Keeps only the largest reading seen. For example, readings of 3, 7 and 5 leave _ppm at
        /// 7.
        /// </summary>
        private void DeviceService_ReadingUpdated(ReadingUpdatedEventArgs args)
        {
            if (_ppm < args.Reading)
                _ppm = args.Reading;
        }

        /// <summary>
        /// The summary is built before CheckImmediateReports is called, so it reflects the record
        /// as it stands now. The first callback saves without report details. The second stamps the
        /// UTC report time, recipient name and signature before saving.
        /// </summary>
        private void CheckReporting(UpdatableDialogPackage dialog, MocAvoNotTagged mocAvoNotTagged)
        {
            _currentStep = Step.CheckReporting;
            FieldEventSharedSteps.CheckImmediateReports(dialog, _databaseProvider, SettingLabel, () =>
            {
                // The insert and the final message run on a background task that is not awaited.
                // The saved message's OK closes the dialog, and hiding cancel stops the user from
                // leaving mid-save.
                Task.Run(() =>
                {
                    _databaseProvider.GetMobileDatabase().MocAvoNotTaggeds.Insert(mocAvoNotTagged);
                    dialog.SetForMessage(Resources.AppResources.AllDataHasBeenSaved, new DelegateCommand(dialog.Close), Resources.AppResources.Ok, messageBottom: Resources.AppResources.Thanks);
                    dialog.IsCancelButtonVisible = false;
                });
            }, (name, signature) =>
            {
                mocAvoNotTagged.ReportedOn = DateTime.UtcNow;
                mocAvoNotTagged.ReportedTo = name;
                mocAvoNotTagged.ReportedToSignature = signature;
                Task.Run(() =>
                {
                    _databaseProvider.GetMobileDatabase().MocAvoNotTaggeds.Insert(mocAvoNotTagged);
                    dialog.SetForMessage(Resources.AppResources.AllDataHasBeenSaved, new DelegateCommand(dialog.Close), Resources.AppResources.Ok, messageBottom: Resources.AppResources.Thanks);
                    dialog.IsCancelButtonVisible = false;
                });
            }, _dialogService, PrepareSummary(mocAvoNotTagged));
        }

        /// <summary>
        /// Each included line is followed by a blank line. Optional lines appear only when their
        /// value is set, for example size, reference tag, maintenance and PPM.
        /// </summary>
        private string PrepareSummary(MocAvoNotTagged avo)
        {
            var summary = new StringBuilder();
            summary.AppendLine(Resources.AppResources.NotTaggedAVO);
            summary.AppendLine();
            // A photo line appears if a photo was taken, or says it was skipped when the TakePhoto
            // setting is on. With the setting off, no photo line appears.
            if (avo.Photo != null)
            {
                summary.AppendLine(Resources.AppResources.PhotoTaken);
                summary.AppendLine();
            }
            else if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "TakePhoto"))
            {
                summary.AppendLine(Resources.AppResources.PhotoSkipped);
                summary.AppendLine();
            }
            // Assumes AvoTypeId and ComponentTypeId were set by the earlier choice steps. The
            // summary shows each lookup's Code rather than its display value.
            var avoType = _databaseProvider.GetMobileDatabase().Lookups.Get(avo.AvoTypeId);
            summary.AppendLine(string.Format(Resources.AppResources.AVOType, avoType.Code));
            summary.AppendLine();
            var type = _databaseProvider.GetMobileDatabase().Lookups.Get(avo.ComponentTypeId);
            summary.AppendLine(string.Format(Resources.AppResources.Type, type.Code));
            summary.AppendLine();
            if (avo.ComponentSizeId.HasValue)
            {
                var size = _databaseProvider.GetMobileDatabase().Lookups.Get(avo.ComponentSizeId.Value);
                summary.AppendLine(string.Format(Resources.AppResources.Size, size.Code));
                summary.AppendLine();
            }
            summary.AppendLine(string.Format(Resources.AppResources.ReferenceLocation, avo.ReferenceLocation));
            summary.AppendLine();
            if (avo.ReferenceComponentId.HasValue)
            {
                // The tag comes from the _referenceComponent field, which holds the component
                // whose Id was stored on the record.
                summary.AppendLine(string.Format(Resources.AppResources.ReferenceTag, _referenceComponent.Tag));
                summary.AppendLine();
            }
            if (avo.AttemptMethodId.HasValue)
            {
                // Looks the name up from the full attempt method list, where First throws if the
                // stored Id is missing.
                var attemptMethod = _databaseProvider.GetMobileDatabase().AttemptMethods.GetAll().First(t => t.Id == avo.AttemptMethodId.Value);
                summary.AppendLine(string.Format(Resources.AppResources.SimpleMaintenance, attemptMethod.Name));
                summary.AppendLine();
            }
            if (avo.M21ConfPpm != null)
            {
                string ppm = $"{avo.M21ConfPpm.Value:N2}";
                summary.AppendLine(string.Format(Resources.AppResources.M21ConfPPM2, ppm));
                summary.AppendLine();
            }
            // Uses the controller's flag, which HangLeakerTag sets only when the prompt reported
            // Positive.
            if (_leakerTagHung)
            {
                summary.AppendLine(Resources.AppResources.AVOLeakerTagHung);
                summary.AppendLine();
            }
            return summary.ToString();
        }

        #endregion Methods
    }
}
