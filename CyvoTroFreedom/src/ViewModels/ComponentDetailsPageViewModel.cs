/*
 * Drives the component details page: it loads one component out of a tour package of component IDs
 * and shows its AVO and M21 inspection state, background PPM, DOR or leak status and a context
 * menu. Moving through the tour works the same way for previous, next, next unmonitored, barcode
 * jumps, copy, add and delete: the code changes the shared _componentTourPackage and calls
 * OnNavigatedTo with it. OnNavigatedToAsync then reloads the current component on a background
 * task. An AVO inspection runs through PerformAvo and RecordAvo. An M21 inspection runs through
 * ExecuteMonitorCommand, which uses either the monitor dialog or ManualPpmInspection. Both flows
 * share the _isMonitoring flag guarded by _sync, publish flow started and flow complete events,
 * and run the pre- and post-inspection controllers. Event subscriptions are made on load and
 * released in OnNavigatedFrom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Cyvotro.Common;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.DateTime;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Controllers.PostInspection;
using CyvoTro.Freedom.Controllers.PreInspection;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using Component = CyvoTro.Freedom.Data.Models.Component;
using Document = CyvoTro.Freedom.Data.Models.Document;
using MenuItem = CyvoTro.Freedom.Models.MenuItem;

namespace CyvoTro.Freedom.ViewModels {
    /// <summary>
    /// One instance can show many components in turn. Per-component state such as Component,
    /// AvoWhy, M21Why, Background and the previous-inspection texts is overwritten on every load
    /// rather than rebuilt, so any new per-component field must also be reset in the load path.
    /// </summary>
    internal class ComponentDetailsPageViewModel : ViewModelBase {
        #region Avo Inspection
        // Properties that reflect the last AVO inspection
        private string _previousAvoInspectionType;
        private string _previousAvoResult;
        private string _previousAvoWhy;
        private ILookupItem _avoWhy;
        private bool _avoLastInspectionBarcodeScanned;
        private bool _avoAlreadyInspected;
        /// <summary>
        /// The AVO why picklist. LoadAvoInspection reloads it for every component. PerformAvo reads
        /// it for the retest reason, the External reason and the choice dialog, so a component has
        /// to be loaded before Pass or Fail is used.
        /// </summary>
        private IReadOnlyCollection<ILookupItem> _avoReasons;
        /// <summary>
        /// Id of the AVO type lookup whose SysCode is OGI. RecordAvo looks it up on first use and
        /// keeps it for the life of this instance. If no such lookup exists it stays null and the
        /// lookup is repeated on the next recording.
        /// </summary>
        private Guid? _ogiTypeId;
        /// <summary>
        /// Default detector type for AVO inspections, chosen once in RecordAvo and then reused. A
        /// camera stream can override it for a single inspection without changing this cached
        /// value.
        /// </summary>
        private Guid? _avoDetectorTypeId;
        /// <summary>
        /// Leak images of the current component. SetContextMenu loads them and ClearContextMenu
        /// drops them. GetContextMenuItems calls Any on this list, so it must be loaded before the
        /// menu is built.
        /// </summary>
        private List<LeakImage> _leakImages;

        /// <summary>
        /// The title of the AVO inspection tile, changes if we're in buddy mode
        /// </summary>
        public string AvoInspectionHeader {
            // Buddy mode shows just "AVO". Otherwise the reason text is appended, for example "AVO
            // (" plus AvoWhyString plus ")". That text is either the scheduled reason or the not
            // scheduled / already inspected wording.
            get => !IsBuddyMode ? $"AVO ({AvoWhyString})" : "AVO";
        }

        /// <summary>
        /// Barcode flag of the newest AVO inspection, copied by UpdateLastInspection. It is false
        /// when the component has no AVO history.
        /// </summary>
        public bool AVOLastInspectionBarcodeScanned {
            get => _avoLastInspectionBarcodeScanned;
            set => SetProperty(ref _avoLastInspectionBarcodeScanned, value);
        }

        /// <summary>
        /// Set to null if the current component is not in need of an AVO inspection
        /// </summary>
        public ILookupItem AvoWhy {
            get => _avoWhy;
            private set {
                // The two extra raises run even when SetProperty sees an equal value and raises
                // nothing. UpdateLastInspection relies on this when it assigns AvoWhy to itself to
                // refresh the texts after changing _avoAlreadyInspected.
                SetProperty(ref _avoWhy, value);
                RaisePropertyChanged(nameof(AvoWhyString));
                RaisePropertyChanged(nameof(AvoInspectionHeader));
            }
        }

        /// <summary>
        /// The current AVO reason, or a not scheduled / already inspected text when none is set
        /// </summary>
        public string AvoWhyString
            => AvoWhy?.DisplayValue ?? (!_avoAlreadyInspected ? AppResources.NotScheduled : AppResources.AlreadyInspected);

        /// <summary>
        /// Display text for the type of the newest AVO inspection. It is "--" when there is no
        /// history or the inspection has no type, which is the case for every pass.
        /// </summary>
        public string PreviousAvoInspectionType {
            get => _previousAvoInspectionType;
            protected set => SetProperty(ref _previousAvoInspectionType, value);
        }

        /// <summary>
        /// "Pass" or "Fail" for the newest AVO inspection, or "--" when there is none.
        /// </summary>
        public string PreviousAvoResult {
            get => _previousAvoResult;
            protected set => SetProperty(ref _previousAvoResult, value);
        }

        /// <summary>
        /// Display text of the reason recorded on the newest AVO inspection, or "--".
        /// </summary>
        public string PreviousAvoWhy {
            get => _previousAvoWhy;
            protected set => SetProperty(ref _previousAvoWhy, value);
        }

        /// <summary>
        /// Both commands are built in the constructor without a CanExecute. The guard against
        /// overlapping flows lives in PerformAvo instead.
        /// </summary>
        public DelegateCommand PassCommand { get; protected set; }
        public DelegateCommand FailCommand { get; protected set; }

        /// <summary>
        /// An async void command handler. PerformAvo catches and reports its own exceptions inside
        /// its try block, so nothing escapes from the awaited call.
        /// </summary>
        private async void ExecutePassCommand() {
            await PerformAvo(true);
        }

        private async void ExecuteFailCommand() {
            await PerformAvo(false);
        }

        /// <summary>
        /// This method performs an AVO inspection based on the argument <paramref name="pass"/>
        /// </summary>
        /// <param name="pass">if true, then executes a "pass" AVO inspection.  If false, then performs a "failed" AVO
        /// inspection.</param>
        private async Task PerformAvo(bool pass) {
            // Test-and-set under _sync means only one AVO or M21 flow starts at a time, for
            // example on a double tap. An early return here happens before the try, so the finally
            // below does not run and the flag owned by the running flow stays set.
            lock (_sync) {
                if (_isMonitoring) {
                    return;
                }

                _isMonitoring = true;
            }

            try {
                // Every path after this point, including each early return and each exception,
                // reaches the finally. Each started event is therefore paired with an
                // InspectionFlowComplete event.
                _eventAggregator.GetEvent<InspectionFlowStarted>().Publish();

                // This barcode value is only a first guess passed to the pre-inspection
                // controllers. RecordAvo overwrites BarcodeScanned by comparing the tag with the
                // last scanned tag.
                var inspection = new AVOInspection {
                    BarcodeScanned = IsBarcodeScanned
                };

                // The AVO inspection object goes to the pre-inspection controllers in the AVO
                // slot, with null in the M21 slot. A false result ends the flow with nothing
                // saved.
                if (!await PreInspectionHelper.StartPreInspectionFlow(Log, _preInspectionControllers, Component, null, inspection)) {
                    return;
                }

                // The DOR status record can be null. In that case hasDorOrLeak below is false and
                // only the component's own IsLeaking flag can trigger the retest question.
                var dorStatus = await _databaseProvider.GetMobileDatabase().DorStatus.GetAsync(Component.ComponentId);
                bool wasPreviouslyLeaking = Component.IsLeaking;
                bool isRetest = false;

                // The retest reason can be null when the picklist has no AvoRetest entry. Choosing
                // Yes on the retest prompt then leaves both avoWhy and AvoWhy null.
                ILookupItem retestWhy = _avoReasons.FirstOrDefault(w => w.SysCode == "AvoRetest");
                ILookupItem avoWhy = AvoWhy;

                bool hasDorOrLeak = dorStatus != null && (dorStatus.Dor || dorStatus.Leak);

                // The retest question is asked only when the current reason is not already
                // AvoRetest and the component has a DOR or leak flag on its record or is marked as
                // leaking. For example, with no scheduled reason and a DorStatus record with Leak
                // set, the user is asked. Yes switches both the local reason and the displayed
                // AvoWhy to the retest reason.
                if ((avoWhy == null || avoWhy.SysCode != "AvoRetest") && (hasDorOrLeak || wasPreviouslyLeaking)) {
                    var result =
                        await _dialogService.ShowPositiveNegativeAsync(AppResources.AreYouTryingToRecordARetest,
                            AppResources.AreYouTryingToRecordARetest, AppResources.Yes, AppResources.No);

                    if (result == DialogResult.Positive) {
                        isRetest = true;
                        avoWhy = retestWhy;
                        AvoWhy = avoWhy;
                    }
                }

                // This test reads the AvoWhy property, not the local avoWhy, so a confirmed retest
                // above skips it. If no reason is scheduled and this is not the component flagged
                // for a retest, buddy mode takes the External reason without asking. Otherwise,
                // unless a retest was just confirmed, the user chooses one. A cancelled choice, an
                // unmatched description or a missing External reason ends the flow.
                if (AvoWhy == null && Component.ComponentId != _freedomContext.NextInspectionAvoRetestComponentId) {
                    if (IsBuddyMode) {
                        avoWhy = _avoReasons.FirstOrDefault(r => r.SysCode == "External");
                    }
                    else if (!isRetest) {
                        // Only reasons that are not deleted are offered, and they are shown by
                        // Description, not DisplayValue.
                        var reason = await _dialogService.ShowChoiceAsync(AppResources.PleaseSelectAnInspectionWhy, "",
                            _avoReasons.Where(r => !r.IsDeleted).Select(r => r.Description).ToList(), true);

                        // The chosen text is mapped back by Description. If two reasons share a
                        // description, the first one that is not deleted wins.
                        avoWhy = _avoReasons.FirstOrDefault(r => !r.IsDeleted && r.Description == reason);
                    }

                    if (avoWhy == null) {
                        return;
                    }
                }

                // The context's retest flag is one-shot. It is cleared here whether or not a
                // retest reason was found, so the next recording on this component is treated as
                // ordinary. If no retest reason exists and none was confirmed, avoWhy keeps the
                // value found above.
                if (Component.ComponentId == _freedomContext.NextInspectionAvoRetestComponentId) {
                    // This component was flagged for an AVO retest
                    if (retestWhy != null || isRetest) {
                        avoWhy = retestWhy;
                    }

                    _freedomContext.NextInspectionAvoRetestComponentId = null;
                }

                // This stays null for a pass. RecordAvo then stores Guid.Empty as the type, and
                // UpdateLastInspection shows that as "--".
                Guid? type = null;

                // A fail needs an AVO type. Types are sorted by rank and offered by Code,
                // excluding deleted ones. A cancelled choice or an unmatched code leaves type null
                // and ends the flow without recording.
                if (!pass) {
                    var avoTypes = CyvoTro.Freedom.Extensions.LookupExtensions.SortByRankIEnumerable(
                        _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.AvoType));

                    var selectedType = await _dialogService.ShowChoiceAsync(AppResources.WhatTypeOfAVOInspectionIsThis, "",
                        avoTypes.Where(r => !r.IsDeleted).Select(r => r.Code).ToList(), true);

                    type = avoTypes.FirstOrDefault(t => t.Code == selectedType)?.Id;

                    if (!type.HasValue) {
                        return;
                    }
                }

                // Saving, the OGI photo and video prompts, the location update and the
                // post-inspection flow all happen inside RecordAvo. An exception there is reported
                // by the catch below.
                await RecordAvo(pass, avoWhy.Id, type, inspection);
            }
            catch (Exception e) {
                // All failures in the flow end here. They are logged and shown to the user, and
                // the finally still releases the flag.
                Log.Error(e);
                await _dialogService.ShowUnexpectedException(e);
            }
            finally {
                // Clearing the flag lets the next AVO or M21 flow start. The post-inspection work
                // that RecordAvo launched may still be running at this point.
                _isMonitoring = false;
                _eventAggregator.GetEvent<InspectionFlowComplete>().Publish();
            }
        }

        /// <summary>
        /// Clears any previous component's reason, then takes the first of this component's
        /// inspection whys whose WhyId is an AVO reason and whose type is the AVO inspection type.
        /// First throws if the InspectionType picklist has no AVO entry.
        /// </summary>
        private void LoadAvoInspection(Component component) {
            AvoWhy = null;

            // Load the inspection type
            var types = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.InspectionType);

            var avotype = types.First(i => i.SysCode == "AVO");

            // Reloaded on each call so PerformAvo always sees the current picklist.
            _avoReasons = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.AvoWhy);

            var inspectionWhy =
                    component.InspectionWhys.FirstOrDefault(
                        w => _avoReasons.Any(t => t.Id == w.WhyId) && w.InspectionTypeId == avotype.Id);

                // The reason is read back by id from the database rather than taken from
                // _avoReasons. The displayed item is therefore whatever Lookups.Get returns for
                // that id.
                if (inspectionWhy != null) {
                    var reason = _databaseProvider.GetMobileDatabase().Lookups.Get(inspectionWhy.WhyId);
                    AvoWhy = reason;
                } 

            // UpdateLastInspection sets AvoWhy to null whenever any AVO inspection exists. A
            // scheduled reason found above is therefore shown only for components with no AVO
            // history.
            UpdateLastInspection();
        }

        /// <summary>
        /// Records an AVO inspection for the current component.
        /// </summary>
        /// <param name="pass">if set to <c>true</c> [pass].</param>
        /// <param name="why">The why.</param>
        /// <param name="type">The type.</param>
        /// <param name="inspection">The inspection.</param>
        private async Task RecordAvo(bool pass, Guid why, Guid? type, AVOInspection inspection) {
            // SingleOrDefault throws if more than one AVO type has SysCode OGI. The error would
            // surface through PerformAvo's catch.
            if (_ogiTypeId == null) {
                _ogiTypeId =  _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.AvoType).SingleOrDefault(n => n.SysCode == "OGI")?.Id;
            }

            // Determine our detector type
            if (_avoDetectorTypeId == null) {
                var dets = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.DetectorType);
                // The detector is picked from lookups ordered by Rank, then by SysCode with
                // NaturalComparer: the first one whose SysCode is "none" or "Other". If neither
                // exists, the first detector type in the list is used. For example, "none" at rank
                // 2 and "Other" at rank 1 gives "Other". First throws if the picklist is empty.
                var det = dets.OrderBy(l => l.Rank).ThenBy(l => l.SysCode, new NaturalComparer()).FirstOrDefault(d => d.SysCode == "none" || d.SysCode == "Other") ?? dets.First();
                _avoDetectorTypeId = det.Id;
            }

            Guid detectorId = _avoDetectorTypeId.Value;
            bool isOgi = false;

            // Check for  OGI Inspection
            var stream = await _databaseProvider.GetMobileDatabase().Streams.GetAsync(Component.GetGuidPropertyOrDefault("Stream"));
            // OGI applies only when the component's stream uses the "Camera" detector type, and
            // then only for a pass or for a fail whose chosen type is the OGI type. For example, a
            // fail typed as something else on a camera stream keeps the default detector and
            // writes no OGI metadata.
            if (stream != null && stream.DetectorTypeName == "Camera" && (pass || type == _ogiTypeId)) {
                // if passed or actual type is OGI (whick can happen for replans)
                // we need locate our OGI detector type
                var det = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.DetectorType).FirstOrDefault(d => d.SysCode == stream.DetectorTypeName);
                
                // Without a detector lookup whose SysCode matches the stream's detector type name,
                // the inspection keeps the default detector and isOgi stays false.
                if (det != null) {
                    detectorId = det.Id;
                    isOgi = true;
                }
            }

            // A fresh id is given on every recording, so the same AVOInspection object is never
            // saved twice under one id.
            inspection.Id = Guid.NewGuid();
            inspection.ComponentId = Component.ComponentId;
            inspection.TimeStamp = DateTime.UtcNow;
            inspection.Pass = pass;
            inspection.TechId = _freedomContext.CurrentTech.Id;
            inspection.WhyId = why;
            // Guid.Empty marks "no type", which is the case for every pass.
            inspection.TypeId = type ?? Guid.Empty;
            inspection.DetectorTypeId = detectorId;
            // This comparison of the tag with the last scanned tag uses the current culture and
            // ignores case, and it replaces the value set in PerformAvo. The M21 path makes the
            // same comparison with the invariant culture.
            inspection.BarcodeScanned = string.Equals(Component.Tag, _freedomContext.LastScannedTag, StringComparison.CurrentCultureIgnoreCase);

            // OGI metadata is written when the chosen type is the OGI type or a camera detector
            // was found above. It carries the inspection id so it can be deleted with the
            // inspection later, as DeleteNewComponent does.
            if (inspection.TypeId == _ogiTypeId || isOgi) {
                var meta = new OGIMeta();

                meta.InspectionId = inspection.Id;
                meta.Id = Guid.NewGuid();
                meta.Timestamp = DateTime.UtcNow;

                // The start time is stamped before the prompt opens and the end time when Ok is
                // pressed, so the pair spans the time the prompt was open. Cancel clears the start
                // time and leaves both times null. The video prompt below follows the same
                // pattern.
                meta.ImageStartTime = DateTime.UtcNow;

                if ((await _dialogService.ShowOkCancelAsync("Take Photo",
                    "You may take a photo to document the camera image for this inspection.\nPress Ok after the photo is taken or cancel to skip photo.")) == DialogResult.Ok) {
                    meta.ImageEndTime = DateTime.UtcNow;
                }
                else {
                    meta.ImageStartTime = null;
                }

                meta.VideoStartTime = DateTime.UtcNow;
                if ((await _dialogService.ShowOkCancelAsync("Take Video",
                    "You may take a video to document the camera image for this inspection.\nPress Ok after the video is taken or cancel to skip.")) == DialogResult.Ok) {
                    meta.VideoEndTime = DateTime.UtcNow;
                }
                else {
                    meta.VideoStartTime = null;
                }

                // The metadata is saved before the inspection itself.
                await _databaseProvider.GetMobileDatabase().OgiMeta.InsertOrUpdateAsync(meta);
            }

            // The inspection is saved and also added to the in-memory list. UpdateLastInspection
            // and the post-inspection controllers read that list, not the database.
            await _databaseProvider.GetMobileDatabase().Inspections.InsertOrUpdateAsync(inspection);
            Component.AVOInspections.Add(inspection);

            // The component location is updated from the inspection only when both coordinates are
            // present and nonzero. A zero on either axis counts as no position.
            if (inspection.Latitude != null && inspection.Latitude != 0 &&
                inspection.Longitude != null && inspection.Longitude != 0)
                await _databaseProvider.GetMobileDatabase().Components.UpdateComponentLocationAsync(
                    inspection, (Component)Component);

            _toastService.Toast($"{(inspection.Pass ? AppResources.Passed : AppResources.Failed)} AVO {AppResources.Recorded}");

            Log.Info($@"AVO {(inspection.Pass ? "Pass" : "Fail")} saved for {Component.Tag} ({Component.ComponentId}) with inspection id {inspection.Id}");

            // Now that an AVO exists, this refresh also clears AvoWhy and switches the reason text
            // to "already inspected".
            UpdateLastInspection();

            // Listeners such as history views receive the same component instance that was just
            // changed.
            _eventAggregator.GetEvent<ComponentHistoryChangedEvent>().Publish(Component);

            // The post-inspection flow runs on the thread pool and is not awaited. PerformAvo
            // finishes, releases _isMonitoring and publishes InspectionFlowComplete before these
            // controllers finish. Without fail or retest, the page moves on only when no M21 is
            // scheduled or one is already recorded. A retest makes AvoRetest the reason, so the
            // next Pass or Fail records the retest.
            Task.Run(async () => {
                var passFail = await PostInspectionHelper.StartPostInspectionFlow(Log, _postInspectionControllers, null, inspection, Component);
                
                if (!passFail.Fail && !passFail.Retest) {
                    if (M21Why == null || Component.LastM21Inspection != null) {
                        // only go to the next component if we're onto the scheduling inspection
                        GoToNextUnmonitoredComponent();
                    }
                }
                else if (!passFail.Fail && passFail.Retest) {
                    // Retest
                    var retest_why = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.AvoWhy).FirstOrDefault(w => w.SysCode == "AvoRetest");
                    if (retest_why != null) {
                        AvoWhy = retest_why;
                    }
                }
            }).DontWait();
        }

        /// <summary>
        /// Updates the last inspection properties if the <see cref="_component"/> is found.
        /// </summary>
        private void UpdateLastInspection() {
            // Placeholders are set first so that, when the component has no AVO history or a
            // lookup below throws, the texts do not keep a previous component's values.
            PreviousAvoInspectionType = "--";
            PreviousAvoResult = "--";
            PreviousAvoWhy = "--";

            try {
                // The newest AVO inspection is chosen by TimeStamp, not by the order of the list.
                var inspection = Component.AVOInspections.OrderByDescending(i => i.TimeStamp).FirstOrDefault();
                if (inspection != null) {
                    // A Guid.Empty type or reason shows as "--" and avoids a lookup by an empty
                    // id.
                    PreviousAvoInspectionType = inspection.TypeId != Guid.Empty
                        ? _databaseProvider.GetMobileDatabase().Lookups.Get(inspection.TypeId).DisplayValue
                        : "--";
                    PreviousAvoResult = inspection.Pass ? "Pass" : "Fail";
                    PreviousAvoWhy = inspection.WhyId != Guid.Empty
                        ? _databaseProvider.GetMobileDatabase().Lookups.Get(inspection.WhyId).DisplayValue
                        : "--";
                    AVOLastInspectionBarcodeScanned = inspection.BarcodeScanned;
                    // Any AVO history marks the component as already inspected and drops the
                    // scheduled reason. The reason text then reads "already inspected" until the
                    // next load or a retest sets AvoWhy again.
                    _avoAlreadyInspected = true;
                    AvoWhy = null;
                }

                else {
                    // With no history the placeholders are reset and the flag cleared. The
                    // self-assignment below then refreshes the reason and header texts that depend
                    // on the flag.
                    AVOLastInspectionBarcodeScanned = false;
                    PreviousAvoInspectionType = "--";
                    PreviousAvoResult = "--";
                    PreviousAvoWhy = "--";
                    _avoAlreadyInspected = false;
                    AvoWhy = AvoWhy; // raises the texts for the flag just set
                }
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        #endregion // Avo Inspection

        #region Component Details Menu

        /// <summary>
        /// Skipped when no component is loaded. Leak images are read first because
        /// GetContextMenuItems needs them to decide on the leak images entry. OnNavigatedToAsync
        /// calls this on the main thread after the inspections are loaded.
        /// </summary>
        private void SetContextMenu() {
            if (Component == null)
                return;

            _leakImages = _databaseProvider.GetMobileDatabase().LeakImages.GetForComponent(Component.ComponentId);
            _eventAggregator.GetEvent<SetContextMenuEvent>().Publish(GetContextMenuItems());
        }

        /// <summary>
        /// Publishing null clears the shared menu when the page is left. Dropping the images also
        /// releases the list captured for this component.
        /// </summary>
        private void ClearContextMenu() {
            _leakImages = null;
            _eventAggregator.GetEvent<SetContextMenuEvent>().Publish(null);
        }

        /// <summary>
        /// Entries are built in a fixed order. The two add entries come first and need a suggester
        /// or approver. Record deviation is always present. The other entries depend on a setting,
        /// on leak data, on a tour path document, on enabled controllers, on the database
        /// generation policy, on the component being new and on leak images existing.
        /// </summary>
        private List<MenuItem> GetContextMenuItems() {
            List<MenuItem> menuItems = new List<MenuItem>();

            // Copy to add appears only for a tech who is a suggester or approver. AddFromScratch
            // checks the same roles again when it runs.
            if (_freedomContext.CurrentTech != null) {
                if (_freedomContext.CurrentTech.IsSuggester || _freedomContext.CurrentTech.IsApprover) {
                    menuItems.Add(new MenuItem() {
                        Title = AppResources.CopyToAdd,
                        Command = new DelegateCommand(CopyToAdd)
                    });
                }
            }

            if (_freedomContext.CurrentTech != null) {
                if (_freedomContext.CurrentTech.IsSuggester || _freedomContext.CurrentTech.IsApprover) {
                    menuItems.Add(new MenuItem() {
                        Title = AppResources.AddFromScratch,
                        Command = new DelegateCommand(AddFromScratch)
                    });
                }
            }

            menuItems.Add(new MenuItem() {
                Title = AppResources.RecordDeviation,
                Command = new DelegateCommand(RecordDeviation)
            });

            // Attempt repair appears only when the CMM SimpleMaintenanceEnabled setting is true.
            if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "SimpleMaintenanceEnabled")) {
                menuItems.Add(new MenuItem() {
                    Title = AppResources.AttemptRepair,
                    Command = new DelegateCommand(AttemptRepair)
                });
            }

            // Leak details appear when the component has a leak work order or at least one leak
            // comment.
            if (!string.IsNullOrEmpty(Component.LeakWorkOrder) || Component.LeakComments.Any()) {
                menuItems.Add(new MenuItem() {
                    Title = AppResources.LeakDetails,
                    Command = new DelegateCommand(LeakDetails)
                });
            }

            // Tour path appears only when the component refers to a tour path document, that is, a
            // non-empty id.
            if (Component.OGITourPathDocumentId != Guid.Empty) {
                menuItems.Add(new MenuItem() {
                    Title = AppResources.TourPath,
                    Command = new DelegateCommand(TourPath)
                });
            }

            // Add any components enabled by controllers
            menuItems.AddRange(_componentMenuItemControllers
                .Where(c => c.IsEnabled)
                .OrderBy(c => c.Priority)
                .Select(c => new MenuItem() {Title = c.MenuLabel, Command = new DelegateCommand(() => c.PerformAction(Component))}));

            // Searching untoured tags is offered unless the Freedom DatabaseGenerationPolicy
            // setting is "none", compared without regard to case, so "None" also hides it.
            if (!string.Equals(
                _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("Freedom",
                    "DatabaseGenerationPolicy"), "none", StringComparison.InvariantCultureIgnoreCase)) {
                menuItems.Add(new MenuItem() { 
                    Title = AppResources.SearchUnTouredTags,
                    Command = new DelegateCommand(SearchUntouredTags)
                });
            }

            // Deleting a component from the menu is offered only for components created on the
            // device.
            if (Component.IsNew) {
                menuItems.Add(new MenuItem() {
                    Title = AppResources.DeleteNewCompoent,
                    Command = new DelegateCommand(DeleteNewComponent)
                });
            }

            // _leakImages was loaded by SetContextMenu just before this method runs.
            if (_leakImages.Any()) {
                menuItems.Add(new MenuItem() { 
                    Title = AppResources.LeakImages,
                    Command = new DelegateCommand(ShowLeakImages)
                });
            }

            return menuItems;
        }

        private void ShowLeakImages() {
            try {
                Log.Info("ShowLeakImages selected from the context menu");
                // The dialog receives the list loaded when the menu was built. Images added later
                // appear only after the menu is rebuilt on the next load.
                _dialogService.ShowDialog("LeakImageDialog", new DialogParameters() {
                    { "LeakImages", _leakImages }
                });
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        /// <summary>
        /// Waits half a second before navigating to the search page. Failures are logged and shown
        /// rather than thrown out of the async void handler.
        /// </summary>
        private async void SearchUntouredTags() {
            try {
                Log.Info("SearchUntouredTags selected from the context menu");
                await Task.Delay(500);
                await Navigate("SearchPage");
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        private void TourPath() {
            try {
                Log.Info("TourPath selected from the context menu");
                // Reads the tour path document by id and shows its raw bytes in the image dialog.
                // A missing document or a failed load ends in the catch below.
                Guid documentId = _component.OGITourPathDocumentId;

                Document doc = _databaseProvider.GetMobileDatabase().Documents.Get(documentId);

                _dialogService.ShowDialog("ImageDialog", new DialogParameters() {
                    { "Image", doc.contentBytes }
                });
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        private void LeakDetails() {
            try {
                Log.Info("LeakDetails selected from the context menu");
                // The body is built from the work order line and the comments block. Either part
                // is left out when its data is absent.
                string body = string.Empty;

                if (!string.IsNullOrEmpty(Component.LeakWorkOrder)) {
                    body = $"{AppResources.WorkOrder}: {Component.LeakWorkOrder}";
                }

                if (Component.LeakComments != null && Component.LeakComments.Any()) {
                    var comments = Component.LeakComments;
                    comments.Reverse();
                    body = $"{body}\n\n{AppResources.Comments}:\n{string.Join("\n", comments)}";
                }

                _dialogService.ShowOk(AppResources.LeakDetails, body);
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        /// <summary>
        /// A non-failing retest result decides which retest to set up. If the component's latest
        /// AVO is newer than its latest M21 sample start, or it has no M21, AvoWhy becomes
        /// AvoRetest and the user records it with Pass or Fail. Otherwise M21Why becomes ReT and a
        /// retest monitor starts.
        /// </summary>
        private async void AttemptRepair() {
            try {
                Log.Info("AttemptRepair selected from the context menu");
                var result = await _attemptController.PerformAttempt(Component);

                if (!result.Fail && result.Retest) {
                    // it's a retest
                    if (Component.LastAvoInspection != null && (Component.LastM21Inspection == null ||
                                                                Component.LastAvoInspection.TimeStamp >
                                                                Component.LastM21Inspection.SampleStartTime)) {
                        // AVO may be required
                        var retest_why = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.AvoWhy)).FirstOrDefault(w => w.SysCode == "AvoRetest");
                        if (retest_why != null) {
                            AvoWhy = retest_why;
                        }
                    }
                    else {
                        var retest_why = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.M21Why)).FirstOrDefault(w => w.SysCode == "ReT");
                        if (retest_why != null) {
                            M21Why = retest_why;
                        }
                        // The monitor starts on the thread pool with isRetest true. This skips the
                        // one-minute wait after the previous M21.
                        Task.Run(() => {
                            // set to the monitoring why, m21 needed
                            ExecuteMonitorCommand(true);
                        }).DontWait();
                    }
                }
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        /// <summary>
        /// Asks for deviation text in the text entry dialog. A cancelled dialog or empty text
        /// stores nothing. The stored record has only id, time, tech and text and is not linked to
        /// the current component.
        /// </summary>
        private async void RecordDeviation() {
            try {
                Log.Info("RecordDeviation selected from the context menu");
                IDialogResult result =
                    await _dialogService.ShowDialogAsync("TextEntryDialog",
                        new DialogParameters {
                            {
                                NavigationParameters.TextEntryDialogPackage.Key,
                                new NavigationParameters.TextEntryDialogPackage() {
                                    Title = AppResources.OGIDeviation,
                                    Placeholder = AppResources.WhatIsTheDeviation
                                }
                            }
                        });

                var data =
                    result?.Parameters?.GetValue<NavigationParameters.TextEntryDialogPackage>(NavigationParameters
                        .TextEntryDialogPackage.Key);

                if (string.IsNullOrEmpty(data?.Text)) {
                    return;
                }

                var deviation = new OGIDeviation() {
                    Id = Guid.NewGuid(),
                    Timestamp = DateTime.UtcNow,
                    TechId = _freedomContext.CurrentTech.Id,
                    DeviationText = data.Text
                };

                await _databaseProvider.GetMobileDatabase().OgiDeviations.InsertOrUpdateAsync(deviation);
                _toastService.Toast(AppResources.DeviationRecorded);
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        /// <summary>
        /// The user chooses an active why: not deleted, non-empty id, ordered by rank, shown by
        /// Description. The copy controller then creates the copy. A cancelled choice or a null
        /// copy leaves the tour unchanged.
        /// </summary>
        private async void CopyToAdd() {
            try {
                var activeWhyReasons = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy)).ToList();
                var activeReasons = activeWhyReasons.Where(a => !a.IsDeleted && a.Id != Guid.Empty).OrderByRank().ToList();
                var reasonDescription = await _dialogService.ShowChoiceAsync(AppResources.WhyAreYouAddingThisComponent, "",
                    activeReasons.Select(r => r.Description).ToList(), true);

                var selectedActiveWhy = activeReasons.FirstOrDefault(r => r.Description == reasonDescription);

                if (selectedActiveWhy == null) {
                    return;
                }

                var copy = await _copyComponentController.CopyToAdd(Component, selectedActiveWhy);

                if (copy == null)
                    return;

                // The copy is placed right after the current component in the tour list. For
                // example, [A, B, C] with B current becomes [A, B, copy, C]. If B were last, the
                // copy would simply be appended.
                if (_componentTourPackage.ComponentIds.Last() == Component.ComponentId)
                    _componentTourPackage.ComponentIds.Add(copy.ComponentId);
                else
                    _componentTourPackage.ComponentIds.Insert(
                        _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) + 1, copy.ComponentId);
                // The copy becomes the current component. The BrandNewComponent key makes the
                // reload open it in edit mode with IsBrandNew set.
                _componentTourPackage.CurrentComponentId = copy.ComponentId;

                var navParams = new Prism.Navigation.NavigationParameters() {
                    { NavigationParameters.ComponentTourPackage.Key, _componentTourPackage },
                    { "BrandNewComponent", true }
                };

                OnNavigatedTo(navParams);
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        private async void AddFromScratch() {
            try {
                Log.Info("AddFromScratch selected from the context menu");
                // The role is checked again here as well as when the menu is built, so the action
                // refuses a tech without the suggester or approver role.
                if (_freedomContext.CurrentTech == null || (!_freedomContext.CurrentTech.IsApprover && !_freedomContext.CurrentTech.IsSuggester)) {
                    _dialogService.ShowOk(AppResources.NotAuthorized, AppResources.YouMustBeASuggesterOrApproverToAddnewComponents);
                    return;
                }

                var active_why_reasons = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy)).ToList();
                // Reasons are filtered on DisplayValue, which must be non-blank and not "<None>",
                // but shown and matched by Description. First below throws if the chosen
                // description cannot be found again.
                var active_reasons = active_why_reasons.Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && l.DisplayValue != "<None>").Select(l => l.Description).ToList();

                string result = await _dialogService.ShowChoiceAsync(AppResources.SelectAnActiveWhy, AppResources.SelectAReasonWhy, active_reasons, true);

                if (string.IsNullOrWhiteSpace(result))
                    return;

                var selectedActiveWhy = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy)).First(l => l.Description == result);

                var l_units = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit)).ToList();

                // Location units are offered by DisplayValue, skipping blank, deleted and "<None>"
                // entries. The chosen text is mapped back to an id with First.
                var lunits = l_units.Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && !l.IsDeleted && l.DisplayValue != "<None>")
                    .Select(l => l.DisplayValue).ToList();

                result = await _dialogService.ShowChoiceAsync(AppResources.SelectALunit, AppResources.SelectALunitForTheNew, lunits, true);


                if (string.IsNullOrWhiteSpace(result))
                    return;

                Guid unitId = l_units.First(l => l.DisplayValue == result).Id;

                var profiles = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.Profile);
                // The new component always starts in the profile whose SysCode is "Act". First
                // throws if the Profile picklist has no such entry.
                var activeProfile = profiles.First(l => l.SysCode == "Act");

                // Create a new component
                var component = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);
                if (component == null) {
                    return;
                }

                component.IsNew = true;
                // The factory's component must already hold ComponentProfile, LocationUnit,
                // Latitude, Longitude and Tag entries, because these are written through the
                // indexer. The three profile-change entries below are added first when absent.
                component.ComponentProperties["ComponentProfile"].Value = activeProfile.Id.ToString();
                component.ComponentProperties["LocationUnit"].Value = unitId.ToString();

                // Without an enabled location service and a last fix, both stay "0.00000000",
                // which the inspection paths treat as no position. ToString uses the invariant
                // culture, so the decimal separator is a dot as in the default.
                string latitude = "0.00000000";
                string longitude = "0.00000000";

                // Coordinates come from the last known fix only when the location service is
                // enabled. Convert.ToDecimal then ToString with the invariant culture gives plain
                // dot-separated digits.
                if (_locationService.IsEnabled && _locationService.LastLocation!=null)
                {
                    latitude = Convert.ToDecimal(_locationService.LastLocation.Latitude).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    longitude = Convert.ToDecimal(_locationService.LastLocation.Longitude).ToString(System.Globalization.CultureInfo.InvariantCulture);

                }

                component.ComponentProperties["Latitude"].Value = latitude;
                component.ComponentProperties["Longitude"].Value = longitude;

                IsLoading = true;

                // The missing property records use the component id as their Id and get a new
                // PropertyId, so the writes that follow always find their keys.
                if (!component.ComponentProperties.ContainsKey("ProfileChangeReasonId"))
                    component.ComponentProperties.Add("ProfileChangeReasonId",
                        new ComponentProperty() {
                            PropertyId = Guid.NewGuid(),
                            Id = component.ComponentId,
                            Name = "ProfileChangeReasonId",
                            Type = "Guid"
                        });

                if (!component.ComponentProperties.ContainsKey("ComponentProfileChangeEffectiveDate"))
                    component.ComponentProperties.Add("ComponentProfileChangeEffectiveDate",
                        new ComponentProperty() {
                            PropertyId = Guid.NewGuid(),
                            Id = component.ComponentId,
                            Name = "ComponentProfileChangeEffectiveDate",
                            Type = "DateTime"
                        });

                if (!component.ComponentProperties.ContainsKey("ComponentProfileStartDate"))
                    component.ComponentProperties.Add("ComponentProfileStartDate",
                        new ComponentProperty() {
                            PropertyId = Guid.NewGuid(),
                            Id = component.ComponentId,
                            Name = "ComponentProfileStartDate",
                            Type = "DateTime"
                        });

                // The profile dates are both set to now in UTC. The reason is stored as both Value
                // and OriginalValue.
                component.ComponentProperties["ComponentProfileChangeEffectiveDate"].Value =
                    DateTime.UtcNow.ToDateTimeString();
                component.ComponentProperties["ComponentProfileStartDate"].Value = DateTime.UtcNow.ToDateTimeString();
                component.ComponentProperties["ProfileChangeReasonId"].Value = selectedActiveWhy.Id.ToString();
                component.ComponentProperties["ProfileChangeReasonId"].OriginalValue = selectedActiveWhy.Id.ToString();

                // The factory's tag is made unique within the location unit. An "x" is appended,
                // always at least once, until no component in the same LocationUnit has that exact
                // tag, ignoring case. For example, if "T1x" already exists in this unit, the tag
                // becomes "T1xx".
                string newTag = component.ComponentProperties["Tag"].Value;
                SearchCriteria[] criteria = new SearchCriteria[] {
                    new SearchCriteria() {
                        CaseInsensitive = true,
                        MatchType = MatchType.Exact,
                        Property = "Tag"
                    }
                };

                do {
                    newTag = $"{newTag}x";

                    criteria[0].Value = newTag;

                    var tempComponents = await _databaseProvider.GetMobileDatabase().Components.SearchAsync(
                        SearchScopes.Component, criteria);

                    // Only a match in the same LocationUnit forces another "x". The same tag in a
                    // different unit is accepted.
                    if (!tempComponents.Any(m => m.GetGuidProperty("LocationUnit") == component.GetGuidProperty("LocationUnit")))
                        break;
                } while (true);

                // Value and OriginalValue are set together, so the generated tag is not treated as
                // an edit of the tag.
                component.ComponentProperties["Tag"].Value = newTag;
                component.ComponentProperties["Tag"].OriginalValue = newTag;

                if (component == null)
                    return;

                await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(component);

                // Add new component to tour
                // Find the correct tour
                var tours = await _databaseProvider.GetMobileDatabase().Tours.GetByComponentIdAsync(Component.ComponentId);
                List<Guid> tourIds = tours.Select(t => t.TourId).ToList();

                if (tourIds == null)
                    tourIds = new List<Guid>();

                var componentTour = await _databaseProvider.GetMobileDatabase().Tours.GetNewComponentTourAsync();

                if (!tourIds.Contains(componentTour.Id))
                    tourIds.Add(componentTour.Id);

                if (tourIds.Any()) {
                    // Add the component to the tour, if it's not already in the tour
                    List<ComponentTourMap> tourMappings = tourIds.Select(t => new ComponentTourMap() {
                        TourId = t,
                        ComponentId = component.ComponentId,
                        Id = Guid.NewGuid()
                    }).ToList();

                    await _databaseProvider.GetMobileDatabase().Tours.InsertAllAsync(tourMappings);

                    var inspectionWhys = tourMappings.Select(t => (t.ComponentId, t.TourId));
                    // An inspection why is added for each (component, tour) pair of the mappings
                    // just inserted.
                    await _databaseProvider.GetMobileDatabase().InspectionWhys.AddNewInspectionWhysAsync(inspectionWhys);
                }

                // As in CopyToAdd, the new component goes directly after the current one, becomes
                // current, and is reloaded in edit mode.
                if (_componentTourPackage.ComponentIds.Last() == Component.ComponentId)
                    _componentTourPackage.ComponentIds.Add(component.ComponentId);
                else
                    _componentTourPackage.ComponentIds.Insert(
                        _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) + 1, component.ComponentId);
                _componentTourPackage.CurrentComponentId = component.ComponentId;
                var navParams = new Prism.Navigation.NavigationParameters() {
                    { NavigationParameters.ComponentTourPackage.Key, _componentTourPackage },
                    { "BrandNewComponent", true }
                };

                OnNavigatedTo(navParams);
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        /// <summary>
        /// Needs explicit confirmation. The OGI metadata of each AVO inspection is deleted by
        /// inspection id before the component itself is deleted.
        /// </summary>
        private async void DeleteNewComponent() {
            try {
                Log.Info("DeleteNewComponent selected from the context menu");
                if (await _dialogService.ShowYesNoAsync(AppResources.AreYouReallySureQ, $"{AppResources.DeletingAComponentCannotBeUndone}\n{AppResources.AreYouReallySureYouWantToDoThisQ}") == DialogResult.No)
                    return;

                // Delete any inspection data for this component, since it's a new component there's no instruments or external inspections
                foreach (var insp in Component.AVOInspections) {
                    await _databaseProvider.GetMobileDatabase().OgiMeta.DeleteAsync(insp.Id);
                }

                await _databaseProvider.GetMobileDatabase().Components.DeleteAsync((Component) Component);

                // The neighbour is found in the list before removal. For example, deleting B from
                // [A, B, C] makes A current and leaves [A, C]. Without a previous entry the next
                // one is used. With neither, the page goes home after a short delay.
                if (HasPrevious) {
                    var nav = new Prism.Navigation.NavigationParameters();
                    _componentTourPackage.CurrentComponentId = _componentTourPackage.ComponentIds[_componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) - 1];
                    _componentTourPackage.ComponentIds.Remove(Component.ComponentId);
                    nav.Add(ComponentTourPackage.Key, _componentTourPackage);
                    OnNavigatedTo(nav);
                }

                else if (HasNext) {
                    var nav = new Prism.Navigation.NavigationParameters();
                    _componentTourPackage.CurrentComponentId = _componentTourPackage.ComponentIds[_componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) + 1];
                    _componentTourPackage.ComponentIds.Remove(Component.ComponentId);
                    nav.Add(ComponentTourPackage.Key, _componentTourPackage);
                    OnNavigatedTo(nav);
                }

                else {
                    await Task.Delay(500);
                    await Navigate("NavigationPage/HomePage");
                }
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }

        #endregion //Component Details Menu
        #region Properties

        /// <summary>
        /// _sync and _isMonitoring are shared by PerformAvo and ExecuteMonitorCommand. The flag is
        /// set only under the lock and cleared in each flow's finally.
        /// </summary>
        private object _sync = new object();
        private bool _isMonitoring;

        #region Core Properties
        private bool _isEdit;
        private bool _isBrandNew;
        /// <summary>
        /// Bound by the view. OnNavigatedToAsync sets it to null and back to force a rebind when
        /// the same component is loaded again.
        /// </summary>
        public IComponent Component {
            get => _component;
            set => SetProperty(ref _component, value);
        }
        public bool IsEdit {
            get => _isEdit;
            set => SetProperty(ref _isEdit, value);
        }
        public bool IsBrandNew {
            get => _isBrandNew;
            set => SetProperty(ref _isBrandNew, value);
        }
        /// <summary>
        /// Has no backing field and reads through Component. Every place that swaps the component
        /// or toggles edit raises it by hand.
        /// </summary>
        public string Tag {
            get => Component?.Tag;
        }
        #endregion
        #region Previous/Next
        private string _status;
        private bool _hasPrevious;
        private bool _hasNext;
        /// <summary>
        /// Position text such as "3 / 5" followed by the Tags resource, computed on each load from
        /// the current id's index in the tour list.
        /// </summary>
        public string Status {
            get => _status;
            set => SetProperty(ref _status, value);
        }
        /// <summary>
        /// PreviousCommand and NextCommand observe HasPrevious and HasNext, so setting these
        /// re-evaluates whether the buttons are enabled.
        /// </summary>
        public bool HasPrevious {
            get => _hasPrevious;
            set => SetProperty(ref _hasPrevious, value);
        }
        public bool HasNext {
            get => _hasNext;
            set => SetProperty(ref _hasNext, value);
        }
        #endregion
        private bool _isLoading;
        public bool IsLoading {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        /// <summary>
        /// The tour package shared by all navigation in this page. Commands change
        /// CurrentComponentId and ComponentIds in place and pass the same object back through
        /// OnNavigatedTo, so the changes carry over from one load to the next.
        /// </summary>
        private ComponentTourPackage _componentTourPackage;
        /// <summary>
        /// Set when a scan matches the current tag, and recomputed on each load from the context's
        /// last scanned tag.
        /// </summary>
        private bool _isBarcodeScanned;
        public bool IsBarcodeScanned {
            get => _isBarcodeScanned;
            set => SetProperty(ref _isBarcodeScanned, value);
        }
        private bool _canEdit;
        /// <summary>
        /// The three Started flags are reset and then set from navigation parameter keys on each
        /// load. MainPageNavigate and the discard command use them to choose where to go when
        /// leaving.
        /// </summary>
        private bool _startedFromSearch;
        private bool _startedFromTourDetails;
        private bool _startedFromMainPage;
        private bool _hasDorOrLeak;
        private string _dorLeakMessage;
        public bool CanEdit {
            get => _canEdit;
            set => SetProperty(ref _canEdit, value);
        }
        public bool StartedFromSearch
        {
            get => _startedFromSearch;
            set => SetProperty(ref _startedFromSearch, value);
        }

        public bool StartedFromTourDetails
        {
            get => _startedFromTourDetails;
            set => SetProperty(ref _startedFromTourDetails, value);
        }
        public bool StartedFromMainPage
        {
            get => _startedFromMainPage;
            set => SetProperty(ref _startedFromMainPage, value);
        }

        /// <summary>
        /// Has there ever been a Dor or Leak on this component.
        /// </summary>
        public bool HasDorOrLeak {
            get => _hasDorOrLeak;
            set {
                SetProperty(ref _hasDorOrLeak, value);
                RaisePropertyChanged(nameof(HasDorOrLeak));
            }
        }

        /// <summary>
        /// The GUI message describing the previous DOR or Leak state of the current component
        /// </summary>
        public string DorLeakMessage {
            get => _dorLeakMessage;
            set {
                SetProperty(ref _dorLeakMessage, value);
                RaisePropertyChanged(nameof(DorLeakMessage));
            }
        }

        /// <summary>
        /// True when the app is in buddy mode.  This changes how the AVO and M21 inspections are performed and displayed.
        /// </summary>
        public bool IsBuddyMode {
            get;
            set;
        }

        /// <summary>
        /// This list enables updates when the ViewModel is reused.
        /// </summary>
        public List<ComponentListItemViewModel> Components {
            get => _components;
            protected set => SetProperty(ref _components, value);
        }
        #endregion

        #region Commands

        public DelegateCommand PreviousCommand { get; }
        public DelegateCommand NextCommand { get; }
        public DelegateCommand EditCommand { get; }
        public DelegateCommand BarcodeCommand { get; }
        public DelegateCommand DeleteNewComponentCommand { get; }
        /// <summary>
        /// Each token is non-null only while subscribed. The null checks in OnNavigatedToAsync stop
        /// repeated loads from stacking handlers, and OnNavigatedFrom unsubscribes and clears them.
        /// </summary>
        private Prism.Events.SubscriptionToken _backgroundPpmSetEventSubscriptionToken;
        private Prism.Events.SubscriptionToken _requestM21MonitorSubscriptionToken;
        private Prism.Events.SubscriptionToken _inspectionRemovedSubscriptionToken;
        private List<ComponentListItemViewModel> _components;
        private IComponent _component;
        #endregion
        #region Constructor

        /// <summary>
        /// Supplies the extra context menu entries. Each controller's IsEnabled and Priority are
        /// read every time the menu is built.
        /// </summary>
        IEnumerable<IComponentMenuItemController> _componentMenuItemControllers;
        private readonly IBarcodeService _barcodeService;
        private readonly AttemptController _attemptController;
        private readonly ComponentFactory _componentFactory;
        private readonly ILocationService _locationService;
        private readonly IDatabaseProvider _databaseProvider;

        public ComponentDetailsPageViewModel(INavigationService navigationService, ILoggingService loggingService,
            IDialogService dialogService, IDeviceManagerService deviceManagerService, IToastService toastService,
            FreedomContext freedomContext, IEnumerable<IPostInspectionController> postInspectionControllers,
            IEventAggregator eventAggregator, IConnectionManager connectionManager,
            SetBackgroundPpmController setBackgroundPpmController,
            IEnumerable<IComponentMenuItemController> componentMenuItemControllers,
            IEnumerable<IPreInspectionController> preInspectionControllers,
            CopyComponentController copyComponentController,
            IBarcodeService barcodeService,
            AttemptController attemptController,
            ComponentFactory componentFactory,
            ILocationService locationService,
            IDatabaseProvider databaseProvider) : base(navigationService, loggingService) {
            #region Dependency Injection
            // Every dependency is stored as it is passed in. Nothing is loaded from the database
            // until the first navigation.
            _dialogService = dialogService;
            _deviceManagerService = deviceManagerService;
            _toastService = toastService;
            _freedomContext = freedomContext;
            _postInspectionControllers = postInspectionControllers;
            _eventAggregator = eventAggregator;
            _connectionManager = connectionManager;
            _setBackgroundPpmController = setBackgroundPpmController;
            _componentMenuItemControllers = componentMenuItemControllers;
            _preInspectionControllers = preInspectionControllers;
            _copyComponentController = copyComponentController;
            _barcodeService = barcodeService;
            _attemptController = attemptController;
            _componentFactory = componentFactory;
            _locationService = locationService;
            _databaseProvider = databaseProvider;

            #endregion
            // Previous and Next can execute only when a neighbour exists. ObservesProperty
            // re-queries CanExecute when those flags change.
            PreviousCommand = new DelegateCommand(ExecutePreviousCommand, ()=>HasPrevious).ObservesProperty(()=>HasPrevious);
            NextCommand = new DelegateCommand(ExecuteNextCommand, () => HasNext).ObservesProperty(() => HasNext);
            EditCommand = new DelegateCommand(ExecuteEditCommand);
            // A lambda is needed because ExecuteMonitorCommand has an optional argument. Taps
            // always pass false, so the one-minute wait between M21 inspections applies.
            MonitorCommand = new DelegateCommand(() => ExecuteMonitorCommand(), () => MonitoringEnabled).ObservesProperty(() => MonitoringEnabled);
            // The background command is disabled whenever BackgroundDisabled is set, for example
            // for components that do not need a background under the "Only NDE or CVS" option.
            BackgroundCommand = new DelegateCommand(ExecuteBackgroundCommand, () => !BackgroundDisabled).ObservesProperty(() => BackgroundDisabled);
            PassCommand = new DelegateCommand(ExecutePassCommand);
            FailCommand = new DelegateCommand(ExecuteFailCommand);
            DeleteNewComponentCommand = new DelegateCommand(ExecuteDeleteNewComponentCommand);
            BarcodeCommand = new DelegateCommand(ExecuteBarcodeCommand);
        }

        /// <summary>
        /// A blank or cancelled scan does nothing. A tag equal to the current one, compared with
        /// the invariant culture and ignoring case, only marks the barcode as scanned. Any other
        /// tag jumps to the matching component.
        /// </summary>
        private async void ExecuteBarcodeCommand() {
            string tag = await _barcodeService.ScanBarcode();
            // Try to find the matching component

            if (string.IsNullOrWhiteSpace(tag)) {
                return;
            }

            if (string.Equals(Component.Tag, tag, StringComparison.InvariantCultureIgnoreCase)) {
                IsBarcodeScanned = true;
            }
            else {
                var components =
                    await _databaseProvider.GetMobileDatabase().Components.GetByTagAsync(tag);

                // No component has the scanned tag, so the user is told and the page stays on the
                // current component.
                if (!components.Any()) {
                    _dialogService.ShowOk(AppResources.BarcodeDoesNotMatch, string.Format(AppResources.ScannedBarcodeDoesNotMatch, tag));
                    return;
                }

                IComponent targetComponent = null;
                // With several matches, one inside the current tour is preferred. Otherwise
                // exactly one match in the current LocationUnit is accepted, and Take(2) is enough
                // to tell one from many. Anything else is reported as ambiguous.
                if (components.Count() == 1) {
                    targetComponent = components.First();
                }
                else {
                    // Find the component in this tour, if it's there
                    var component = components.FirstOrDefault(t => _componentTourPackage.ComponentIds.Contains(t.ComponentId));
                    if (component != null) {
                        targetComponent = component;
                    }
                    else {
                        // Does this component have the same LUnit as the current component?  That's our next best one
                        var sameUnit = components.Where(t =>
                            t.GetGuidProperty("LocationUnit") == Component.GetGuidProperty("LocationUnit")).Take(2).ToList();
                        component = sameUnit.Count == 1 ? sameUnit[0] : null;

                        if (component != null) {
                            targetComponent = component;
                        }
                        else {
                            _dialogService.ShowOk(AppResources.BarcodeMatchMultiple, AppResources.ScannedBarcodeMatchesMultiple);
                            return;
                        }
                    }
                }

                if (targetComponent!=null) {
                    // A component inside the tour just becomes current. One outside it gets a
                    // single-item package with null TourIds, which makes
                    // GoToNextUnmonitoredComponent do nothing for it.
                    if (_componentTourPackage.ComponentIds.Contains(targetComponent.ComponentId)) {
                        _componentTourPackage.CurrentComponentId = targetComponent.ComponentId;
                        var parmameters = new Prism.Navigation.NavigationParameters {
                            {ComponentTourPackage.Key, _componentTourPackage}
                        };
                        OnNavigatedTo(parmameters);
                    }
                    else {
                        // Create a new component tour just for this one
                        var parmameters = new Prism.Navigation.NavigationParameters {
                            {
                                ComponentTourPackage.Key, new ComponentTourPackage() {
                                    CurrentComponentId = targetComponent.ComponentId,
                                    ComponentIds = new List<Guid>() { targetComponent.ComponentId },
                                    TourIds = null
                                }
                            }
                        };

                        OnNavigatedTo(parmameters);
                    }
                }
            }
        }

        /// <summary>
        /// Leaving edit mode needs IsComponentDone to pass; otherwise the tap is ignored. If the
        /// page is the root of the navigation path, finishing the edit also navigates to tour
        /// selection and clears popups. Entering edit mode is always allowed.
        /// </summary>
        private void ExecuteEditCommand() {
            if (IsEdit) {
                if (IsComponentDone()) {
                    IsBrandNew = false;
                    IsEdit = !IsEdit;
                    RaisePropertyChanged(nameof(Tag));
                    if (NavigationService.GetNavigationUriPath().Equals("/ComponentDetailsPage")) {
                        Navigate("MenuPage/NavigationPage/HomePage/TourSelectionPage").DontWait();
                        Task.Delay(500);
                        NavigationService.ClearPopupStackAsync();
                    }
                }

            }
            else {
                IsBrandNew = false;
                IsEdit = !IsEdit;
                RaisePropertyChanged(nameof(Tag));
            }
        }

        /// <summary>
        /// Runs only when the component is complete. The switch happens on the thread pool, taking
        /// the entry after the current component's index. HasNext keeps the command disabled on the
        /// last entry.
        /// </summary>
        private void ExecuteNextCommand() {
            if (IsComponentDone()) {
                Task.Run(() => {
                    try {
                        if (IsEdit) {
                            IsEdit = false;
                        }

                        var parameters = new Prism.Navigation.NavigationParameters();
                        _componentTourPackage.CurrentComponentId = _componentTourPackage.ComponentIds[
                            _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) + 1];
                        parameters.Add(ComponentTourPackage.Key, _componentTourPackage);
                        OnNavigatedTo(parameters);
                    }
                    catch (Exception e) {
                        Log.Error(e);
                        _dialogService.ShowUnexpectedException(e);
                    }
                });
            }
        }

        /// <summary>
        /// After a passing inspection this jumps to the next component whose tour is not complete.
        /// The search starts one place past the current component, wraps to the start, and skips
        /// packages without tour ids.
        /// </summary>
        private void GoToNextUnmonitoredComponent() {
            if (IsComponentDone()) {
                Task.Run(() => {
                    try {
                        if (_componentTourPackage.TourIds == null)
                            return; // Not a tour we can do this on

                        // We want to start the search for the next component ON the next component
                        int idx = _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) + 1;

                        // Starting past the end wraps to 0. For example, with [A, B, C] and C
                        // current, the search begins at A.
                        if (idx >= _componentTourPackage.ComponentIds.Count)
                            idx = 0;

                        // We need to circularly search the list, so we perform a circular enumerable
                        Guid component = _componentTourPackage.ComponentIds.AsCircular(idx).FirstOrDefault(
                            componentId => !_databaseProvider.GetMobileDatabase().Components.IsTourComplete(componentId,
                                _componentTourPackage.TourIds));

                        // No match yields the default Guid, and a match equal to the current id
                        // means only this component is left. In both cases the page stays. For
                        // example, with [A, B, C], B current, and only A incomplete, A is chosen.
                        if (component != _componentTourPackage.CurrentComponentId && component != default) {

                            _componentTourPackage.CurrentComponentId = component;
                            var parameters = new Prism.Navigation.NavigationParameters();

                            parameters.Add(ComponentTourPackage.Key, _componentTourPackage);

                            OnNavigatedTo(parameters);
                        }
                    }
                    catch (Exception e) {
                        Log.Error(e);
                        _dialogService.ShowUnexpectedException(e);
                    }
                });
            }
        }

        /// <summary>
        /// The mirror of ExecuteNextCommand. It takes the entry before the current index and is
        /// disabled by HasPrevious on the first entry.
        /// </summary>
        private void ExecutePreviousCommand() {
            if (IsComponentDone()) {
                Task.Run(() => {
                    try {
                        if (IsEdit) {
                            IsEdit = false;
                        }

                        var parameters = new Prism.Navigation.NavigationParameters();
                        _componentTourPackage.CurrentComponentId = _componentTourPackage.ComponentIds[
                            _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) - 1];
                        parameters.Add(ComponentTourPackage.Key, _componentTourPackage);
                        OnNavigatedTo(parameters);
                    }
                    catch (Exception e) {
                        Log.Error(e);
                        _dialogService.ShowUnexpectedException(e);
                    }
                });
            }
        }

        /// <summary>
        /// Discards a brand-new component after confirmation. With two or more tour entries, the
        /// one before it becomes current. Otherwise the page goes back according to how it was
        /// opened: search, main page or tour details.
        /// </summary>
        private async void ExecuteDeleteNewComponentCommand() {
            try {
                bool moreThanOne = false;
                if (await _dialogService.ShowPositiveNegativeAsync(AppResources.AreYouSureDiscardComponent, AppResources.AreYouSureDiscardComponent, AppResources.YesDiscardIt, AppResources.No) == DialogResult.Negative)
                    return;

                IsBrandNew = false;
                IsEdit = false;

                // either we need to go back to the main tour
                await _databaseProvider.GetMobileDatabase().Components.DeleteAsync(_component as Component);

                var navParams = new Prism.Navigation.NavigationParameters();

                if (_componentTourPackage.ComponentIds.Count >= 2) {
                    _componentTourPackage.CurrentComponentId = _componentTourPackage.ComponentIds[_componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) - 1];
                    moreThanOne = true;
                }


                _componentTourPackage.ComponentIds.Remove(_component.ComponentId);

                if (moreThanOne) {
                    navParams.Add(ComponentTourPackage.Key, _componentTourPackage);
                    OnNavigatedTo(navParams);
                } else {
                    // nothing to go back to
                    if (StartedFromSearch) {
                        await NavigationService.ClearPopupStackAsync();
                        await NavigateBack();
                    }
                    if (StartedFromMainPage) {
                        MainThread.BeginInvokeOnMainThread(async () => {
                            await NavigationService.NavigateAsync("MenuPage/NavigationPage/HomePage");
                            await NavigationService.ClearPopupStackAsync();
                        });
                    }

                    if (StartedFromTourDetails) {
                        // they started from tour, so they have a package
                        await Navigate("TourSelectionPage");
                    }
                }
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
            

        }

        /// <summary>
        /// Used when leaving an unfinished new component. There is no confirmation. The neighbour
        /// index is clamped at 0, and AlreadyDeleted stops a second delete.
        /// </summary>
        private async void ForceDelete() {
            try {
                IsBrandNew = false;
                IsEdit = false;

                // either we need to go back to the main tour
                bool moreThanOne = false;
                await _databaseProvider.GetMobileDatabase().Components.DeleteAsync(_component as Component);

                var navParams = new Prism.Navigation.NavigationParameters();

                if (_componentTourPackage.ComponentIds.Count >= 2) {
                    var newId = _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) - 1;
                    if (newId < 0) {
                        newId = 0;
                    }
                    _componentTourPackage.CurrentComponentId = _componentTourPackage.ComponentIds[newId];
                    moreThanOne = true;
                }

                _componentTourPackage.ComponentIds.Remove(_component.ComponentId);
                AlreadyDeleted = true;

                if (moreThanOne) {
                    // Blocks until Component holds the new current component. The reload below
                    // then finds the same id and takes the rebind path instead of loading it
                    // again.
                    Task.Run(async () => {
                        try {
                            Component = await _databaseProvider.GetMobileDatabase().Components.GetAsync(_componentTourPackage.CurrentComponentId);
                        }
                        catch (Exception e) {
                            Log.Error(e);
                            _dialogService.ShowUnexpectedException(e);
                        }
                    }).Wait();
                    navParams.Add(ComponentTourPackage.Key, _componentTourPackage);
                    OnNavigatedTo(navParams);
                }
            }
            catch (Exception e) {
                Log.Error(e);
                _dialogService.ShowUnexpectedException(e);
            }
        }
        /// <summary>
        /// Reset to false on each load. OnNavigatedFrom and MainPageNavigate check it so that an
        /// unfinished new component is deleted only once.
        /// </summary>
        public bool AlreadyDeleted { get; set; }

        private string _selectedTab;
        private List<ComponentDefinitionProperty> _componentPropertyDefinitions;

        /// <summary>
        /// The circle buttons depend on the selected tab, so their visibility is raised with it.
        /// </summary>
        public string SelectedTab {
            get => _selectedTab;
            set {
                SetProperty(ref _selectedTab, value);
                RaisePropertyChanged(nameof(ShowCircleButtons));
            }
        }

        /// <summary>
        /// The circle buttons are hidden only on the tab whose title is the Navigation resource
        /// text.
        /// </summary>
        public bool ShowCircleButtons => SelectedTab != AppResources.Navigation;
        
        #endregion
        /// <summary>
        /// Returns a completed task at once while the loading runs on the thread pool, so callers
        /// cannot await the load. IsLoading stays true until the finally clears it, whether loading
        /// succeeded or failed.
        /// </summary>
        protected override Task OnNavigatedToAsync(INavigationParameters parameters) {
            IsLoading = true;
            Task.Run(async () => {
                try {
                    // IsComponentDone uses these definitions, so they are reloaded before any
                    // navigation command can check them.
                    _componentPropertyDefinitions = await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync();

                    AlreadyDeleted = false;

                    var settings = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetAllAsync("SymbioticMode");

                    // Buddy mode is on when any SymbioticMode setting holds "True", compared
                    // without regard to case.
                    IsBuddyMode = settings.Any(s =>
                        string.Equals(s.Value, Boolean.TrueString, StringComparison.InvariantCultureIgnoreCase));

                    // IsBuddyMode is an auto property with no notification, so the change is
                    // raised here. The AVO and M21 headers read it.
                    RaisePropertyChanged(nameof(IsBuddyMode));

                    // Editing is tied to the suggester role only, and CurrentTech must be set when
                    // this page loads.
                    CanEdit = _freedomContext.CurrentTech.IsSuggester;
                    // Reset on every load and set again below only when the DOR status record has
                    // Dor or Leak set.
                    HasDorOrLeak = false;

                    // A load without the package key keeps the previous package. The rest of the
                    // load runs only when some package is available.
                    if (parameters.ContainsKey(ComponentTourPackage.Key))
                        _componentTourPackage =
                            parameters[ComponentTourPackage.Key] as ComponentTourPackage;

                    if (_componentTourPackage != null) {
                        IsBrandNew = false;
                        StartedFromSearch = false;
                        StartedFromTourDetails = false;
                        StartedFromMainPage = false;
  
                        // BrandNewComponent opens edit mode for components just created by copy or
                        // add. StartedFromMainPage also opens edit mode.
                        if (parameters.ContainsKey("BrandNewComponent")) {
                            IsEdit = true;
                            IsBrandNew = true;
                        }

                        if (parameters.ContainsKey("StartedFromSearch")) {
                            StartedFromSearch = true;
                        }

                        if (parameters.ContainsKey("StartedFromTourDetails")) {
                            StartedFromTourDetails = true;
                        }
                        
                        if (parameters.ContainsKey("StartedFromMainPage")) {
                            IsEdit = true;
                            StartedFromMainPage = true;
                        }

                        // Loading the same component again does not re-read it. Setting Component
                        // to null, waiting briefly and restoring it on the UI thread makes the
                        // bound page rebuild.
                        if (Component != null && Component.ComponentId == _componentTourPackage.CurrentComponentId) {
                            // Same component, rebind it on the UI thread so the page refreshes
                            await MainThread.InvokeOnMainThreadAsync(async () => {
                                var component = Component;
                                Component = null;
                                await Task.Delay(100);
                                Component = component;
                            });
                        }
                        else if (_componentTourPackage.CurrentComponentId != default) {
                            Component = await _databaseProvider.GetMobileDatabase().Components.GetAsync(
                                _componentTourPackage.CurrentComponentId);
                        }

                        if (Component != null) {
                            var dorDetails = await _databaseProvider.GetMobileDatabase().DorStatus.GetAsync(Component.ComponentId);

                            if (dorDetails != null) {
                                if (dorDetails.Dor || dorDetails.Leak) {
                                    HasDorOrLeak = true;
                                    // Leak without Dor shows the open-leak text. Any Dor shows the
                                    // on-DOR text. For example, Dor and Leak both true gives the
                                    // DOR message.
                                    DorLeakMessage = !dorDetails.Dor && dorDetails.Leak ? AppResources.OpenLeak : AppResources.OnDOR;
                                }
                            } else {
                                DorLeakMessage = "";
                            }
                        }

                        RaisePropertyChanged(nameof(Tag));

                        // Position and neighbour flags come from the current id's index. For
                        // example, the third of five gives "3 / 5", with previous and next both
                        // available.
                        int idx = _componentTourPackage.ComponentIds.IndexOf(_componentTourPackage.CurrentComponentId);
                        Status =
                            $"{idx + 1} / {_componentTourPackage.ComponentIds.Count} {AppResources.Tags}";
                        HasPrevious = idx != 0;
                        HasNext = idx + 1 != _componentTourPackage.ComponentIds.Count;

                        if (_backgroundPpmSetEventSubscriptionToken == null)
                            _backgroundPpmSetEventSubscriptionToken = _eventAggregator.GetEvent<BackgroundPpmSetEvent>()
                                .Subscribe(ppm => {
                                    if (!BackgroundDisabled)
                                        Background = ppm.FormatPpm();
                                });

                        if(_requestM21MonitorSubscriptionToken == null) {
                            // Another part of the app can request an M21. The requested reason is
                            // applied first, then the normal monitor flow runs on the thread pool
                            // with the one-minute wait in force.
                            _requestM21MonitorSubscriptionToken = _eventAggregator.GetEvent<RequestM21MonitorEvent>().Subscribe(m21Why => {
                                M21Why = m21Why;
                                Task.Run(() => {
                                    ExecuteMonitorCommand();
                                }).DontWait();
                            });
                        }

                        if (_inspectionRemovedSubscriptionToken == null)
                            _inspectionRemovedSubscriptionToken = _eventAggregator.GetEvent<InspectionRemovedEvent>()
                                .Subscribe(() => {
                                    LoadM21Inspection(Component as Component);
                                    LoadAvoInspection(Component as Component);
                                });

                        if (Component != null) {
                            // M21 is loaded before AVO. Each loader resets its own reason and
                            // reads its own history.
                            LoadM21Inspection(Component as Component);
                            LoadAvoInspection(Component as Component);
                        }


                        // The menu is built on the main thread after the component and its
                        // inspections are loaded, because its entries depend on both.
                        await MainThread.InvokeOnMainThreadAsync(SetContextMenu);

                        IsBarcodeScanned = string.Equals(Component?.Tag, _freedomContext.LastScannedTag,
                            StringComparison.InvariantCultureIgnoreCase);

                       
                    }
                }
                catch (Exception e) {
                    Log.Error(e);
                    // When a debugger is attached, execution breaks here before the error is shown
                    // to the user.
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                    _dialogService.ShowUnexpectedException(e).DontWait();
                }
                finally {
                    IsLoading = false;   
                }
            }).DontWait();

            return Task.CompletedTask;
        }

        public override void OnNavigatedFrom(INavigationParameters parameters) {

            // Leaving while a new component is unfinished deletes it, unless it has already been
            // deleted.
            if (Component != null && Component.IsNew && !IsComponentDone()) {
                if (!AlreadyDeleted) {
                    ForceDelete();
                }
            }

            base.OnNavigatedFrom(parameters);
            ClearContextMenu();

            // The navigated-away event is published before the subscriptions are released.
            _eventAggregator.GetEvent<ComponentDetailsNavigatedAwayEvent>().Publish();

            if (_backgroundPpmSetEventSubscriptionToken != null) {
                _eventAggregator.GetEvent<BackgroundPpmSetEvent>().Unsubscribe(_backgroundPpmSetEventSubscriptionToken);
                _backgroundPpmSetEventSubscriptionToken = null;
            }

            if(_requestM21MonitorSubscriptionToken != null) {
                _eventAggregator.GetEvent<RequestM21MonitorEvent>().Unsubscribe(_requestM21MonitorSubscriptionToken);
                _requestM21MonitorSubscriptionToken = null;
            }

            if (_inspectionRemovedSubscriptionToken != null) {
                _eventAggregator.GetEvent<InspectionRemovedEvent>().Unsubscribe(_inspectionRemovedSubscriptionToken);
                _inspectionRemovedSubscriptionToken = null;
            }
        }

        /// <summary>
        /// Checks every required property definition. A blank value or the all-zero GUID text both
        /// count as no value. A new component with a required property missing or empty is not
        /// done. An existing component is not done only when a required value is empty and
        /// unchanged from its original. For example, if its original was blank and it is still
        /// blank, it is not done. A required property absent from an existing component is
        /// accepted.
        /// </summary>
        private bool IsComponentDone() {

            var propertyDefinitionsList =
                _componentPropertyDefinitions.Where(d => d.IsRequired).ToList();

            foreach (var propertyDefiniton in propertyDefinitionsList) {
                if (Component.ComponentProperties.TryGetValue(propertyDefiniton.Name, out var property)) {
                    if (!string.IsNullOrWhiteSpace(property.Value) &&
                        property.Value != "00000000-0000-0000-0000-000000000000") {
                        continue;
                    }
                    else if (Component.IsNew) {
                        return false;
                    }
                    else {
                        if (property.Value != property.OriginalValue) {
                            continue;
                        }
                    }
                    return false;
                }
                else if (Component.IsNew) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called from outside the view model to leave the page. It applies the same
        /// unfinished-new-component delete as OnNavigatedFrom, then navigates according to the
        /// Started flags.
        /// </summary>
        public void MainPageNavigate() {
            if (Component != null && Component.IsNew && !IsComponentDone()) {
                if (!AlreadyDeleted) {
                    ForceDelete();
                }
            }
            if (StartedFromSearch) {
                _ = NavigationService.ClearPopupStackAsync();
                _ = NavigateBack();
            }
            if (StartedFromMainPage) {
                MainThread.BeginInvokeOnMainThread(async () => {
                    await NavigationService.NavigateAsync("MenuPage/NavigationPage/HomePage");
                    await NavigationService.ClearPopupStackAsync();
                });
            }
            if (StartedFromTourDetails) {
                _ = Navigate("TourSelectionPage");
            }
        }


        #region M21
        /// <summary>
        /// Buddy mode shows just "M21". Otherwise the current reason text is appended, as for AVO.
        /// </summary>
        public string M21InspectionHeader {
            get => IsBuddyMode ? "M21" : $"M21 ({M21WhyString})";
        }

        /// <summary>
        /// Set to null if the current component is not in need of an M21 inspection
        /// </summary>
        public ILookupItem M21Why {
            // The raises for the reason text and header run even when the value is unchanged, as
            // with AvoWhy.
            get => _m21Why;
            private set {
                SetProperty(ref _m21Why, value);
                RaisePropertyChanged(nameof(M21WhyString));
                RaisePropertyChanged(nameof(M21InspectionHeader));
            }
        }

        /// <summary>
        /// Barcode flag of the latest M21 inspection, or false when there is none.
        /// </summary>
        public bool LastInspectionBarcodeScanned {
            get => _lastInspectionBarcodeScanned;
            set => SetProperty(ref _lastInspectionBarcodeScanned, value);
        }

        /// <summary>
        /// The current M21 reason, or a not scheduled / already inspected text when none is set
        /// </summary>
        public string M21WhyString
            => M21Why?.DisplayValue ?? (!_m21AlreadyInspected ? AppResources.NotScheduled : AppResources.AlreadyInspected);

        /// <summary>
        /// The current background PPM reading
        /// </summary>
        public string Background {
            // Background text. It starts as the tap-to-set prompt. The background event,
            // LoadM21Inspection and ExecuteBackgroundCommand update it, and it shows the disabled
            // text when background does not apply.
            get => _background;
            private set => SetProperty(ref _background, value);
        }

        /// <summary>
        /// When true, BackgroundCommand cannot execute and readings from the background event are
        /// ignored.
        /// </summary>
        public bool BackgroundDisabled {
            get => _backgroundDisabled;
            set => SetProperty(ref _backgroundDisabled, value);
        }

        /// <summary>
        /// The last net reading of the previous M21 inspection
        /// </summary>
        public string Net {
            get => _net;
            private set => SetProperty(ref _net, value);
        }

        /// <summary>
        /// The last sample time of a previous M21 inspection
        /// </summary>
        public string SampleTime {
            get => _sampleTime;
            private set => SetProperty(ref _sampleTime, value);
        }

        /// <summary>
        /// MonitorCommand observes this. LoadM21Inspection sets it to true at the end of every
        /// load.
        /// </summary>
        public bool MonitoringEnabled {
            get => _monitoringEnabled;
            set => SetProperty(ref _monitoringEnabled, value);
        }

        public DelegateCommand MonitorCommand { get; protected set; }
        public DelegateCommand BackgroundCommand { get; protected set; }

        private string _net;
        /// <summary>
        /// Starts as the tap-to-set prompt so the tile shows an instruction before any component
        /// has loaded.
        /// </summary>
        private string _background = AppResources.TapToSet;
        private string _sampleTime;
        private bool _lastInspectionBarcodeScanned;
        private ILookupItem _m21Why;
        private bool _m21AlreadyInspected;
        private bool _monitoringEnabled;
        private bool _backgroundDisabled;

        private readonly IDialogService _dialogService;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly IToastService _toastService;
        private readonly FreedomContext _freedomContext;
        private readonly IEnumerable<IPostInspectionController> _postInspectionControllers;
        private readonly IEventAggregator _eventAggregator;
        private readonly IConnectionManager _connectionManager;
        private readonly SetBackgroundPpmController _setBackgroundPpmController;
        private readonly IEnumerable<IPreInspectionController> _preInspectionControllers;
        private readonly CopyComponentController _copyComponentController;

        /// <summary>
        /// Resets the reason and the "already inspected" flag, then loads the scheduled M21 reason.
        /// A new component always gets the reason with SysCode "New", and First throws if the
        /// picklist lacks it. An existing component takes its first inspection why with an M21
        /// reason and the M21 type.
        /// </summary>
        private void LoadM21Inspection(Component component) {
            M21Why = null;
            _m21AlreadyInspected = false;

            if (component.IsNew) {
                // Only possible M21 for new is "New"
                M21Why = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.M21Why)
                    .First(w => w.SysCode == "New");
            }
            else {
                var reasons = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.M21Why);
                var types = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.InspectionType);

                var m21Type = types.First(i => i.SysCode == "M21");

                var inspectionWhy =
                    component.InspectionWhys.FirstOrDefault(
                        w => reasons.Any(t => t.Id == w.WhyId) && w.InspectionTypeId == m21Type.Id);

                if (inspectionWhy == null) {
                    M21Why = null;
                }
                else {
                    var reason = _databaseProvider.GetMobileDatabase().Lookups.Get(inspectionWhy.WhyId);
                    M21Why = reason;
                }
            }

            // The latest inspection is chosen by SampleStartTime.
            ComponentInspection insp = component.ComponentInspections.OrderBy(ci => ci.SampleStartTime).LastOrDefault();
            if (insp != null) {
                // Net is the maximum minus the background. If the background is null, the lifted
                // subtraction is null and the maximum is used. For example, 120 and 20 give 100,
                // while 120 with no background gives 120.
                if (insp.MaxReading != null)
                    Net = (insp.MaxReading - insp.BackgroundReading ?? insp.MaxReading.Value).FormatPpm();

                string backgroundOption =
                    _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("Freedom",
                        "BackgroundOption");

                // Under the "Only NDE or CVS" option, matched exactly, only components flagged
                // ClosedVentSystem or NoDetectableEmissions use a background. All others show it
                // as disabled.
                bool isClosedVentSystem = _component.GetBoolProperty("ClosedVentSystem") || _component.GetBoolProperty("NoDetectableEmissions");
                if (string.Equals(backgroundOption, "Only NDE or CVS", StringComparison.InvariantCulture) && !isClosedVentSystem) {
                    BackgroundDisabled = true;
                    Background = "(" + AppResources.Disabled + ")";
                }
                else if(insp.BackgroundReading != null) {
                    BackgroundDisabled = false;
                    Background = insp.BackgroundReading.Value.FormatPpm();
                }
                else {
                    BackgroundDisabled = false;
                }
                // Sample time is shown in seconds with at most one decimal, for example 12 s as
                // "12s" and 7.5 s as "7.5s". It is left unchanged when either time is missing.
                double? seconds = (insp.SampleEndTime - insp.SampleStartTime)?.TotalSeconds;

                if (seconds.HasValue)
                    SampleTime = $"{seconds.Value:0.#}s";
                LastInspectionBarcodeScanned = insp.BarcodeScanned;
                // History clears the scheduled reason and marks the component as already
                // inspected.
                M21Why = null;
                _m21AlreadyInspected = true;
            }
            else {
                LastInspectionBarcodeScanned = false;

                // The CMM BackgroundDisabled setting disables background for every component
                // without history, before the option is checked.
                if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", 
                    "BackgroundDisabled")) {
                    // Disable the background
                    
                    BackgroundDisabled = true;
                    Background = "(" + AppResources.Disabled + ")";
                }
                else {
                    string backgroundOption =
                        _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("Freedom",
                            "BackgroundOption");

                    bool isClosedVentSystem = _component.GetBoolProperty("ClosedVentSystem") || _component.GetBoolProperty("NoDetectableEmissions");
                    if (string.Equals(backgroundOption, "Only NDE or CVS", StringComparison.InvariantCulture) &&
                        !isClosedVentSystem) {

                        BackgroundDisabled = true;
                        Background = "(" + AppResources.Disabled + ")";
                    }
                    else {

                        BackgroundDisabled = false;
                        // attempt to pickup last connected background ppm
                        if (_deviceManagerService.ConnectedDevices.Any() &&
                            _deviceManagerService.ConnectedDevices[0] is IAnalyzerDeviceService phx && phx.LastBackgroundReading != null) {
                            Background = phx.LastBackgroundReading?.FormatPpm();
                        }
                        else if (_freedomContext.SelectedManualAnalyzer != null && _freedomContext.ManualBackgroundPpm != null) {
                            // pickup manual background from freedomContext
                            Background = _freedomContext.ManualBackgroundPpm?.FormatPpm();
                        } else {
                            //Device is not connected and manual analyzer is not selected
                            Background = AppResources.TapToSet;
                        }
                    }
                }

                // Without history, sample time and net show placeholders.
                SampleTime = "--";
                Net = "--";
            }

            MonitoringEnabled = true;
        }

        static readonly string[] DoNotCopyProperties = new string[] {
            "Id", "Last External Inspection Date", "LastAVODate", "LastAVOPassed", "LastAVOWhy", "LastM21Date",
            "LastM21Passed", "LastM21Why"
        };

        /// <summary>
        /// isRetest is true only for retests started by this page. It lifts the one-minute wait and
        /// otherwise runs the same flow as a tap.
        /// </summary>
        private async void ExecuteMonitorCommand(bool isRetest = false) {
            // The same lock and flag as PerformAvo, so an M21 cannot start while an AVO flow runs,
            // and the reverse. The early return leaves the running flow's flag untouched.
            lock (_sync) {
                if (_isMonitoring) {
                    return;
                }

                _isMonitoring = true;
            }

            try {
                _eventAggregator.GetEvent<InspectionFlowStarted>().Publish();

                // The first connected device is used only if it is a Phx analyzer. Otherwise phx
                // is null and the manual path is considered.
                IPhxDeviceService phx = _deviceManagerService.ConnectedDevices?.FirstOrDefault() as IPhxDeviceService;

                bool usingManualAnalyzer = false;

                // With no connected analyzer, at least one stored analyzer must allow manual
                // entry. Otherwise the user is told to connect and the flow ends, and the finally
                // still runs.
                if (phx == null) {
                    // No analyzer is connected, are there any analyzers that support manual entry?

                    var possibleManualAnalyzers = (await _databaseProvider.GetMobileDatabase().Analyzers.GetAllAsync()).Where(a => a.AllowManualEntry).ToList();

                    if (!possibleManualAnalyzers.Any()) {
                        // None are configured for manual entry
                        _dialogService.ShowOk(AppResources.NotConnected, AppResources.YouMustBeConnectedToAnalyzerToperformM21);
                        return;
                    }

                    usingManualAnalyzer = true;
                }

                // A connected analyzer must be running before monitoring can start.
                if (!usingManualAnalyzer && !phx.IsRunning) {
                    _dialogService.ShowOk(AppResources.NotIgnited, AppResources.YourAnalyzerMustbeIgnitedToPerformM21);
                    return;
                }

                // The background checks apply only when the CMM BackgroundDisabled setting is off.
                if (!_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "BackgroundDisabled")) {
                    // Background reading is required
                    string backgroundOption = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>("Freedom", "BackgroundOption");
                    bool isClosedVentSystem = _component.GetBoolProperty("ClosedVentSystem") || _component.GetBoolProperty("NoDetectableEmissions");
                    bool hasBackground = false;

                    var currentBackground = usingManualAnalyzer ? _freedomContext.ManualBackgroundPpm : (decimal?) phx.LastBackgroundReading;

                    // hasBackground is true when a required background is not set, and it stops
                    // the flow. With no option or "All", every component needs a background. With
                    // "Only NDE or CVS", only CVS or NDE components need one, and any background
                    // left on other components is cleared. For example, "All" with a manual
                    // analyzer and no manual background is blocked.
                    if (string.IsNullOrEmpty(backgroundOption) || string.Equals(backgroundOption, "All")) {
                        if (!currentBackground.HasValue) {
                            hasBackground = true;
                        }
                    }
                    else if (string.Equals(backgroundOption, "Only NDE or CVS") && isClosedVentSystem && !currentBackground.HasValue) {
                        hasBackground = true;
                    }
                    else if (string.Equals(backgroundOption, "Only NDE or CVS") && !isClosedVentSystem && currentBackground.HasValue) {
                        // Clear out a previously set background
                        if (usingManualAnalyzer)
                            _freedomContext.ManualBackgroundPpm = null;
                        else
                            phx.LastBackgroundReading = null;
                    }

                    if (hasBackground) {
                        _dialogService.ShowOk(AppResources.SetBackground,AppResources.BackgroundPpmMustBeSetBeforePerformingM21);
                        return;
                    }
                }

                // Another M21 within one minute of the last is refused unless this is a retest.
                // The message shows the time left, for example 40 seconds when the last one was 20
                // seconds ago.
                if (_component.LastM21Inspection?.UtcDateTime != null &&
                    DateTime.UtcNow - _component.LastM21Inspection.UtcDateTime.Value < TimeSpan.FromMinutes(1) &&
                    !isRetest) {
                    // wait at least a minute from previous inspection
                    _dialogService.ShowOk(AppResources.SlowDownSpeedy, string.Format(AppResources.PleaseWaitMultipleInspectionsCannotBePerformed, TimeSpan.FromMinutes(1) - (DateTime.UtcNow - _component.LastM21Inspection.UtcDateTime.Value)));
                    return;
                }

                // With the Freedom M21FailSafe setting on, an analyzer that is not calibrated
                // today, or that failed its daily calibration, blocks monitoring. With the setting
                // off, both checks are skipped.
                bool failSafeEnabled = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("Freedom","M21FailSafe");

                if (!_freedomContext.ConnectedAnalyzerCalibrated && failSafeEnabled) {
                    Log.Info("No calibrations today on this analyzer, cancelling monitor");
                    _dialogService.ShowOk(AppResources.PhxNotCalibratedToday, AppResources.TheConnectednalyzerMustbeCalibrated);
                    return;
                }

                if (_freedomContext.ConnectedAnalyzerPassedCalibration is false && failSafeEnabled) {
                    Log.Info("Analyzer failed daily calibration, cancelling monitor");
                    _dialogService.ShowOk(AppResources.FailedDailyCalibration, AppResources.AnalyzerMustHavePassingDailyCalibration);
                    return;
                }

                // Instrument is null for manual entry; ManualPpmInspection later fills it from the
                // chosen analyzer. Here the tag comparison uses the invariant culture and ignores
                // case.
                var inspection = new ComponentInspection() {
                    Id = Guid.NewGuid(),
                    ComponentId = Component.ComponentId,
                    Component = Component,
                    Instrument = usingManualAnalyzer ? null : phx.SerialNumber,
                    InspectorIdString = _freedomContext.CurrentTech.Id.ToString(),
                    BarcodeScanned = string.Equals(Component.Tag, _freedomContext.LastScannedTag, StringComparison.InvariantCultureIgnoreCase)
                };


                // The M21 inspection goes to the pre-inspection controllers in the M21 slot. A
                // false result ends the flow with nothing recorded.
                if (!await PreInspectionHelper.StartPreInspectionFlow(Log,_preInspectionControllers, Component, inspection)) {
                    return;
                }
                
                // Unlike the AVO flow, any DOR status record counts here, whatever its Dor and
                // Leak flags say.
                bool hasDorOrLeak = (await _databaseProvider.GetMobileDatabase().DorStatus.GetAsync(Component.ComponentId))!=null;
                bool wasPreviouslyLeaking = Component.IsLeaking;

                ILookupItem m21_why = null;

                // post all M21 reasons to dialog service
                var reasons = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.M21Why);

                var m21ReasonChoices =
                    reasons.ToList<ILookupItem>();

                // The retest reason with SysCode "ReT". It can be null if the picklist lacks it.
                ILookupItem inspection_why = m21ReasonChoices.FirstOrDefault(w => w.SysCode == "ReT");

                var types = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.InspectionType);

                Guid m21InspectionTypeId = types.First(t => t.SysCode == "M21").Id;

                var inspectionWhys = await _databaseProvider.GetMobileDatabase().InspectionWhys.GetRemainingForComponentAsync(Component.ComponentId);

                // Reasons are scanned in picklist order for the first one with a remaining M21
                // inspection why. If that reason is ReT, it becomes M21Why without asking.
                // Otherwise a DOR record or leaking state prompts a retest question. When there is
                // no remaining reason and no ReT entry, both sides are null, and M21Why is set to
                // null.
                if (m21ReasonChoices.FirstOrDefault(r => inspectionWhys.Any(i => i.WhyId == r.Id && i.InspectionTypeId == m21InspectionTypeId)) != inspection_why) {
                    if (hasDorOrLeak || wasPreviouslyLeaking) {
                        var result =
                            await _dialogService.ShowPositiveNegativeAsync(AppResources.AreYouTryingToRecordARetest,
                                AppResources.AreYouTryingToRecordARetest, AppResources.Yes, AppResources.No);

                        if (result == DialogResult.Positive)
                            M21Why = inspection_why;
                    }
                }
                else
                    M21Why = inspection_why;


                // If no reason has been decided, buddy mode uses External and everyone else
                // chooses one. All reasons in the picklist are offered, including deleted ones. A
                // cancelled choice or an unmatched reason ends the flow.
                if (M21Why==null) {
                    if (IsBuddyMode) {
                        m21_why =
                            m21ReasonChoices.FirstOrDefault(r => r.SysCode == "External");
                    }
                    else {
                        var selectedStringReason = await _dialogService.ShowChoiceAsync(AppResources.SelectInspectionWhy,
                            AppResources.WhyAreYouInspectingThisComponent, m21ReasonChoices.Select(r => r.Description).ToList(), true);

                        if (string.IsNullOrWhiteSpace(selectedStringReason)) {
                            return;
                        }

                        m21_why = m21ReasonChoices.FirstOrDefault(r => r.Description == selectedStringReason);
                    }

                    if (m21_why == null) {
                        return;
                    }
                }
                else {
                    m21_why = M21Why;
                }

                // Only the reason id is stored on the inspection.
                inspection.M21Why = m21_why.Id;

                // With a connected analyzer, the monitor dialog runs the inspection. An empty
                // result means it was cancelled and nothing is added. Otherwise the returned
                // inspection replaces the local one.
                if (!usingManualAnalyzer) {
                    // Normal M21 inspection

                    var parameters = new DialogParameters {
                        {"Inspection", inspection},
                        {"Component", Component}
                    };

                    IDialogResult result =
                        await _dialogService.ShowDialogAsync("M21MonitorDialog", parameters);

                    if (result?.Parameters == null || !result.Parameters.Any())
                        return;

                    inspection = result.Parameters.GetValue<ComponentInspection>("Inspection");
                }
                else {
                    // Manual M21 inspection
                    inspection = await ManualPpmInspection(inspection);

                    if (inspection == null) {
                        return;
                    }
                }

                // The inspection is added to the component's list and the M21 state reloaded. That
                // clears M21Why and marks the component as inspected. Listeners are then told the
                // history changed.
                Component.ComponentInspections.Add(inspection);
                LoadM21Inspection((Component) Component);
                _eventAggregator.GetEvent<ComponentHistoryChangedEvent>().Publish(Component);

                // Unlike the AVO flow, the post-inspection flow is awaited here, before
                // _isMonitoring is released.
                var passFail = await PostInspectionHelper.StartPostInspectionFlow(Log,_postInspectionControllers, inspection, null, Component);

                // A clean pass moves on only when no AVO is scheduled or an AVO is already
                // recorded. A retest sets the ReT reason and starts another monitor on the thread
                // pool with isRetest true.
                if (!passFail.Fail && !passFail.Retest) {
                    if (AvoWhy == null || Component.LastAvoInspection != null) {
                        // only go to the next component if we're onto the scheduling inspection
                        GoToNextUnmonitoredComponent();
                    }
                }
                else if (!passFail.Fail && passFail.Retest) {
                    // Retest
                    if (inspection_why != null) {
                        M21Why = inspection_why;
                    }

                    Task.Run(() => {
                        ExecuteMonitorCommand(true);
                    }).DontWait();
                }

            }
            catch (Exception e) {
                Log.Error(e);
                await _dialogService.ShowUnexpectedException(e);
            }
            finally {
                _isMonitoring = false;
                _eventAggregator.GetEvent<InspectionFlowComplete>().Publish();
            }
        }

        /// <summary>
        /// After the controller sets the background, the text is refreshed in the same order as on
        /// load: connected analyzer reading, then the manual background, then the prompt.
        /// </summary>
        private async void ExecuteBackgroundCommand() {
            try {
                await _setBackgroundPpmController.SetBackgroundPpm();

                if (_deviceManagerService.ConnectedDevices.Any() &&
                    _deviceManagerService.ConnectedDevices[0] is IAnalyzerDeviceService phx && phx.LastBackgroundReading != null) {
                    Background = phx.LastBackgroundReading?.FormatPpm();
                }
                else if (_freedomContext.SelectedManualAnalyzer != null && _freedomContext.ManualBackgroundPpm != null) {
                    // pickup manual background from freedomContext
                    Background = _freedomContext.ManualBackgroundPpm?.FormatPpm();
                } else {
                    //Device is not connected and manual analyzer is not selected
                    Background = AppResources.TapToSet;
                }
            }
            catch (Exception e) {
                Log.Error(e);
                await _dialogService.ShowUnexpectedException(e);
            }
        }

        /// <summary>
        /// This method performs a manual M21 inspection based on a PPM value input by the user using the dialog box.
        /// </summary>
        /// <returns>The given <paramref name="inspection"/> updated with manual ppm data and saved to the database or
        /// null if a new inspection could not be performed.</returns>
        /// <param name="inspection">The inspection.</param>
        private async Task<ComponentInspection> ManualPpmInspection(ComponentInspection inspection) {
            // Stays null if the size or sample time lookup fails. The default sample time from the
            // common elements is then used.
            int? sampleTime = null;

            try {
                // Start by getting the sample time of this component
                var size = await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(
                    inspection.Component.GetGuidPropertyOrDefault("ComponentSize"));

                double componentSize = double.NaN;
                // A component without a size lookup passes NaN as its size. Otherwise the size's
                // DisplayValue must convert to a double, and any failure falls to the catch.
                if (size.Id != Guid.Empty) {
                    // Convert the size to a double to look up the sample times
                    componentSize = Convert.ToDouble(size.DisplayValue);
                }

                sampleTime =
                    _databaseProvider.GetMobileDatabase().SampleMonitoringTimes.Get(inspection.Component.Type,
                        componentSize);
            }
            catch (Exception e) {
                Log.Error("Caught an exception trying to get the sample time: " + e.Message, e);
            }

            // Get the common elements
            CommonInspectionElements commonElements = _databaseProvider.GetMobileDatabase().CommonInspectionElements.Get();

            // Deflection threshold, dwell time and default sample time all come from the single
            // common inspection elements record.
            int deflectionPpm = commonElements.DeflectionPpm;

            inspection.TargetDwellTime = commonElements.DwellTime;
            inspection.TargetSampleTime = sampleTime ?? commonElements.DefaultSampleTime;

            // Since this is a manual entry, we need to call on a dialog to let the user input their data
            await Task.Delay(500);

            // The cancel button text depends on whether a manual analyzer is already selected in
            // the context.
            string cancelButtonText = _freedomContext.SelectedManualAnalyzer != null ? AppResources.CancelInspection : AppResources.CancelINeedToConnect;
            IDialogResult result =
                await _dialogService.ShowDialogAsync("ManualPpmDialog",
                    new DialogParameters {
                        { "Message", string.Format(AppResources.MonitorTagForXSeconds, _component.Tag, inspection.TargetSampleTime) },
                        { "CancelButtonText", cancelButtonText }
                    });

            // The dialog must return both PPM and Analyzer. Anything less counts as cancelled and
            // returns null, so the caller records nothing.
            if (result == null || !result.Parameters.ContainsKey("PPM") || !result.Parameters.ContainsKey("Analyzer")) {
                return null;
            }

            decimal manualPpm = result.Parameters.GetValue<decimal>("PPM");

            var analyzer = result.Parameters.GetValue<Analyzer>("Analyzer");

            // Now that we have input values, update the inspection
            inspection.Instrument = analyzer.SerialNumber;
            // The background comes from the context's manual value, or 0. Net is the entered PPM
            // minus that background. For example, 150 entered with a background of 10 gives a net
            // of 140.
            inspection.BackgroundReading = (float) (_freedomContext.ManualBackgroundPpm ?? 0);
            inspection.MaxReading = (float) manualPpm;
            inspection.NetReading = (float) manualPpm - inspection.BackgroundReading.Value;
            inspection.SampleStartTime = DateTime.UtcNow;
            // Manual entry has no real sampling period, so start, end and inspection time are all
            // the same instant.
            inspection.SampleEndTime = inspection.SampleStartTime;
            inspection.UtcDateTime = inspection.SampleStartTime;

            // We need to check for a leak or deflection
            double leakPpm = 100; // leak is assumed to be 100 ppm

            // A TriggerPpm of 1 or below, or one that cannot be converted, falls back to 100 ppm.
            try {
                leakPpm = Convert.ToDouble(inspection.Component.TriggerPpm);

                if (leakPpm <= 1) { // leakPpm system defaults to 1, so we reject that.
                    leakPpm = 100;
                }
            }
            catch {
                // We'll go with 100
            }

            // A reading above the deflection threshold plus background triggers a second reading
            // at the probe area for the dwell time, which is 10 seconds when none is configured.
            // For example, a threshold of 50, background 10 and 75 entered trigger it. The larger
            // of the two readings becomes the maximum.
            if (manualPpm > deflectionPpm + (decimal) inspection.BackgroundReading.Value) {
                Log.Info($@"Deflection detected on {inspection.Component.Tag} ({inspection.ComponentId}), max reading is {inspection.MaxReading}, deflection ppm is {deflectionPpm}, background is {inspection.BackgroundReading}");
                // We are in a deflection state, we need to monitor this one for the allocated dwell time
                int dwellTime = inspection.TargetDwellTime;
                if (dwellTime == 0) {
                    dwellTime = 10;
                }

                await Task.Delay(500);

                result =
                    await _dialogService.ShowDialogAsync("ManualPpmDialog",
                        new DialogParameters {
                            { "Title", AppResources.DeflectionDetected},
                            { "Message", string.Format(AppResources.PlaceProbeAtArea, dwellTime) },
                            { "CancelButtonText", AppResources.CancelInspection},
                            {"ShowAnalyzerSelection", false }
                        });

                // Cancelling the deflection dialog returns null, so nothing is saved even though
                // the first reading was accepted.
                if (result == null || !result.Parameters.ContainsKey("PPM") || !result.Parameters.ContainsKey("Analyzer")) {
                    return null;
                }

                decimal deflection = result.Parameters.GetValue<decimal>("PPM");

                // Now that we have input values, update the inspection
                inspection.DwellStartTime = DateTime.UtcNow;
                inspection.DwellEndTime = inspection.DwellStartTime;
                inspection.MaxReading = deflection > manualPpm ? (float) deflection : (float) manualPpm;
                inspection.NetReading = inspection.MaxReading.Value - inspection.BackgroundReading.Value;
            }

            // A leak is a maximum at or above the leak PPM plus background. For example, a trigger
            // of 500 with background 10 marks 510 as a leak, while a trigger of 1 or below uses
            // 100.
            if (inspection.MaxReading >= (float) leakPpm + inspection.BackgroundReading) {
                Log.Info($@"Leak detected on {inspection.Component.Tag} ({inspection.ComponentId}), max reading is {inspection.MaxReading}, leak ppm is {leakPpm}, background is {inspection.BackgroundReading}");
                inspection.IsLeak = true;
            }
            else {
                inspection.IsLeak = false;
            }

            // Every manual inspection gets the M21 variance with SysCode "None". First throws if
            // the picklist lacks it.
            inspection.M21Variance = _databaseProvider.GetMobileDatabase().Lookups.GetAll(
                KnownPicklist.M21Variance).First(l => l.SysCode == "None").Id;
            // Marks the extension probe as used when the context's probe type equals the Extension
            // resource text.
            inspection.ExtensionProbeUsed = _freedomContext.ProbeType == AppResources.Extension;

            Log.Info($@"Saving manual PPM inspection: tag={inspection.Component.Tag} ({inspection.ComponentId}) barcode={inspection.BarcodeScanned}");
            // The manual inspection is saved here. The location update follows the same
            // nonzero-coordinate rule as the AVO path.
            await _databaseProvider.GetMobileDatabase().Inspections.InsertOrUpdateAsync(inspection);

            if (inspection.Latitude != null && inspection.Latitude != 0 &&
                inspection.Longitude != null && inspection.Longitude != 0)
                await _databaseProvider.GetMobileDatabase().Components.UpdateComponentLocationAsync(
                    inspection, (Component) inspection.Component);

            // IsLeak was set on every path above, so reading Value cannot fail here.
            Log.Info($@"Manual M21 {(inspection.IsLeak.Value ? "Leak" : "Pass")} saved for {inspection.Component.Tag} ({inspection.ComponentId})");
            _toastService.Toast($@"Manual M21 {(inspection.IsLeak.Value ? "Leak" : "Pass")} saved for {inspection.Component.Tag}");
            return inspection;
        }

        #endregion // M21
    }
}
