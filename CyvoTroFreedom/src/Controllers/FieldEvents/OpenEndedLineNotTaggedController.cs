/*
 * Records an open-ended line found on a component that has no tag, as a step-by-step dialog run by
 * a state machine. PerformAction creates the record, copies GPS data when there is a fix, builds
 * one UpdatableDialogPackage, wires its commands and makes the first Advance call. Each button
 * press re-enters Advance, which reads _currentStep, stores the answer on the record, sets the
 * next step and reconfigures the same dialog. Boolean settings under one label turn the photo,
 * double-block, M21 confirmation, cap-or-plug and leaker-tag steps on or off. The record is saved
 * either at the double-blocked exit or after the reporting step, which receives a text summary of
 * the answers. The flow state lives in instance fields that PerformAction resets, so a second flow
 * started on the same instance replaces the first one's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;

using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;


namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    /// <summary>
    /// Menu-item controller whose IsEnabled comes from settings, whose Priority is the constant 3
    /// and whose PerformAction starts the open-ended-line dialog for the component the menu was
    /// opened on.
    /// </summary>
    public class OpenEndedLineNotTaggedController : IComponentMenuItemController
    {
        #region Fields


        /// <summary>
        /// Settings group read by every SimpleSettings lookup in this class. The keys read under it
        /// are Enabled, TakePhoto, AskIfDoubleBlocked, M21OELConf, DisplayReplaceCap and
        /// HangLeakerTag.
        /// </summary>
        private const string SettingLabel = "MOC - Open Ended Line";


        private readonly IDialogService _dialogService;
        private readonly IPictureService _pictureService;
        private readonly ILocationService _locationService;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly FreedomContext _freedomContext;
        private readonly IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;


        /// <summary>
        /// Starts as the component passed to PerformAction. The nearest-tag step replaces it with
        /// the first component matching the chosen tag. PrepareSummary reads it to describe the
        /// reference.
        /// </summary>
        private IComponent _referenceComponent;
        /// <summary>
        /// Highest analyzer reading seen during a live M21 confirmation.
        /// DeviceService_ReadingUpdated raises it and the PerformM21Conf loop polls it.
        /// </summary>
        private double _ppm;
        /// <summary>
        /// Set to true as soon as the hang-leaker-tag step is shown and reset by PerformAction.
        /// PrepareSummary is its only reader.
        /// </summary>
        private bool _leakerTagHung;


        /// <summary>
        /// SetDialogCommands recreates these commands for each flow, so they capture that flow's
        /// dialog and record.
        /// </summary>
        private DelegateCommand _cancelCommand;
        private DelegateCommand _positiveCommand;
        private DelegateCommand _negativeCommand;
        private DelegateCommand<string> _choiceSelectedCommand;
        /// <summary>
        /// The step whose answer the next Advance call will process.
        /// </summary>
        private Step _currentStep;


        #endregion


        /// <summary>
        /// Reads the setting synchronously each time the property is accessed. No value is cached.
        /// </summary>
        public bool IsEnabled => _databaseProvider.GetMobileDatabase()
            .SimpleSettings.GetSettingValue<bool>(SettingLabel, "Enabled");


        public int Priority => 3;


        public string MenuLabel => AppResources.OpenEndedLineNotTagged;


        public OpenEndedLineNotTaggedController(
            IDialogService dialogService,
            IPictureService pictureService,
            ILocationService locationService,
            IDeviceManagerService deviceManagerService,
            FreedomContext freedomContext,
            IFileManager fileManager,
            IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _pictureService = pictureService;
            _locationService = locationService;
            _deviceManagerService = deviceManagerService;
            _freedomContext = freedomContext;
            _fileManager = fileManager;
            _databaseProvider = databaseProvider;
        }


        #region Private Methods


        /// <summary>
        /// Each command re-enters Advance with its own result kind, and the choice command also
        /// passes the selected string. Only Cancel is attached to the dialog here. The shared step
        /// helpers receive the other commands when they set up their buttons. The async lambdas run
        /// as fire-and-forget handlers, so Execute returns at Advance's first await.
        /// </summary>
        private void SetDialogCommands(UpdatableDialogPackage dialog, OpenEndedLineNotTagged openEndedLine)
        {
            _cancelCommand = new DelegateCommand(async () =>
            {
                await Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Cancel);
            });

            _positiveCommand = new DelegateCommand(async () =>
            {
                await Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Positive);
            });

            _negativeCommand = new DelegateCommand(async () =>
            {
                await Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.Negative);
            });

            _choiceSelectedCommand = new DelegateCommand<string>(async (string choice) =>
            {
                await Advance(dialog, openEndedLine, FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected, choice);
            });

            dialog.CancelCommand = _cancelCommand;
            dialog.IsCancelButtonVisible = true;
        }


        /// <summary>
        /// A result of Nothing, the default, is what the internal calls pass when a setting turns a
        /// question off. Treating it as "not Positive" lets the skipped step's branch run at once.
        /// Cancel closes the dialog at any step and saves nothing.
        /// </summary>
        private async Task Advance(
            UpdatableDialogPackage dialog,
            OpenEndedLineNotTagged openEndedLine,
            FieldEventSharedSteps.FieldEventDialogResult result =
                FieldEventSharedSteps.FieldEventDialogResult.Nothing,
            string choice = null)
        {
            if (result == FieldEventSharedSteps.FieldEventDialogResult.Cancel)
            {
                dialog.Close();

                return;
            }

            byte[] pictureBytes;

            // This block has no return and falls into the PromptForPicture block in the same call.
            // The first call therefore handles the optional photo and then shows the reference
            // question.
            if (_currentStep == Step.Initial)
            {
                _currentStep = Step.PromptForPicture;

                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "TakePhoto"))
                {
                    pictureBytes = await FieldEventSharedSteps.PromptForPicture(_dialogService,
                        _locationService,
                        _pictureService);

                    if (pictureBytes != null)
                    {
                        openEndedLine.Photo = pictureBytes;

                        // The backup runs in the background and is not awaited. It is written to
                        // OELImages/<record Id>.jpg under the app base directory. The photo bytes
                        // are already on the record, whatever the backup's outcome.
                        Task
                            .Run(() => _fileManager.BackupAllBytes(pictureBytes,
                                Path.Combine("OELImages", $"{openEndedLine.Id}.jpg"), BackupFileLocations.AppBaseDirectory))
                            .DontWait();
                    }
                }
            }

            if (_currentStep == Step.PromptForPicture)
            {
                // The only place the dialog is shown. Every later step reconfigures this same
                // dialog instance.
                _dialogService.ShowUpdatableDialog(dialog);
                _currentStep = Step.UseComponentAsReference;

                FieldEventSharedSteps.UseComponentAsReference(
                    dialog,
                    _referenceComponent,
                    _positiveCommand,
                    _negativeCommand);

                return;
            }
            else if (_currentStep == Step.UseComponentAsReference)
            {
                // Positive keeps the menu's component as the reference and asks for a location
                // relative to its tag. Any other result asks for the nearest tag instead.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    openEndedLine.ReferenceComponentId = _referenceComponent.ComponentId;

                    _currentStep = Step.NewCompReferenceLocation;

                    FieldEventSharedSteps.ReferenceLocation(
                        dialog,
                        _referenceComponent.Tag,
                        _positiveCommand,
                        _negativeCommand);
                }
                else
                {
                    _currentStep = Step.NewCompNearestTag;

                    FieldEventSharedSteps.NewCompNearestTag(
                        dialog,
                        _choiceSelectedCommand,
                        _databaseProvider);
                }

                return;
            }
            else if (_currentStep == Step.NewCompNearestTag)
            {
                // The tag lookup runs on a background task that is not awaited, so Advance returns
                // before the step changes. The step and the reference component are updated inside
                // that task, ahead of the next prompt.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.ChoiceSelected)
                    Task.Run(async () =>
                    {
                        _currentStep = Step.NewCompReferenceLocation;

                        var referenceComponents = await _databaseProvider.GetMobileDatabase().Components.GetByTagAsync(choice);

                        _referenceComponent = referenceComponents.First();

                        openEndedLine.ReferenceComponentId = _referenceComponent.ComponentId;

                        FieldEventSharedSteps.ReferenceLocation(
                            dialog,
                            choice,
                            _positiveCommand,
                            _negativeCommand);
                    }).DontWait();
                else
                {
                    // Any result other than a tag choice skips the reference. The user then gives
                    // a free-text location description.
                    _currentStep = Step.NewCompLocationDescription;

                    FieldEventSharedSteps.NewCompLocationDescription(
                        dialog,
                        _positiveCommand);
                }

                return;
            }
            else if (_currentStep == Step.NewCompLocationDescription)
            {
                // Both location steps store the text entry only on Positive and then go to the
                // component-type step. They differ only in which prompt led there.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    openEndedLine.ReferenceLocation = dialog.TextEntry;

                _currentStep = Step.NewCompType;

                FieldEventSharedSteps.NewCompType(
                    dialog,
                    _choiceSelectedCommand,
                    _databaseProvider);

                return;
            }
            else if (_currentStep == Step.NewCompReferenceLocation)
            {
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    openEndedLine.ReferenceLocation = dialog.TextEntry;

                _currentStep = Step.NewCompType;

                FieldEventSharedSteps.NewCompType(
                    dialog,
                    _choiceSelectedCommand,
                    _databaseProvider);

                return;
            }
            else if (_currentStep == Step.NewCompType)
            {
                // Keeps top-level, non-deleted component types other than "<None>". The chosen
                // display value is then matched against this filtered list to get the stored Id.
                var componentTypes = (await _databaseProvider.GetMobileDatabase().Lookups
                        .GetAllAsync(KnownPicklist.ComponentType)).Where(t => !t.ParentId.HasValue &&
                                                                       t.DisplayValue != "<None>" &&
                                                                       !t.IsDeleted)
                    .ToList()
                    .AsReadOnly();

                openEndedLine.ComponentTypeId = componentTypes.First(t => t.DisplayValue == choice).Id;

                _currentStep = Step.NewCompSize;

                FieldEventSharedSteps.NewCompSize(
                    dialog,
                    _choiceSelectedCommand,
                    _databaseProvider);

                return;
            }
            else if (_currentStep == Step.NewCompSize)
            {
                // Only deleted sizes are filtered out here. The choice is matched by display
                // value, as with component types.
                var sizes = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.Size))
                    .Where(s => !s.IsDeleted);

                openEndedLine.ComponentSizeId = sizes.First(t => t.DisplayValue == choice).Id;

                _currentStep = Step.NewCompIsVoc;

                FieldEventSharedSteps.NewCompIsVoc(
                    dialog,
                    _positiveCommand,
                    _negativeCommand);

                return;
            }
            else if (_currentStep == Step.NewCompIsVoc)
            {
                // Negative leaves PotentialVocLine at its default value.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                    openEndedLine.PotentialVocLine = true;

                // With the setting off, the step is set and Advance runs again with Nothing. The
                // double-block branch therefore handles the line at once as not double-blocked,
                // without showing the question.
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "AskIfDoubleBlocked"))
                {
                    _currentStep = Step.CheckIfDoubleBlocked;

                    FieldEventSharedSteps.CheckIfDoubleBlocked(
                        dialog,
                        _positiveCommand,
                        _negativeCommand);
                }
                else
                {
                    _currentStep = Step.CheckIfDoubleBlocked;

                    await Advance(dialog, openEndedLine);
                }

                return;
            }
            else if (_currentStep == Step.CheckIfDoubleBlocked)
            {
                // Checks run in this order: a Positive answer, then the M21 setting, then the
                // cap-or-plug setting, else a silent skip. A Positive answer saves the record here
                // and shows a closing message. That path skips the M21, cap-or-plug, leaker-tag
                // and reporting steps and the summary.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    openEndedLine.DoubleBlockedAndClosed = true;

                    await _databaseProvider.GetMobileDatabase().OpenEndedLinesNotTagged.InsertOrUpdateAsync(openEndedLine);

                    dialog.SetForMessage(AppResources.OkSinceThisIsDoubleBlocked, new DelegateCommand(dialog.Close),
                        AppResources.Ok, null, null, AppResources.BackToWork);
                }
                else if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "M21OELConf"))
                    PromptM21Conf(dialog, openEndedLine);
                else if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "DisplayReplaceCap"))
                {
                    _currentStep = Step.PromptForCapOrPlug;

                    FieldEventSharedSteps.PromptForCapOrPlug(
                        dialog,
                        _choiceSelectedCommand);
                }
                else
                {
                    // Runs again with Nothing, so the cap-or-plug block sees a null choice and
                    // sets no flag.
                    _currentStep = Step.PromptForCapOrPlug;

                    await Advance(dialog, openEndedLine);
                }

                return;
            }
            else if (_currentStep == Step.PromptM21Conf)
            {
                // Positive starts the measurement in PerformM21Conf, which is not awaited, so
                // Advance returns here. That method sets the step to PerformM21Conf, and the next
                // Advance call continues in the block below.
                if (result == FieldEventSharedSteps.FieldEventDialogResult.Positive)
                {
                    PerformM21Conf(dialog, openEndedLine);

                    return;
                }

                // There is no return after this, and the next block is a separate if rather than
                // an else-if. A skipped confirmation therefore goes straight to the cap-or-plug
                // logic in this same call.
                _currentStep = Step.PerformM21Conf;
            }

            // Also reached on the next press after PromptM21Conf reported that no analyzer is
            // available, or after PerformM21Conf has finished.
            if (_currentStep == Step.PerformM21Conf)
            {
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "DisplayReplaceCap"))
                {
                    _currentStep = Step.PromptForCapOrPlug;

                    FieldEventSharedSteps.PromptForCapOrPlug(
                        dialog,
                        _choiceSelectedCommand);
                }
                else
                {
                    // Same skip pattern as above: the cap-or-plug block runs with a null choice
                    // and records nothing.
                    _currentStep = Step.PromptForCapOrPlug;

                    await Advance(dialog, openEndedLine);
                }
            }
            else if (_currentStep == Step.PromptForCapOrPlug)
            {
                // The choice values are the shared steps' cap and plug labels. A replaced cap or plug also
                // sets the matching missing flag, so the record shows both that it was missing and
                // that it was fixed. Any other value sets no flag.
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

                // When the setting is on, the leaker-tag helper gets a callback that re-enters
                // Advance with Nothing. That call lands in the HangLeakerTag branch, which goes on
                // to reporting.
                if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "HangLeakerTag"))
                {
                    _leakerTagHung = true;

                    _currentStep = Step.HangLeakerTag;

                    FieldEventSharedSteps.OELHangLeakerTag(dialog, async () => { await Advance(dialog, openEndedLine); });
                }
                else
                    CheckReporting(dialog, openEndedLine);
            }
            else if (_currentStep == Step.HangLeakerTag)
            {
                // Any step without a branch, such as CheckReporting, falls to the final else and
                // throws.
                CheckReporting(dialog, openEndedLine);
            }
            else
            {
                // This should never happen if I've constructed things properly.

                throw new Exception(AppResources.ThisShouldNeverHappen);
            }
        }


        /// <summary>
        /// Offers Start or Skip when any device is connected or any stored analyzer allows manual
        /// entry. Otherwise it only explains that no confirmation is possible. In that case it sets
        /// the step to PerformM21Conf, so the next press moves on toward the cap-or-plug step.
        /// </summary>
        private void PromptM21Conf(
                UpdatableDialogPackage dialog,
                OpenEndedLineNotTagged openEndedLine)
        {
            if (_deviceManagerService.ConnectedDevices.Any()
                || _databaseProvider.GetMobileDatabase().Analyzers.GetAll().Any(a => a.AllowManualEntry))
            {
                _currentStep = Step.PromptM21Conf;
                dialog.MessageTop = AppResources.PerformAnM21Confirmation;
                dialog.IsChoiceListVisible = false;
                dialog.IsTextEntryVisible = false;
                dialog.SetButtons(AppResources.StartInspection, AppResources.SkipIt);
            }
            else
            {
                _currentStep = Step.PerformM21Conf;

                dialog.MessageTop = AppResources.UnableToPerformAnM21Confirmation;
                dialog.MessageBottom = AppResources.YoureNotConnectedToAnAnalyzer;
                dialog.IsChoiceListVisible = false;
                dialog.IsTextEntryVisible = false;
                dialog.SetButtons(AppResources.Ok, null);
            }
        }


        /// <summary>
        /// An async void method called without await, so Advance does not wait for it. It uses the
        /// first connected device only if that device is an IPhxDeviceService. If there is none, or
        /// the first device is another kind, it falls back to manual PPM entry even when other
        /// devices are connected.
        /// </summary>
        private async void PerformM21Conf(
            UpdatableDialogPackage dialog,
            OpenEndedLineNotTagged openEndedLine)
        {
            _currentStep = Step.PerformM21Conf;

            var deviceService = _deviceManagerService.ConnectedDevices.FirstOrDefault() as IPhxDeviceService;

            if (deviceService == null)
            {
                var analyzers = await _databaseProvider.GetMobileDatabase().Analyzers.GetAllAsync();

                // With no manual-entry analyzer, it shows a notice and runs the dialog's current
                // positive command to continue the flow with no reading.
                if (!analyzers.Where(a => a.AllowManualEntry).Any())
                {
                    _dialogService.ShowOk(AppResources.NotConnected,
                        AppResources.YouMustBeConnectedToAnalyzerToperformM21);

                    dialog.PositiveCommand.Execute();

                    return;
                }

                // The cancel text depends on whether a manual analyzer is already selected in the
                // shared context.
                var noAnalyzerString = _freedomContext.SelectedManualAnalyzer != null
                    ? AppResources.CancelInspection
                    : AppResources.CancelINeedToConnect;

                var dialogResult = await _dialogService.ShowDialogAsync("ManualPpmDialog",
                    new DialogParameters
                    {
                        {"Message", AppResources.MonitorUntaggedComponentFor15},
                        {"CancelButtonText", noAnalyzerString}
                    });

                // A missing result, or a missing PPM or Analyzer key, continues the flow and
                // leaves M21ConfPpm unset. Only the PPM value is stored.
                if (dialogResult == null ||
                    !dialogResult.Parameters.ContainsKey("PPM") ||
                    !dialogResult.Parameters.ContainsKey("Analyzer"))
                {
                    dialog.PositiveCommand.Execute();

                    return;
                }

                var ppm = dialogResult.Parameters.GetValue<decimal>("PPM");

                openEndedLine.M21ConfPpm = (double)ppm;

                dialog.PositiveCommand.Execute();

                return;
            }

            // Buttons stay hidden while the measurement runs, so the user cannot advance
            // mid-reading.
            dialog.MessageTop = AppResources.HoldTheProbeNearTheLeakFor15;
            dialog.IsNegativeButtonVisible = false;
            dialog.IsPositiveButtonVisible = false;

            // The countdown starts at 15, so the text first changes once 1000 ms have passed (15 -
            // 1 = 14). It last shows 1, between 14000 and 14999 ms, and the loop ends at 15000 ms.
            int seconds = 15;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Reset before subscribing, so the maximum starts at 0. Readings of 0 or below never
            // change it.
            _ppm = 0.0;

            double setPpm = 0.0;
            try
            {
                deviceService.ReadingUpdated += DeviceService_ReadingUpdated;

                // Polls every 200 ms and updates the dialog text only when the seconds or the
                // maximum have changed.
                while (sw.ElapsedMilliseconds < 15000)
                {
                    var currentSeconds = 15 - (int)(sw.ElapsedMilliseconds / 1000);

                    if (currentSeconds != seconds)
                    {
                        dialog.MessageTop = string.Format(AppResources.HoldTheProbeNearTheLeakForXseconds2, currentSeconds);
                        seconds = currentSeconds;
                    }

                    if (_ppm != setPpm)
                    {
                        var displayPpm = $"{_ppm:N2}";

                        dialog.MessageBottom = string.Format(AppResources.MaxPPMAt, displayPpm);
                        setPpm = _ppm;
                    }

                    await Task.Delay(200);
                }
            }
            finally
            {
                // The handler is removed even if the loop throws, so the device no longer updates
                // _ppm after the measurement.
                if (deviceService != null)
                    deviceService.ReadingUpdated -= DeviceService_ReadingUpdated;
            }

            var topMessage = $"{_ppm:N2}";

            dialog.MessageTop = string.Format(AppResources.TheMaxPPMDetectedWas2, topMessage);
            dialog.MessageBottom = string.Empty;
            // The step is already PerformM21Conf, so the next Advance call continues to the
            // cap-or-plug step.
            dialog.SetButtons(AppResources.Ok, null);

            // Stores the maximum reading. If no reading rose above 0, the stored value is 0.
            openEndedLine.M21ConfPpm = _ppm;
        }


        /// <summary>
        /// Keeps only the highest reading seen during the current measurement window.
        /// </summary>
        private void DeviceService_ReadingUpdated(ReadingUpdatedEventArgs args)
        {
            if (_ppm < args.Reading)
                _ppm = args.Reading;
        }


        /// <summary>
        /// Sets a terminal step and hands two completion callbacks to the shared reporting helper.
        /// The callback with no arguments only saves. The callback taking a name and signature
        /// first stamps the report fields, with the time in UTC. Both save on a background task and
        /// then show a final saved message whose OK button closes the dialog.
        /// </summary>
        private void CheckReporting(UpdatableDialogPackage dialog, OpenEndedLineNotTagged oel)
        {
            _currentStep = Step.CheckReporting;

            FieldEventSharedSteps.CheckImmediateReports(dialog, _databaseProvider, SettingLabel,
                () =>
                {
                    Task.Run(async () =>
                    {
                        await _databaseProvider.GetMobileDatabase().OpenEndedLinesNotTagged.InsertOrUpdateAsync(oel);

                        dialog.MessageTop = AppResources.AllDataHasBeenSaved;
                        dialog.MessageBottom = AppResources.Thanks;
                        dialog.IsChoiceListVisible = false;
                        dialog.IsSignatureVisible = false;
                        dialog.IsCancelButtonVisible = false;
                        dialog.SetButtons(AppResources.Ok, null);
                        dialog.PositiveCommand = new DelegateCommand(dialog.Close);
                    });
                },
                (name, signature) =>
                {
                    oel.ReportedOn = DateTime.UtcNow;
                    oel.ReportedTo = name;
                    oel.ReportedToSignature = signature;

                    Task.Run(async () =>
                    {
                        await _databaseProvider.GetMobileDatabase().OpenEndedLinesNotTagged.InsertOrUpdateAsync(oel);

                        dialog.MessageTop = AppResources.AllDataHasBeenSaved;
                        dialog.MessageBottom = AppResources.Thanks;
                        dialog.IsChoiceListVisible = false;
                        dialog.IsSignatureVisible = false;
                        dialog.IsCancelButtonVisible = false;
                        dialog.SetButtons(AppResources.Ok, null);
                        dialog.PositiveCommand = new DelegateCommand(dialog.Close);
                    });
                },
                _dialogService, PrepareSummary(oel));
        }


        /// <summary>
        /// Each section is followed by a blank line. "Photo skipped" appears only when the
        /// TakePhoto setting is on and there is no photo. Only one cap or plug line is written,
        /// checked in this order: plug installed, cap installed, plug missing, cap missing. The PPM
        /// uses N2 format, so 12.345 is shown as "12.35".
        /// </summary>
        private string PrepareSummary(OpenEndedLineNotTagged oel)
        {
            var retVal = new StringBuilder();

            retVal.AppendLine(AppResources.OpenEndedLineOnAComponentThatWasNotTagged);
            retVal.AppendLine();

            if (oel.Photo != null)
            {
                retVal.AppendLine(AppResources.PhotoTaken);
                retVal.AppendLine();
            }
            else if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "TakePhoto"))
            {
                retVal.AppendLine(AppResources.PhotoSkipped);
                retVal.AppendLine();
            }

            if (oel.PotentialVocLine)
            {
                retVal.AppendLine(AppResources.PotentiallyVOC);
                retVal.AppendLine();
            }

            if (_referenceComponent != null)
            {
                retVal.AppendLine(string.Format(AppResources.UsingXAsAReferenceTag, _referenceComponent.Tag));
                retVal.AppendLine();

                if (!string.IsNullOrWhiteSpace(oel.ReferenceLocation))
                {
                    retVal.AppendLine(string.Format(AppResources.UsingXAsTheLocationInReferenceTo,
                        oel.ReferenceLocation, _referenceComponent.Tag));

                    retVal.AppendLine();
                }
                else
                {
                    retVal.AppendLine(string.Format(AppResources.NoLocationGivenInReferenceToX, _referenceComponent.Tag));
                    retVal.AppendLine();
                }
            }
            else
            {
                retVal.AppendLine(AppResources.NoExistingTagReferenced);

                retVal.AppendLine();
            }

            if (oel.M21ConfPpm.HasValue)
            {
                var displayPpm = $"{oel.M21ConfPpm.Value:N2}";

                retVal.AppendLine(string.Format(AppResources.M21ConfPPMX, displayPpm));
                retVal.AppendLine();
            }
            else if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "M21OELConf")
                     && !_deviceManagerService.ConnectedDevices.Any())
            {
                retVal.AppendLine(AppResources.NotConnectedSoUnableToPerformOELConfirmation);
                retVal.AppendLine();
            }

            if (oel.PlugInstalled)
            {
                retVal.AppendLine(AppResources.AMissingPlugWasInstalled);
                retVal.AppendLine();
            }
            else if (oel.CapInstalled)
            {
                retVal.AppendLine(AppResources.AMissingCapWasInstalled);
                retVal.AppendLine();
            }
            else if (oel.PlugMissing)
            {
                retVal.AppendLine(AppResources.APlugIsMissing);
                retVal.AppendLine();
            }
            else if (oel.CapMissing)
            {
                retVal.AppendLine(AppResources.ACapIsMissing);
                retVal.AppendLine();
            }

            if (_leakerTagHung)
            {
                retVal.AppendLine(AppResources.OELLeakerTagHung);
                retVal.AppendLine();
            }

            return retVal.ToString();
        }


        #endregion


        #region IComponentMenuItemController


        /// <summary>
        /// Creates the record with a new Guid, the UTC time and the current technician. GPS values
        /// are copied, converted to decimal, only when the location service has a fix.
        /// </summary>
        public void PerformAction(IComponent referenceComponent)
        {
            var oel = new OpenEndedLineNotTagged
            {
                Id = Guid.NewGuid(),
                DateReported = DateTime.UtcNow,
                ReportedById = _freedomContext.CurrentTech.Id,
            };

            _referenceComponent = referenceComponent;

            _leakerTagHung = false;

            if (_locationService.HasLocationFix)
            {
                oel.Latitude = (decimal)_locationService.AverageLocation.Latitude;
                oel.Longitude = (decimal)_locationService.AverageLocation.Longitude;
                oel.GpsAltitude = (decimal)_locationService.AverageLocation.Altitude;
                oel.GpsAccuracy = (decimal)_locationService.AverageLocation.Accuracy;
            }

            var dialog = new UpdatableDialogPackage
            {
                Title = AppResources.OpenEndedLine,
                IsCancelButtonVisible = true
            };

            _currentStep = Step.Initial;

            SetDialogCommands(dialog, oel);
            // Wait blocks the caller until the first Advance call finishes, including any photo
            // prompt. Later steps run from the dialog commands.
            Advance(dialog, oel).Wait();
        }


        #endregion


        /// <summary>
        /// Steps are only compared for equality, so their order here need not match the flow's
        /// order. A typical path runs Initial, PromptForPicture, UseComponentAsReference, a
        /// location or tag step, NewCompType, NewCompSize, NewCompIsVoc, CheckIfDoubleBlocked, the
        /// optional M21 and cap-or-plug steps, HangLeakerTag and CheckReporting.
        /// </summary>
        private enum Step
        {
            Initial,
            UseComponentAsReference,
            NewCompIsVoc,
            NewCompNearestTag,
            NewCompLocationDescription,
            NewCompType,
            NewCompSize,
            CheckIfDoubleBlocked,
            PromptM21Conf,
            PerformM21Conf,
            PromptForPicture,
            NewCompReferenceLocation,
            PromptForCapOrPlug,
            HangLeakerTag,
            CheckReporting,
        }
    }
}
