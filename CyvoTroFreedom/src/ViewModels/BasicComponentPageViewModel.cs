/*
 * Drives a page that shows one component from an ordered list of component ids, steps through that
 * list, and records M21 and AVO inspections for the shown component. OnNavigatedToAsync loads the
 * component, its codes, labels, DOR or leak state, remaining whys and background state on a worker
 * thread. Next, Previous and the jump after an inspection reload by passing the updated
 * ComponentTourPackage to OnNavigatedTo. ExecuteMonitorCommand and PerformAvo share the
 * _isMonitoring flag under _sync, so one inspection flow runs at a time. Each runs pre-inspection
 * controllers before saving and post-inspection controllers after, and HasM21 and ShowAvo pick
 * which inspection is offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Util;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Controllers.PostInspection;
using CyvoTro.Freedom.Controllers.PreInspection;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using Extensions = CyvoTro.Freedom.Extensions.Extensions;
using DialogResult = CyvoTro.Freedom.Extensions.DialogResult;
using MenuItem = CyvoTro.Freedom.Models.MenuItem;

namespace CyvoTro.Freedom.ViewModels
{
    internal class BasicComponentPageViewModel : ViewModelBase
    {
        #region private vars

        /// <summary>
        /// Guid.Empty means the id of the "M21" inspection type has not been looked up yet.
        /// OnNavigatedToAsync fills it once, and HasM21, ShowAvo and the why matching in both
        /// inspection flows compare against it.
        /// </summary>
        private Guid _m21InspectionTypeId = Guid.Empty;
        /// <summary>
        /// Leak images of the shown component. SetContextMenu fills this before the menu is built,
        /// GetContextMenuItems and ShowLeakImages read it, and ClearContextMenu sets it to null
        /// when the page is left.
        /// </summary>
        private List<LeakImage> _leakImages;
        private readonly IDialogService _dialogService;
        private readonly ILocationService _locationService;
        private readonly SetBackgroundPpmController _backgroundPpmController;
        private readonly FreedomContext _freedomContext;
        private readonly IDeviceManagerService _deviceManagerService;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Pre- and post-inspection controllers, passed whole to the helpers that run them around
        /// every AVO and M21 inspection.
        /// </summary>
        private readonly IEnumerable<IPostInspectionController> _postInspectionControllers;
        private readonly IEnumerable<IPreInspectionController> _preInspectionControllers;
        private readonly IToastService _toastService;
        private readonly AttemptController _attemptController;
        private readonly IAvailableServices _availableServices;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly IEnumerable<IComponentMenuItemController> _componentMenuItemControllers;
        private string _status;
        private bool _hasPrevious;
        private bool _hasNext;
        private IComponent _component;
        private bool _isLoading;

        /// <summary>
        /// Ordered component ids plus the current id. Next, Previous and
        /// GoToNextUnmonitoredComponent change CurrentComponentId on this same object and pass it
        /// back into the reload.
        /// </summary>
        private ComponentTourPackage _componentTourPackage;

        private string _tag;
        private string _type;
        private string _subType;
        private string _locationDescription;
        private string _size;
        private string _inspectionStatus;
        private bool _canSetBackground;
        private string _backgroundLabel;
        /// <summary>
        /// Set under _sync when an M21 or AVO flow starts and cleared in that flow's finally block.
        /// A second Pass, Fail or Monitor tap while it is set returns at once.
        /// </summary>
        private bool _isMonitoring;
        private static readonly string[] DoNotCopyProperties = new[]
        {
            "Id",
            "Last External Inspection Date",
            "LastAVODate",
            "LastAVOPassed",
            "LastAVOWhy",
            "LastM21Date",
            "LastM21Passed",
            "LastM21Why"
        };

        private string _lUnit;
        private string _area;

        private string _typeLabel;
        private string _subTypeLabel;
        private string _locationDescriptionLabel;
        private string _sizeLabel;
        private string _lUnitLabel;
        private string _areaLabel;
        private bool _hasDorOrLeak;

        /// <summary>
        /// Fallback component id, used by OnNavigatedToAsync when the package's current id yields
        /// no component.
        /// </summary>
        private Guid _lastUsedComponentId;
        private string _dorLeakMessage;

        #endregion

        #region Public Properties

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public IComponent Component
        {
            get => _component;
            set => SetProperty(ref _component, value);
        }

        public string Tag
        {
            get => _tag;
            set => SetProperty(ref _tag, value);
        }

        public string TypeLabel
        {
            get => _typeLabel;
            set => SetProperty(ref _typeLabel, value);
        }

        public string Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public string SubTypeLabel
        {
            get => _subTypeLabel;
            set => SetProperty(ref _subTypeLabel, value);
        }

        public string SubType
        {
            get => _subType;
            set => SetProperty(ref _subType, value);
        }


        public string LocationDescriptionLabel
        {
            get => _locationDescriptionLabel;
            set => SetProperty(ref _locationDescriptionLabel, value);
        }


        public string LocationDescription
        {
            get => _locationDescription;
            set => SetProperty(ref _locationDescription, value);
        }

        public string SizeLabel
        {
            get => _sizeLabel;
            set
            {
                SetProperty(ref _sizeLabel, value);
                // HasSize is computed from SizeLabel and has no setter, so its change is raised
                // here for bindings to pick up.
                RaisePropertyChanged(nameof(HasSize));
            }
        }


        public bool HasDorOrLeak
        {
            get => _hasDorOrLeak;
            set
            {
                SetProperty(ref _hasDorOrLeak, value);
                RaisePropertyChanged(nameof(HasDorOrLeak));
            }
        }

        public string DorLeakMessage
        {
            get => _dorLeakMessage;
            set
            {
                SetProperty(ref _dorLeakMessage, value);
                RaisePropertyChanged(nameof(DorLeakMessage));
            }
        }

        /// <summary>
        /// A null label, which OnNavigatedToAsync assigns when no property definition is named
        /// ComponentSize, makes this false.
        /// </summary>
        public bool HasSize => !string.IsNullOrEmpty(SizeLabel);

        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }


        public string LUnitLabel
        {
            get => _lUnitLabel;
            set => SetProperty(ref _lUnitLabel, value);
        }


        public string LUnit
        {
            get => _lUnit;
            set => SetProperty(ref _lUnit, value);
        }


        public string AreaLabel
        {
            get => _areaLabel;
            set
            {
                SetProperty(ref _areaLabel, value);
                // HasArea is computed from AreaLabel, so its change is raised from this setter.
                RaisePropertyChanged(nameof(HasArea));
            }
        }

        public bool HasArea => !string.IsNullOrEmpty(AreaLabel);

        public string Area
        {
            get => _area;
            set => SetProperty(ref _area, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public string InspectionStatus
        {
            get => _inspectionStatus;
            set => SetProperty(ref _inspectionStatus, value);
        }

        public bool HasPrevious
        {
            get => _hasPrevious;
            set => SetProperty(ref _hasPrevious, value);
        }

        public bool HasNext
        {
            get => _hasNext;
            set => SetProperty(ref _hasNext, value);
        }

        public List<InspectionWhy> InspectionWhys { get; protected set; }

        public bool CanSetBackground
        {
            get => _canSetBackground;
            set => SetProperty(ref _canSetBackground, value);
        }

        public string BackgroundLabel
        {
            get => _backgroundLabel;
            set => SetProperty(ref _backgroundLabel, value);
        }

        /// <summary>
        /// True when a remaining why has the M21 type and the component has no M21 inspection yet.
        /// Example: one M21 why and an empty ComponentInspections gives true. Once
        /// ExecuteMonitorCommand adds an inspection, it turns false.
        /// </summary>
        public bool HasM21 => InspectionWhys != null && InspectionWhys
                                  .Any(i => i.InspectionTypeId == _m21InspectionTypeId) &&
                              (Component.ComponentInspections == null ||
                               !Component.ComponentInspections.Any());

        /// <summary>
        /// This is false while an M21 is still due, so M21 is offered first. It is then true when a
        /// non-M21 why remains and either no AVO is on the component or the component is the one
        /// marked in NextInspectionAvoRetestComponentId, which allows a second AVO.
        /// </summary>
        public bool ShowAvo => !HasM21 && InspectionWhys != null && InspectionWhys
                                   .Any(i => i.InspectionTypeId != _m21InspectionTypeId) &&
                               (Component.AVOInspections == null ||
                                !Component.AVOInspections.Any() ||
                                Component.ComponentId == _freedomContext.NextInspectionAvoRetestComponentId);

        public bool NoInspectionsDue => InspectionWhys == null || !InspectionWhys.Any();

        /// <summary>
        /// Both are evaluated on each read; no setter in this class raises a change for either.
        /// </summary>
        public bool MapsAvailable => _availableServices.IsMapsAvailable();

        public bool MapsNotAvailable => !_availableServices.IsMapsAvailable();

        /// <summary>
        /// The setter raises no change notification, unlike the other properties.
        /// </summary>
        public Guid LastUsedComponentId
        {
            get => _lastUsedComponentId;
            set => _lastUsedComponentId = value;
        }

        #endregion

        #region Commands

        public DelegateCommand PreviousCommand { get; }
        public DelegateCommand NextCommand { get; }
        public DelegateCommand FullCommand { get; }
        public DelegateCommand BackgroundCommand { get; }

        public DelegateCommand MonitorCommand { get; }
        public DelegateCommand PassCommand { get; }
        public DelegateCommand FailCommand { get; }

        /// <summary>
        /// These are async void handlers for Pass and Fail. PerformAvo catches exceptions inside
        /// its own try block and reports them.
        /// </summary>
        private async void ExecutePassCommand()
        {
            await PerformAvo(true);
        }

        private async void ExecuteFailCommand()
        {
            await PerformAvo(false);
        }

        /// <summary>
        /// Runs one AVO inspection. It claims the guard, runs pre-inspection controllers, settles
        /// the why (a matching remaining why, the symbiotic External reason, the user's choice, or
        /// AvoRetest), asks for an AVO type on a fail, and hands off to RecordAvo. Every early
        /// return still reaches the finally, which clears the guard and publishes
        /// InspectionFlowComplete to pair with InspectionFlowStarted.
        /// </summary>
        private async Task PerformAvo(bool pass)
        {
            // The test and the set happen inside one lock, so two quick taps cannot both see false
            // and start two flows. ExecuteMonitorCommand uses the same lock and flag, so an AVO
            // and an M21 also exclude each other.
            lock (_sync)
            {
                if (_isMonitoring)
                    return;
                _isMonitoring = true;
            }

            try
            {
                _eventAggregator.GetEvent<InspectionFlowStarted>().Publish();
                var avoInspection = new AVOInspection();
                // The new AVOInspection is passed in so pre-inspection controllers can fill it
                // before RecordAvo stamps the rest. A false result ends the flow with nothing
                // saved.
                var preInspectionComplete =
                    await PreInspectionHelper.StartPreInspectionFlow(Log, _preInspectionControllers, Component, null,
                        avoInspection);
                if (!preInspectionComplete)
                    return;

                var avoReasons = _databaseProvider.GetMobileDatabase()
                    .Lookups.GetAll(KnownPicklist.AvoWhy);

                // Takes the first AvoWhy lookup whose id appears among the remaining non-M21 whys,
                // so a due AVO reason is used without asking.
                var reasonWhy = avoReasons
                    .FirstOrDefault(r => InspectionWhys.Any(i => i.WhyId == r.Id && i.InspectionTypeId != _m21InspectionTypeId));
                
                if (reasonWhy == null)
                {
                    // For the component marked for AVO retest, no reason is asked, because the
                    // retest block below substitutes the AvoRetest lookup.
                    if (Component.ComponentId != _freedomContext.NextInspectionAvoRetestComponentId)
                    {
                        // Any SymbioticMode setting whose value reads "true", in any letter case,
                        // selects the External reason with no prompt.
                        if ((await _databaseProvider.GetMobileDatabase().SimpleSettings.GetAllAsync("SymbioticMode"))
                            .Any(s => string.Equals(s.Value, bool.TrueString,
                                StringComparison.InvariantCultureIgnoreCase)))
                        {
                            //Symbiotic Mode -- we know the reason is external
                            reasonWhy = avoReasons.FirstOrDefault(r => r.SysCode == "External");
                        }
                        else
                        {
                            // Deleted reasons are hidden from the choice and skipped when the
                            // chosen text is matched back. A cancelled or unmatched choice leaves
                            // reasonWhy null, and the flow stops.
                            var selectedStringReason = await _dialogService.ShowChoiceAsync(AppResources.PleaseSelectAnInspectionWhy, "",
                                avoReasons.Where(r => !r.IsDeleted).Select(r => r.Description).ToList(), true);
                            reasonWhy = avoReasons.FirstOrDefault(r => !r.IsDeleted && r.Description == selectedStringReason);
                        }

                        if (reasonWhy == null)
                            return;
                    }
                }

                // The retest mark is consumed here, so only the next AVO on this component counts
                // as a retest. If no AvoRetest lookup exists, the reason found earlier stays.
                if (Component.ComponentId == _freedomContext.NextInspectionAvoRetestComponentId)
                {
                    var retest = avoReasons.FirstOrDefault(w => w.SysCode == "AvoRetest");
                    if (retest != null)
                        reasonWhy = retest;
                    _freedomContext.NextInspectionAvoRetestComponentId = null;
                }

                Guid? avoType = null;

                // Only a failed AVO asks for its type. A pass keeps avoType null, which RecordAvo
                // stores as Guid.Empty.
                if (!pass)
                {
                    // The choices are non-deleted codes in rank order. The selected code is mapped
                    // back to its id, and a cancelled or unmatched choice stops the flow without
                    // saving.
                    var types = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.AvoType))
                        .SortByRankIEnumerable();
                    var typeList = types
                        .Where(r => !r.IsDeleted)
                        .Select(r => r.Code)
                        .ToList();

                    var result = await _dialogService.ShowChoiceAsync(AppResources.WhatTypeOfAVOInspectionIsThis, "", typeList, true);
                    avoType = types.FirstOrDefault(t => t.Code == result)?.Id;
                    if (avoType == null)
                        return;
                }

                await RecordAvo(pass, reasonWhy.Id, avoType, avoInspection);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                await _dialogService.ShowUnexpectedException(ex);
            }
            finally
            {
                // Runs on every exit path, including each early return above.
                _isMonitoring = false;
                _eventAggregator.GetEvent<InspectionFlowComplete>().Publish();
            }
        }

        /// <summary>
        /// Called after avo is recorded to save result
        /// </summary>
        private async Task RecordAvo(bool pass, Guid why, Guid? type, AVOInspection inspection)
        {
            // The detector type starts as the ranked default and switches to the stream's camera
            // type only in the camera case below; isOgi records that switch.
            Guid avoDetectorTypeId;
            bool isOgi = false;
            // The OGI type id is looked up once and cached in _ogiTypeId. SingleOrDefault throws
            // if two AvoType lookups share the OGI sys code. If none exists, the field stays null
            // and the lookup repeats on each call.
            if (_ogiTypeId == null)
            {
                _ogiTypeId = _databaseProvider.GetMobileDatabase()
                    .Lookups.GetAll(KnownPicklist.AvoType)
                    .SingleOrDefault(n => n.SysCode == "OGI")?.Id;
            }


            var detectorTypes = _databaseProvider.GetMobileDatabase()
                .Lookups.GetAll(KnownPicklist.DetectorType);

            // The default detector is found by sorting on Rank, then SysCode in natural order, and
            // taking the first lookup coded "none" or "Other". With neither present, the first
            // detector type in stored order is used. An empty list throws, and PerformAvo reports
            // the error.
            var defaultType = detectorTypes.OrderBy(l => l.Rank).ThenBy(l => l.SysCode, new NaturalComparer())
                                  .FirstOrDefault(d => d.SysCode == "none" || d.SysCode == "Other")
                              ?? detectorTypes.First();

            avoDetectorTypeId = defaultType.Id;

            // The stream comes from the component's "Stream" property; a null stream skips the
            // camera case.
            var stream = await _databaseProvider.GetMobileDatabase().Streams.GetAsync(Component.GetGuidPropertyOrDefault("Stream"));
            if (stream?.DetectorTypeName == "Camera")
            {
                // Camera streams use the camera detector for every pass, and for a fail only when
                // the chosen AVO type is OGI. Example: a fail with a non-OGI type on a camera
                // stream keeps the default detector and records no OGI meta.
                if (pass || type == _ogiTypeId)
                {
                    var ogi = _databaseProvider.GetMobileDatabase()
                        .Lookups.GetAll(KnownPicklist.DetectorType)
                        .FirstOrDefault(d => d.SysCode == stream.DetectorTypeName);

                    if (ogi != null)
                    {
                        avoDetectorTypeId = ogi.Id;
                        isOgi = true;
                    }
                }
            }

            inspection.Id = Guid.NewGuid();
            inspection.ComponentId = Component.ComponentId;
            inspection.TimeStamp = DateTime.UtcNow;
            inspection.Pass = pass;
            inspection.TechId = _freedomContext.CurrentTech.Id;
            inspection.WhyId = why;
            inspection.TypeId = type ?? Guid.Empty;
            inspection.DetectorTypeId = avoDetectorTypeId;
            // True when the last scanned tag equals this component's tag, ignoring case.
            inspection.BarcodeScanned =
                string.Equals(Component.Tag, _freedomContext.LastScannedTag, StringComparison.CurrentCultureIgnoreCase);

            // OGI metadata is written when the chosen type is OGI or the camera detector was
            // applied. A pass reaches this only through isOgi, since its TypeId is Guid.Empty.
            if (inspection.TypeId == _ogiTypeId || isOgi)
            {
                // ImageStartTime is taken before the photo prompt opens. OK stamps ImageEndTime,
                // so the pair brackets the time the prompt was open, while Cancel nulls the start.
                // The video prompt below follows the same rule.
                var ogiMeta = new OGIMeta
                {
                    InspectionId = inspection.Id,
                    Id = Guid.NewGuid(),
                    Timestamp = DateTime.UtcNow,
                    ImageStartTime = DateTime.UtcNow
                };

                if (await _dialogService.ShowOkCancelAsync(AppResources.TakePhoto,
                        $"{AppResources.YouMayTakeAPhotoToDocumentTheCameraImageInspection}\n{AppResources.PressOkAfterThePhotoIsTakenOrSkip}")
                    == DialogResult.Ok)
                {
                    ogiMeta.ImageEndTime = DateTime.UtcNow;
                }
                else
                {
                    ogiMeta.ImageStartTime = null;
                }

                ogiMeta.VideoStartTime = DateTime.UtcNow;
                if (await _dialogService.ShowOkCancelAsync(AppResources.TakeVideo, AppResources.YouMayTakeAVideo) ==
                    DialogResult.Ok)
                {
                    ogiMeta.VideoEndTime = DateTime.UtcNow;
                }
                else
                {
                    ogiMeta.VideoStartTime = null;
                }

                await _databaseProvider.GetMobileDatabase().OgiMeta.InsertOrUpdateAsync(ogiMeta);
            }

            // Saved first, then added to the in-memory AVOInspections list that ShowAvo and
            // LoadInspectionStatus read, so the page updates without reloading the component.
            await _databaseProvider.GetMobileDatabase().Inspections.InsertOrUpdateAsync(inspection);

            Component.AVOInspections.Add(inspection);

            // The component location is updated only when the inspection carries a latitude and a
            // longitude that are both non-null and non-zero; a zero counts as no position.
            if (inspection.Latitude is { } && inspection.Latitude != 0 &&
                inspection.Longitude is { } && inspection.Longitude != 0)
            {
                await _databaseProvider.GetMobileDatabase().Components.UpdateComponentLocationAsync(inspection, (Data.Models.Component)Component);
            }

            _toastService.Toast((inspection.Pass ? AppResources.Passed : AppResources.Failed) + " " + AppResources.AVORecorded);
            Log.Info(
                $"AVO {(inspection.Pass ? AppResources.Pass : AppResources.Fail)} {AppResources.SavedFor} {Component.Tag} ({Component.ComponentId}) {AppResources.WithInspectionId} {inspection.Id}");

            LoadInspectionStatus();
            _eventAggregator.GetEvent<ComponentHistoryChangedEvent>().Publish(Component);

            // The post-inspection flow runs on a worker and is not awaited. RecordAvo therefore
            // returns, and PerformAvo's finally clears the guard and publishes
            // InspectionFlowComplete, while these controllers may still be running.
            Task.Run(async () =>
            {
                var (isCanceled, isRetest) =
                    await PostInspectionHelper.StartPostInspectionFlow(Log, _postInspectionControllers, null, inspection, Component);

                // With no cancel, no retest and no M21 still due, the page moves to the next
                // incomplete component. A retest instead marks this component so its next AVO uses
                // AvoRetest, and ShowAvo is raised because the mark makes it true again.
                if (!isCanceled && !isRetest && !HasM21)
                {
                    GoToNextUnmonitoredComponent();
                }
                else if (!isCanceled && isRetest)
                {
                    _freedomContext.NextInspectionAvoRetestComponentId = Component.ComponentId;
                    RaisePropertyChanged(nameof(ShowAvo));
                }
            }).DontWait();
        }

        #endregion

        public BasicComponentPageViewModel(INavigationService navigationService, ILoggingService loggingService,
            IDialogService dialogService, ILocationService locationService, SetBackgroundPpmController backgroundPpmController,
            FreedomContext freedomFreedomContext, IDeviceManagerService deviceManagerService,
            IEventAggregator eventAggregator, IEnumerable<IPostInspectionController> postInspectionControllers,
            IEnumerable<IPreInspectionController> preInspectionControllers,
            IToastService toastService, IEnumerable<IComponentMenuItemController> componentMenuItemControllers,
            AttemptController attemptController, IAvailableServices availableServices, IDatabaseProvider databaseProvider)
            : base(navigationService, loggingService)
        {
            _dialogService = dialogService;
            _locationService = locationService;
            _backgroundPpmController = backgroundPpmController;
            _freedomContext = freedomFreedomContext;
            _deviceManagerService = deviceManagerService;
            _eventAggregator = eventAggregator;
            _postInspectionControllers = postInspectionControllers;
            _preInspectionControllers = preInspectionControllers;
            _toastService = toastService;
            _attemptController = attemptController;
            _availableServices = availableServices;
            _databaseProvider = databaseProvider;
            _componentMenuItemControllers = componentMenuItemControllers;

            // Each command's CanExecute is tied by ObservesProperty to the property it reads, so
            // Prism re-queries it when HasPrevious, HasNext or IsLoading changes. Full,
            // Background, Monitor, Pass and Fail stay disabled while a component loads.
            PreviousCommand = new DelegateCommand(ExecutePreviousCommand, () => HasPrevious).ObservesProperty(() => HasPrevious);
            NextCommand = new DelegateCommand(ExecuteNextCommand, () => HasNext).ObservesProperty(() => HasNext);
            FullCommand = new DelegateCommand(ExecuteViewFullDetails, () => !IsLoading).ObservesProperty(() => IsLoading);

            BackgroundCommand =
                new DelegateCommand(ExecuteBackgroundCommand, () => !IsLoading).ObservesProperty(() => IsLoading);
            // Wrapped in a lambda because ExecuteMonitorCommand takes an optional isRetest
            // argument; a tap always runs a normal, non-retest M21.
            MonitorCommand = new DelegateCommand(() => ExecuteMonitorCommand(), () => !IsLoading).ObservesProperty(() => IsLoading);
            PassCommand = new DelegateCommand(ExecutePassCommand, () => !IsLoading).ObservesProperty(() => IsLoading);
            FailCommand = new DelegateCommand(ExecuteFailCommand, () => !IsLoading).ObservesProperty(() => IsLoading);
        }

        /// <summary>
        /// Returns a completed task at once. The loading runs on a worker thread with IsLoading
        /// true until its finally, which keeps the load-dependent commands disabled meanwhile.
        /// </summary>
        protected override Task OnNavigatedToAsync(INavigationParameters parameters)
        {
            IsLoading = true;
            // A fresh load clears any inspection guard left set.
            _isMonitoring = false;

            Task.Run(async () =>
            {
                try
                {
                    // Without the key, the package from the previous load is kept, so a navigation
                    // to this page with no parameters reloads the same tour.
                    if (parameters.ContainsKey(ComponentTourPackage.Key))
                    {
                        _componentTourPackage = parameters[ComponentTourPackage.Key] as ComponentTourPackage;
                    }

                    if (_componentTourPackage == null)
                        return;

                    // A default current id skips this lookup, and Component keeps whatever it held
                    // before. The LastUsedComponentId fallback is tried only when Component is
                    // null after this step.
                    if (_componentTourPackage.CurrentComponentId != default)
                    {
                        Component = await _databaseProvider.GetMobileDatabase().Components.GetAsync(_componentTourPackage.CurrentComponentId);
                    }

                    if (Component == null)
                    {
                        Component = await _databaseProvider.GetMobileDatabase().Components.GetAsync(LastUsedComponentId);
                    }

                    // When neither id gives a component, the load ends here; the finally still
                    // clears IsLoading.
                    if (Component == null)
                        return;

                    // The package's current id is remembered, even when the fallback supplied the
                    // component.
                    LastUsedComponentId = _componentTourPackage.CurrentComponentId;
                    Tag = Component.Tag;
                    LocationDescription = Component.GetPropertyValue("LocationDescription");
                    // Each code comes from GetLookupCode below, which returns "--" when the
                    // property is missing, empty, or points at no lookup.
                    Size = GetLookupCode("ComponentSize");
                    Type = GetLookupCode("Type");
                    SubType = GetLookupCode("SubType");
                    LUnit = GetLookupCode("LocationUnit");
                    Area = GetLookupCode("Area");
                    

                    var properties =
                        await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync();

                    // Labels come from property definitions matched by name, ignoring case. A
                    // missing definition leaves the label null, which also makes HasSize or
                    // HasArea false for those two.
                    TypeLabel = properties.FirstOrDefault(d => d.Name.Equals("Type", StringComparison.InvariantCultureIgnoreCase))
                        ?.Label;
                    SubTypeLabel = properties
                        .FirstOrDefault(d => d.Name.Equals("SubType", StringComparison.InvariantCultureIgnoreCase))?.Label;
                    LocationDescriptionLabel = properties
                        .FirstOrDefault(d => d.Name.Equals("LocationDescription", StringComparison.InvariantCultureIgnoreCase))
                        ?.Label;
                    SizeLabel = properties
                        .FirstOrDefault(d => d.Name.Equals("ComponentSize", StringComparison.InvariantCultureIgnoreCase))?.Label;
                    LUnitLabel = properties
                        .FirstOrDefault(d => d.Name.Equals("LocationUnit", StringComparison.InvariantCultureIgnoreCase))?.Label;
                    AreaLabel = properties.FirstOrDefault(d => d.Name.Equals("Area", StringComparison.InvariantCultureIgnoreCase))
                        ?.Label;

                    // Cleared first, so a component with no open DOR or leak does not keep the
                    // previous component's flag.
                    HasDorOrLeak = false;
                    var dorStatus = await _databaseProvider.GetMobileDatabase().DorStatus.GetAsync(Component.ComponentId);

                    if (dorStatus != null)
                    {
                        // OpenLeak is shown only for a leak without a DOR; a DOR, with or without
                        // a leak, shows OnDOR. A status row with neither flag leaves the previous
                        // message text in place, with HasDorOrLeak false.
                        if (dorStatus.Dor || dorStatus.Leak)
                        {
                            HasDorOrLeak = true;
                            DorLeakMessage = !dorStatus.Dor && dorStatus.Leak ? AppResources.OpenLeak : AppResources.OnDOR;
                        }
                    }
                    else
                    {
                        DorLeakMessage = "";
                    }

                    // Works out the position in the tour. Example: ComponentIds [A, B, C] with B
                    // current gives i = 1, a Status formatted with 2 and 3, and both HasPrevious
                    // and HasNext true. With C current, HasNext is false, which disables
                    // NextCommand.
                    var i = _componentTourPackage.ComponentIds.IndexOf(_componentTourPackage.CurrentComponentId);

                    Status = string.Format(AppResources.StatusWofN, (i + 1), _componentTourPackage.ComponentIds.Count, AppResources.Tags);

                    HasPrevious = i != 0;
                    HasNext = !(i + 1 == _componentTourPackage.ComponentIds.Count);

                    // Rewires the location subscription for the new component before the
                    // inspection data loads.
                    InitNavigation();

                    // First throws if no InspectionType lookup has sys code "M21". The catch below
                    // logs and shows the error, and the id stays Guid.Empty, so the next load
                    // tries again.
                    if (_m21InspectionTypeId == Guid.Empty)
                    {
                        var inspectionTypes = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.InspectionType);
                        _m21InspectionTypeId = inspectionTypes.First(t => t.SysCode == "M21").Id;
                    }

                    InspectionWhys = await _databaseProvider.GetMobileDatabase().InspectionWhys.GetRemainingForComponentAsync(Component.ComponentId);

                    RaisePropertyChanged(nameof(HasM21));
                    RaisePropertyChanged(nameof(ShowAvo));
                    RaisePropertyChanged(nameof(NoInspectionsDue));

                    // Background controls are set only while an M21 is due; otherwise
                    // CanSetBackground and BackgroundLabel keep their earlier values.
                    if (HasM21)
                    {
                        if (!_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "BackgroundDisabled"))
                        {
                            var bgOption = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>(
                                "Freedom",
                                "BackgroundOption");
                            var hasNdeOrCvs = _component.GetBoolProperty("ClosedVentSystem") ||
                                              _component.GetBoolProperty("NoDetectableEmissions");

                            // Under the "Only NDE or CVS" option, a component flagged neither
                            // ClosedVentSystem nor NoDetectableEmissions cannot take a background
                            // and shows a Disabled label.
                            if (string.Equals(bgOption,
                                "Only NDE or CVS",
                                StringComparison.InvariantCultureIgnoreCase) && !hasNdeOrCvs)
                            {
                                CanSetBackground = false;
                                BackgroundLabel = "(" + AppResources.Disabled + ")";
                            }
                            else
                            {
                                // The label source is chosen in this order: the first connected
                                // device, if it is an analyzer with a background reading; then a
                                // selected manual analyzer with a manual background PPM; otherwise
                                // the SetBackground prompt text. ExecuteBackgroundCommand repeats
                                // the same order after a background is set.
                                if (_deviceManagerService.ConnectedDevices.Any() &&
                                    _deviceManagerService.ConnectedDevices[0] is IAnalyzerDeviceService analyzer &&
                                    analyzer.LastBackgroundReading.HasValue)
                                {
                                    CanSetBackground = true;
                                    BackgroundLabel = "BG (" + (_deviceManagerService.ConnectedDevices[0] as IAnalyzerDeviceService)?.LastBackgroundReading?.FormatPpm() + ")";
                                }
                                else if (_freedomContext.SelectedManualAnalyzer is { } &&
                                         _freedomContext.ManualBackgroundPpm is { })
                                {
                                    CanSetBackground = true;
                                    BackgroundLabel = "BG (" + _freedomContext.ManualBackgroundPpm?.FormatPpm() + ")";
                                }
                                else
                                {
                                    CanSetBackground = true;
                                    BackgroundLabel = AppResources.SetBackground;
                                }
                            }
                        }
                        else
                        {
                            CanSetBackground = false;
                        }
                    }


                    // The menu is built and published on the main thread, after all the component
                    // data it reads has loaded.
                    LoadInspectionStatus();

                    await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(SetContextMenu);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Not awaited, so the finally clears IsLoading without waiting for the error
                    // dialog to close.
                    _dialogService.ShowUnexpectedException(ex).DontWait();
                }
                finally
                {
                    IsLoading = false;
                }
            });

            // Reads the shown Component and returns the Code of the lookup whose id is stored in
            // the named property. It returns "--" when the property is absent, holds Guid.Empty,
            // or names no stored lookup.
            string GetLookupCode(string property)
            {
                var code = "--";
                if (!Component.ComponentProperties.ContainsKey(property))
                    return code;

                var lookupId = Component.GetGuidProperty(property);
                if (lookupId == Guid.Empty)
                    return code;

                var lookup = _databaseProvider.GetMobileDatabase().Lookups.Get(lookupId);
                if (lookup == null)
                    return code;

                code = lookup.Code;
                return code;
            }

            // The caller continues at once; the data arrives through change notifications as the
            // worker sets each property.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the menu items specific to this page.
        /// </summary>
        private void SetContextMenu()
        {
            // Leak images must be loaded before GetContextMenuItems runs, because it checks them
            // to decide on the Leak Images entry.
            _leakImages = _databaseProvider.GetMobileDatabase().LeakImages.GetForComponent(Component.ComponentId);
            _eventAggregator.GetEvent<SetContextMenuEvent>().Publish(GetContextMenuItems());
        }

        private void ClearContextMenu()
        {
            _leakImages = null;
            // Publishing null removes this page's items; OnNavigatedFrom calls this when the user
            // leaves.
            _eventAggregator.GetEvent<SetContextMenuEvent>().Publish(null);
        }

        /// <summary>
        /// Builds the items in a fixed order: Record Deviation always, then Attempt Repair, Leak
        /// Details and Tour Path, then each enabled extra controller by ascending Priority, then
        /// Search Un-Toured Tags and Leak Images. Each entry after the first has its own condition.
        /// </summary>
        private List<MenuItem> GetContextMenuItems()
        {
            var menuItems = new List<MenuItem>();

            menuItems.Add(new MenuItem { Title = AppResources.RecordDeviation, Command = new DelegateCommand(RecordDeviation) });

            if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "SimpleMaintenanceEnabled"))
            {
                menuItems.Add(new MenuItem { Title = AppResources.AttemptRepair, Command = new DelegateCommand(AttemptRepair) });
            }

            if (!string.IsNullOrEmpty(Component.LeakWorkOrder) || Component.LeakComments.Any())
            {
                menuItems.Add(new MenuItem { Title = AppResources.LeakDetails, Command = new DelegateCommand(LeakDetails) });
            }

            if (Component.OGITourPathDocumentId != Guid.Empty)
            {
                menuItems.Add(new MenuItem { Title = AppResources.TourPath, Command = new DelegateCommand(TourPath) });
            }

            // Each controller item captures its controller and reads Component when clicked, so it
            // acts on the component shown at that moment.
            menuItems.AddRange(_componentMenuItemControllers.Where(c => c.IsEnabled)
                .OrderBy(c => c.Priority).Select(c => new MenuItem
                {
                    Title = c.MenuLabel,
                    Command = new DelegateCommand(() => c.PerformAction(Component))
                }));

            // Any policy other than "none", in any letter case, adds the search entry, and so does
            // an unset setting.
            if (!string.Equals(
                _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>(
                    "Freedom",
                    "DatabaseGenerationPolicy"),
                "none",
                StringComparison.InvariantCultureIgnoreCase))
            {
                menuItems.Add(new MenuItem { Title = AppResources.SearchUnTouredTags, Command = new DelegateCommand(SearchUntouredTags) });
            }

            if (_leakImages.Any())
            {
                menuItems.Add(new MenuItem {Title = AppResources.LeakImages, Command = new DelegateCommand(ShowLeakImages)});
            }

            return menuItems;
        }

        private void ShowLeakImages()
        {
            try
            {
                Log.Info("ShowLeakImages selected from the context menu");
                // Hands the list cached by the last SetContextMenu to the dialog rather than
                // querying again.
                _dialogService.ShowDialog("LeakImageDialog", new DialogParameters{{"LeakImages", _leakImages}});
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
            }
        }

        private async void SearchUntouredTags()
        {
            try
            {
                Log.Info("SearchUntouredTags selected from the context menu");
                await Task.Delay(500);
                await Navigate("SearchPage");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
            }
        }

        private void TourPath()
        {
            try
            {
                Log.Info("TourPath selected from the context menu");
                // The tour path document's content bytes are shown in the image dialog. A missing
                // document throws inside the try and is reported as an unexpected error.
                var documentId = _component.OGITourPathDocumentId;
                var document = _databaseProvider.GetMobileDatabase().Documents.Get(documentId);
                _dialogService.ShowDialog("ImageDialog", new DialogParameters{{ "Image", document.contentBytes}});
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
            }
        }

        private void LeakDetails()
        {
            try
            {
                Log.Info("LeakDetails selected from the context menu");
                var workOrder = string.Empty;
                if (!string.IsNullOrEmpty(Component.LeakWorkOrder))
                {
                    workOrder = AppResources.WorkOrder + ": " + Component.LeakWorkOrder;
                }

                // Comments are reversed before joining, so the last entry in LeakComments is shown
                // first, one per line, below the work order line.
                if (Component.LeakComments != null && Component.LeakComments.Any())
                {
                    var comments = Component.LeakComments.ToList();
                    comments.Reverse();
                    workOrder = $"{workOrder}\n\n{AppResources.Comments}:\n{string.Join("\n", comments)}";
                }

                _dialogService.ShowOk("Leak Details", workOrder);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
            }
        }

        private async void AttemptRepair()
        {
            try
            {
                Log.Info("AttemptRepair selected from the context menu");
                // A cancelled or unfinished attempt returns with nothing else changed.
                var (cancelled, done) = await _attemptController.PerformAttempt(Component);
                if (cancelled || !done)
                {
                    return;
                }

                // Chooses which retest follows a repair. When the newest inspection is an AVO
                // (there is no M21, or the last AVO is later than the last M21's sample start),
                // the component is only marked, so its next AVO records as AvoRetest. Otherwise an
                // M21 retest starts at once.
                if (Component.LastAvoInspection is { } &&
                    (Component.LastM21Inspection is null ||
                     Component.LastAvoInspection.TimeStamp > Component.LastM21Inspection.SampleStartTime!.Value))
                {
                    _freedomContext.NextInspectionAvoRetestComponentId = Component.ComponentId;
                    return;
                }

                // Started on a worker and not awaited. With isRetest true, ExecuteMonitorCommand
                // skips the one-minute wait and forces the "ReT" reason.
                Task.Run(() => ExecuteMonitorCommand(true)).DontWait();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
            }
        }

        private async void RecordDeviation()
        {
            try
            {
                Log.Info("RecordDeviation selected from the context menu");
                var result = await _dialogService.ShowDialogAsync("TextEntryDialog",
                    new DialogParameters
                    {
                        {
                            TextEntryDialogPackage.Key, new TextEntryDialogPackage
                            {
                                Title = AppResources.OGIDeviation,
                                Placeholder = AppResources.WhatIsTheDeviation
                            }
                        }
                    });

                // A cancelled dialog, a missing package or empty text ends here without saving.
                var textEntry = result?.Parameters?.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);
                if (string.IsNullOrEmpty(textEntry?.Text))
                    return;

                // The deviation carries the tech and the time but no component id, so it is saved
                // as a standalone record.
                var deviation = new OGIDeviation
                {
                    Id = Guid.NewGuid(),
                    Timestamp = DateTime.UtcNow,
                    TechId = _freedomContext.CurrentTech.Id,
                    DeviationText = textEntry.Text
                };

                await _databaseProvider.GetMobileDatabase().OgiDeviations.InsertOrUpdateAsync(deviation);
                _toastService.Toast(AppResources.DeviationRecorded);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
            }
        }

        /// <summary>
        /// Runs on a worker, moves CurrentComponentId to the entry after the shown component, and
        /// reloads through OnNavigatedTo. NextCommand's CanExecute, bound to HasNext, keeps the
        /// index inside the list.
        /// </summary>
        private void ExecuteNextCommand()
        {
            Task.Run(() =>
            {
                try
                {
                    var parameters = new Prism.Navigation.NavigationParameters();
                    _componentTourPackage.CurrentComponentId =
                        _componentTourPackage.ComponentIds[
                            _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) + 1];
                    parameters.Add(ComponentTourPackage.Key, _componentTourPackage);
                    OnNavigatedTo(parameters);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    _dialogService.ShowUnexpectedException(ex).DontWait();
                }
            });
        }

        /// <summary>
        /// Moves to the next component whose tour is not complete. Only packages with TourIds take
        /// part; otherwise the method returns at once.
        /// </summary>
        private void GoToNextUnmonitoredComponent()
        {
            Task.Run(() =>
            {
                try
                {
                    if (_componentTourPackage.TourIds == null)
                        return;
                    
                    // The search starts after the shown component and wraps to index 0 past the
                    // end. Example: four ids with the shown one at index 3 gives i = 4, reset to
                    // 0.
                    var i = _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) + 1;
                    if (i >= _componentTourPackage.ComponentIds.Count)
                        i = 0;
                    // Walks ComponentIds from index i through AsCircular and picks the first id
                    // for which IsTourComplete against the package's TourIds is false.
                    var nextId = _componentTourPackage.ComponentIds.AsCircular(i).FirstOrDefault(componentId =>
                        !_databaseProvider.GetMobileDatabase().Components.IsTourComplete(componentId, _componentTourPackage.TourIds));

                    // Reloads only when the chosen id differs from the current one, so a lone
                    // remaining component does not reload itself.
                    if (nextId != _componentTourPackage.CurrentComponentId)
                    {
                        _componentTourPackage.CurrentComponentId = nextId;
                        var parameters = new Prism.Navigation.NavigationParameters {{ComponentTourPackage.Key, _componentTourPackage}};
                        OnNavigatedTo(parameters);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    _dialogService.ShowUnexpectedException(ex).DontWait();
                }
            });
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            // Clears the published menu so these items do not stay up on the next page.
            ClearContextMenu();
        }

        /// <summary>
        /// Mirrors ExecuteNextCommand but steps one entry back; HasPrevious, through CanExecute,
        /// keeps the index at zero or above.
        /// </summary>
        private void ExecutePreviousCommand()
        {
            Task.Run(() =>
            {
                try
                {
                    var parameters = new Prism.Navigation.NavigationParameters();
                    _componentTourPackage.CurrentComponentId =
                        _componentTourPackage.ComponentIds[
                            _componentTourPackage.ComponentIds.IndexOf(Component.ComponentId) - 1];
                    parameters.Add(ComponentTourPackage.Key, _componentTourPackage);

                    OnNavigatedTo(parameters);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    _dialogService.ShowUnexpectedException(ex).DontWait();
                }
            });
        }

        private void ExecuteViewFullDetails()
        {
            // IsLoading disables the load-dependent commands during navigation. The continuation
            // clears it whether the navigation succeeds or fails.
            IsLoading = true;
            var parameters = new Prism.Navigation.NavigationParameters {{ComponentTourPackage.Key, _componentTourPackage}};
            Navigate("ComponentDetailsPage", parameters)
                .ContinueWith(t => { IsLoading = false; });
        }

        /// <summary>
        /// Shows whichever of the latest M21 and latest AVO is newer, in local time with the g
        /// format. Example: an M21 started at 10:00 with net reading 12.345 and an AVO at 09:00
        /// shows "M21 &lt;time&gt;: 12.35". Equal times, or an M21 with no start time, show the
        /// AVO. With neither, the status is "--".
        /// </summary>
        private void LoadInspectionStatus()
        {
            // Casts to the concrete Data.Models.Component; an IComponent of any other type throws
            // InvalidCastException here.
            var lastM21 = ((Data.Models.Component)Component).ComponentInspections
                .OrderBy(ci => ci.SampleStartTime)
                .LastOrDefault();
            var lastAvo = ((Data.Models.Component)Component).AVOInspections
                .OrderBy(ci => ci.TimeStamp)
                .LastOrDefault();

            if (lastM21 is { } && lastAvo == null)
                InspectionStatus = string.Format("M21 {0:g}: {1:F2}",
                    lastM21.SampleStartTime!.Value.ToLocalTime(), lastM21.NetReading);
            else if (lastM21 == null && lastAvo != null)
                InspectionStatus = string.Format("AVO {0:g}: {1}", lastAvo.TimeStamp.ToLocalTime(), lastAvo.Pass ? AppResources.Pass : AppResources.Fail);
            else if (lastM21 != null && lastAvo != null)
            {
                if (lastM21.SampleStartTime > lastAvo.TimeStamp)
                    InspectionStatus = string.Format("M21 {0:g}: {1:F2}",
                        lastM21.SampleStartTime!.Value.ToLocalTime(), lastM21.NetReading);
                else
                    InspectionStatus = string.Format("AVO {0:g}: {1}", lastAvo.TimeStamp.ToLocalTime(),
                        lastAvo.Pass ? AppResources.Pass : AppResources.Fail);
            }
            else
            {
                InspectionStatus = "--";
            }

            // Raised here as well because both inspection lists feed these properties.
            RaisePropertyChanged(nameof(HasM21));
            RaisePropertyChanged(nameof(ShowAvo));
            RaisePropertyChanged(nameof(NoInspectionsDue));
        }

        /// <summary>
        /// For Component, the base comparison is bypassed, and the value is always stored and
        /// raised, so reassigning the same or an equal component still notifies the view. Every
        /// other property keeps the base behaviour.
        /// </summary>
        protected override bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (propertyName == nameof(Component))
            {
                storage = value;
                RaisePropertyChanged(propertyName);
                return true;
            }

            return base.SetProperty(ref storage, value, propertyName);
        }

        private async void ExecuteBackgroundCommand()
        {
            try
            {
                // After the controller returns, the label is rebuilt with the same source order as
                // in OnNavigatedToAsync.
                await _backgroundPpmController.SetBackgroundPpm();

                if (_deviceManagerService.ConnectedDevices.Any() &&
                    _deviceManagerService.ConnectedDevices[0] is IAnalyzerDeviceService analyzer &&
                    analyzer.LastBackgroundReading.HasValue)
                {
                    BackgroundLabel = "BG (" + (_deviceManagerService.ConnectedDevices[0] as IAnalyzerDeviceService)?.LastBackgroundReading?.FormatPpm() + ")";
                }
                else if (_freedomContext.SelectedManualAnalyzer is { } && _freedomContext.ManualBackgroundPpm is { })
                {
                    BackgroundLabel = "BG (" + _freedomContext.ManualBackgroundPpm?.FormatPpm() + ")";
                }
                else
                {
                    BackgroundLabel = AppResources.SetBackground;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                await _dialogService.ShowUnexpectedException(ex);
            }
        }

        #region ManualPpm

        private bool _hasDistance;
        private bool _hasBearing;
        private double _distance;
        private double _bearing;
        private string _bearingFromNorth;
        private bool _hasCoordinates;
        /// <summary>
        /// Copies of the component coordinates, set by InitNavigation for binding.
        /// </summary>
        private decimal _latitude;
        private decimal _longitude;

        public bool HasDistance
        {
            get => _hasDistance;
            set => SetProperty(ref _hasDistance, value);
        }

        public bool HasBearing
        {
            get => _hasBearing;
            set => SetProperty(ref _hasBearing, value);
        }

        public double Distance
        {
            get => _distance;
            set => SetProperty(ref _distance, value);
        }

        public string BearingFromNorth
        {
            get => _bearingFromNorth;
            set => SetProperty(ref _bearingFromNorth, value);
        }

        /// <summary>
        /// Distance is already in metres (Location.DistanceTo); rounded to one decimal, so 30.48 gives 30.5.
        /// </summary>
        public string DistanceString => string.Format(AppResources.BearingInX, Math.Round(Distance, 1),
            BearingFromNorth);

        public bool HasCoordinates
        {
            get => _hasCoordinates;
            set
            {
                SetProperty(ref _hasCoordinates, value);
                RaisePropertyChanged(nameof(ShowCompass));
            }
        }

        /// <summary>
        /// True only when the component has coordinates and maps are not available; the
        /// HasCoordinates setter raises it.
        /// </summary>
        public bool ShowCompass => HasCoordinates && !_availableServices.IsMapsAvailable();

        public double Bearing
        {
            get => _bearing;
            set => SetProperty(ref _bearing, value);
        }

        public decimal Latitude
        {
            get => _latitude;
            set => SetProperty(ref _latitude, value);
        }

        public decimal Longitude
        {
            get => _longitude;
            set => SetProperty(ref _longitude, value);
        }

        /// <summary>
        /// Resubscribes to location events for the current component. EndNavigation runs first, so
        /// repeated loads do not stack duplicate handlers. A zero latitude or longitude counts as
        /// no coordinates and leaves no subscription.
        /// </summary>
        private void InitNavigation()
        {
            EndNavigation();
            if (_component.Latitude == decimal.Zero || _component.Longitude == decimal.Zero)
            {
                HasCoordinates = false;
                return;
            }

            Latitude = _component.Latitude;
            Longitude = _component.Longitude;
            HasCoordinates = true;
            HasDistance = _locationService.HasLocationFix;
            // With a fix or bearing already known, the handlers are called directly once, so
            // distance and bearing show before the first event arrives.
            if (HasDistance)
            {
                LocationService_LocationChanged(null, null);
            }

            HasBearing = _locationService.HasBearing;
            if (HasBearing)
            {
                LocationService_BearingChanged(null, _locationService.LastBearing ?? 0);
            }

            _locationService.LocationChanged += LocationService_LocationChanged;
            _locationService.BearingChanged += LocationService_BearingChanged;
        }

        /// <summary>
        /// Ignores the event's value and recomputes the bearing from the current position to the
        /// component's coordinates.
        /// </summary>
        private void LocationService_BearingChanged(object sender, double e)
        {
            HasBearing = true;
            Bearing = _locationService.BearingTo((double) _component.Latitude, (double) _component.Longitude);
        }

        /// <summary>
        /// Sets Distance and BearingFromNorth, then raises DistanceString, since that string is
        /// computed from both.
        /// </summary>
        private void LocationService_LocationChanged(object sender, LocationInfo e)
        {
            HasDistance = true;
            Distance = _locationService.DistanceTo((double) _component.Latitude, (double) _component.Longitude);
            BearingFromNorth =
                _locationService.GetBearingFromNorthText((double) _component.Latitude, (double) _component.Longitude);
            RaisePropertyChanged(nameof(DistanceString));
        }

        private void EndNavigation()
        {
            _locationService.LocationChanged -= LocationService_LocationChanged;
            _locationService.BearingChanged -= LocationService_BearingChanged;
        }

        /// <summary>
        /// Runs one M21 inspection. The checks come in this order: connection (or a manual-entry
        /// analyzer), ignition, background, the one-minute spacing and calibration. It then runs
        /// pre-inspection controllers, settles the reason, takes the reading by monitor dialog or
        /// manual PPM, and runs post-inspection controllers. Each failed check shows a message and
        /// returns, and the finally publishes InspectionFlowComplete and clears the guard.
        /// </summary>
        private async void ExecuteMonitorCommand(bool isRetest = false)
        {
            lock (_sync)
            {
                if (_isMonitoring)
                    return;
                _isMonitoring = true;
            }

            try
            {
                _eventAggregator.GetEvent<InspectionFlowStarted>().Publish();
                // Only the first connected device is used, and only when it is an
                // IPhxDeviceService; anything else counts as no instrument.
                var instrument = _deviceManagerService.ConnectedDevices?.FirstOrDefault() as Cyvotro.Common.Devices.Services.IPhxDeviceService;
                var isManual = false;
                
                if (instrument is null)
                {
                    //No instrument connected, fall back to manual entry if any analyzer allows it.
                    var analyzers = (await _databaseProvider.GetMobileDatabase().Analyzers.GetAllAsync()).Where(a => a.AllowManualEntry).ToList();
                    // With no instrument, the M21 proceeds in manual mode when at least one stored
                    // analyzer allows manual entry.
                    if (!analyzers.Any())
                    {
                        _dialogService.ShowOk(AppResources.NotConnected,
                            AppResources.YouMustBeConnectedToAnalyzerToperformM21);
                        return;
                    }

                    isManual = true;
                }

                // isManual false means instrument is not null here, so the null-forgiving access
                // is reached only with an instrument.
                if (!isManual && !instrument!.IsRunning)
                {
                    _dialogService.ShowOk(AppResources.NotIgnited,
                        AppResources.YourAnalyzerMustbeIgnitedToPerformM21);
                    return;
                }

                if (!_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "BackgroundDisabled"))
                {
                    #region Background Checks
                    //Check 1: Listen to setting for how strict we want to be about checking background.
                    var bgOption = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<string>(
                        "Freedom",
                        "BackgroundOption");
                    var hasNdeOrCvs = _component.GetBoolProperty("ClosedVentSystem") ||
                                      _component.GetBoolProperty("NoDetectableEmissions");

                    // When this ends up true, a required background is missing, and the flow stops
                    // asking the user to set one.
                    var hasBackground = false;
                    {
                        //Check 2: Has Background
                        var background = !isManual ? (decimal?) instrument!.LastBackgroundReading : _freedomContext.ManualBackgroundPpm;
                        // When the option is unset or "All", every component needs a background.
                        // Under "Only NDE or CVS", only NDE or CVS components need one, and a
                        // background already set is cleared before any other component is
                        // monitored. Any other option value needs none.
                        if (string.IsNullOrEmpty(bgOption) || //bg option not set default to all
                            string.Equals(bgOption, "All", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (background is null)
                                hasBackground = true;
                        }

                        if (string.Equals(bgOption, "Only NDE or CVS", StringComparison.InvariantCultureIgnoreCase) && hasNdeOrCvs &&
                            background == null)
                        {
                            hasBackground = true;
                        }
                        else if (string.Equals(bgOption, "Only NDE or CVS", StringComparison.InvariantCultureIgnoreCase) && !hasNdeOrCvs && background != null)
                        {
                            //We have already set background, need to reset it because it shouldn't be set om comps with CVS or NDE
                            if (isManual)
                            {
                                _freedomContext.ManualBackgroundPpm = null;
                            }
                            else
                            {
                                instrument!.LastBackgroundReading = null;
                            }
                        }
                    }
                    

                    if (hasBackground)
                    {
                        _dialogService.ShowOk(AppResources.SetBackground, AppResources.BackgroundPpmMustBeSetBeforePerformingM21);
                        return;
                    }
                    #endregion
                }

                // Blocks a second M21 within one minute of the last one unless this is a retest.
                // Example: a last M21 taken 20 seconds ago gives a message with about 00:00:40
                // left.
                if (Component.LastM21Inspection?.UtcDateTime != null)
                {
                    if ((DateTime.UtcNow - Component.LastM21Inspection.UtcDateTime) < TimeSpan.FromMinutes(1) && !isRetest)
                    {
                        _dialogService.ShowOk($"{AppResources.SlowDownSpeedy}", $"{AppResources.PleaseWaitMultipleInspectionsCannotBePerformed} {TimeSpan.FromMinutes(1) - (DateTime.UtcNow - Component.LastM21Inspection.UtcDateTime)} {AppResources.LeftToWait}", null);
                        return;
                    }
                }

                // Both calibration checks apply only when the M21FailSafe setting is on. A null
                // ConnectedAnalyzerPassedCalibration does not block.
                var m21StartupCheckEnabled = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("Freedom", "M21FailSafe");
                if (!_freedomContext.ConnectedAnalyzerCalibrated && m21StartupCheckEnabled)
                {
                    Log.Info("No calibrations today on this analyzer, cancelling monitor");
                    _dialogService.ShowOk(AppResources.PhxNotCalibratedToday, AppResources.TheConnectednalyzerMustbeCalibrated);
                    return;
                }

                if (_freedomContext.ConnectedAnalyzerPassedCalibration is { } &&
                    _freedomContext.ConnectedAnalyzerPassedCalibration == false && m21StartupCheckEnabled)
                {
                    Log.Info("Analyzer failed daily calibration, cancelling monitor");
                    _dialogService.ShowOk(AppResources.FailedDailyCalibration, AppResources.AnalyzerMustHavePassingDailyCalibration);
                    return;
                }

                // Instrument stays null for manual entry; ManualPpmInspection fills it from the
                // analyzer picked in the dialog.
                var inspection = new ComponentInspection
                {
                    Id = Guid.NewGuid(),
                    ComponentId = Component.ComponentId,
                    Component = Component,
                    Instrument = isManual ? null : instrument!.SerialNumber,
                    InspectorIdString =  _freedomContext.CurrentTech.Id.ToString(),
                    BarcodeScanned = string.Equals(Component.Tag, _freedomContext.LastScannedTag, StringComparison.InvariantCultureIgnoreCase)
                };

                //Present pre inspection controllers
                var preInspectionComplete =
                    await PreInspectionHelper.StartPreInspectionFlow(Log, _preInspectionControllers, Component, inspection);
                if (!preInspectionComplete)
                    return;

                var reasonLookups = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.M21Why);
                // The reason is the first M21Why lookup that matches a remaining M21 why. A retest
                // replaces it with the "ReT" lookup and stops when that lookup is absent.
                var reasonWhy = reasonLookups.FirstOrDefault(r =>
                    InspectionWhys.Any(i => i.WhyId == r.Id && i.InspectionTypeId == _m21InspectionTypeId));

                if (isRetest)
                {
                    reasonWhy = reasonLookups.FirstOrDefault(w => w.SysCode == "ReT");
                    if (reasonWhy is null)
                        return;
                }

                if (reasonWhy is null)
                {
                    var simpleSettings = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetAllAsync("SymbioticMode");
                    if (simpleSettings.Any(s => string.Equals(s.Value, bool.TrueString,
                        StringComparison.InvariantCultureIgnoreCase)))
                    {
                        //Symbiotic Mode -- we know the reason is external
                        reasonWhy = reasonLookups.FirstOrDefault(r => r.SysCode == "External");
                    }
                    else
                    {
                        // Every M21Why description is offered; a blank or cancelled choice stops
                        // the flow.
                        var selectedStringReason = await _dialogService.ShowChoiceAsync(AppResources.SelectInspectionWhy, AppResources.WhyAreYouInspectingThisComponent,
                            reasonLookups.Select(r => r.Description).ToList(), true);
                        if (string.IsNullOrWhiteSpace(selectedStringReason))
                            return;
                        reasonWhy = reasonLookups.FirstOrDefault(r => r.Description == selectedStringReason);
                    }
                    
                    if (reasonWhy == null)
                        return;
                }

                inspection.M21Why = reasonWhy.Id;

                // With an instrument, the monitor dialog receives the inspection and the component
                // and hands back the completed inspection. An empty result means it was cancelled.
                if (!isManual)
                {
                    var parameters = new DialogParameters {{"Inspection", inspection},
                            { nameof(Component), Component}};

                    var result = await _dialogService.ShowDialogAsync("M21MonitorDialog", parameters);
                    if (result.Parameters is null || !result.Parameters.Any())
                        return;

                    inspection = result.Parameters.GetValue<ComponentInspection>("Inspection");
                }
                else
                {
                    // Manual mode builds and saves the reading itself and returns null on cancel.
                    inspection = await ManualPpmInspection(inspection);
                }

                if (inspection is null)
                    return;

                // Added to the in-memory list, so HasM21 turns false and the status line picks up
                // the new inspection.
                Component.ComponentInspections.Add(inspection);
                LoadInspectionStatus();
                _eventAggregator.GetEvent<ComponentHistoryChangedEvent>().Publish(Component);

                // The post-inspection flow is awaited here, so the guard stays set until it ends.
                var (isCanceled, isRetestNeeded) =
                    await PostInspectionHelper.StartPostInspectionFlow(Log, _postInspectionControllers, inspection, null, Component);
                // Moves on when nothing else is due; an AVO still due keeps this component shown.
                // A retest clears the guard before queuing a new run, so that run is not rejected
                // as a duplicate.
                if (!isCanceled && !isRetestNeeded && !ShowAvo)
                {
                    GoToNextUnmonitoredComponent();
                }
                else if (!isCanceled && isRetestNeeded)
                {
                    _isMonitoring = false;
                    Task.Run(() => ExecuteMonitorCommand(true)).DontWait();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                await _dialogService.ShowUnexpectedException(ex);
            }
            finally
            {
                _eventAggregator.GetEvent<InspectionFlowComplete>().Publish();
                _isMonitoring = false;
            }
        }

        /// <summary>
        /// Collects one manual PPM reading and saves it as an M21 inspection. It sets target times,
        /// asks for the reading, asks for a dwell reading on deflection, and decides the leak flag.
        /// It returns null, with nothing saved, when either dialog is cancelled.
        /// </summary>
        private async Task<ComponentInspection?> ManualPpmInspection(ComponentInspection inspection)
        {
            #region BeginInspection

            int? sampleTime = default;
            try
            {
                // The sample time comes from SampleMonitoringTimes by component type and size
                // value; a size lookup with an empty id uses NaN as the size. Any failure is
                // logged, and the default sample time is used instead.
                var size = await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(inspection.Component.GetGuidPropertyOrDefault("ComponentSize"));
                var sizeValue = double.NaN;
                if (size.Id != Guid.Empty)
                {
                    sizeValue = Convert.ToDouble(size.DisplayValue);
                }

                sampleTime = _databaseProvider.GetMobileDatabase().SampleMonitoringTimes.Get(inspection.Component.Type, sizeValue);
            }
            catch (Exception exception)
            {
                Log.Error("Caught an exception trying to get the sample time: " + exception.Message, exception);
            }

            var commonInspectionElements = _databaseProvider.GetMobileDatabase().CommonInspectionElements.Get();
            var deflectionPpm = commonInspectionElements.DeflectionPpm;
            inspection.TargetDwellTime = commonInspectionElements.DwellTime;
            inspection.TargetSampleTime = sampleTime ?? commonInspectionElements.DefaultSampleTime;

            #endregion

            await Task.Delay(500);

            // The Cancel button wording depends on whether a manual analyzer is already selected.
            var manualCancelText = _freedomContext.SelectedManualAnalyzer != null
                ? AppResources.CancelInspection
                : AppResources.CancelINeedToConnect;

            var ppmResult = await _dialogService.ShowDialogAsync("ManualPpmDialog",
                new DialogParameters
                {
                    {
                        "Message", string.Format(AppResources.MonitorTagForSeconds,
                            _component.Tag, inspection.TargetSampleTime)
                    },
                    {"CancelButtonText", manualCancelText}
                });
            // Both PPM and Analyzer must come back, or the inspection is dropped.
            if (ppmResult is null ||
                !ppmResult.Parameters.ContainsKey("PPM") ||
                !ppmResult.Parameters.ContainsKey("Analyzer"))
            {
                return null;
            }


            var manualPpm = ppmResult.Parameters.GetValue<decimal>("PPM");
            var analyzer = ppmResult.Parameters.GetValue<Analyzer>("Analyzer");

            inspection.Instrument = analyzer.SerialNumber;
            // No manual background counts as 0. Example: a background of 2 and a reading of 150
            // give MaxReading 150 and NetReading 148. Start and end share one instant because the
            // reading is a single value.
            inspection.BackgroundReading = _freedomContext.ManualBackgroundPpm == null ? 0f : (float) _freedomContext.ManualBackgroundPpm;
            inspection.MaxReading = (float) manualPpm;
            inspection.NetReading = (float) manualPpm - inspection.BackgroundReading.Value;
            inspection.SampleEndTime = inspection.SampleStartTime = DateTime.UtcNow;
            inspection.UtcDateTime = inspection.SampleStartTime;

            //Detect and prompt for deflection
            double leakPpm = 100;
            // leakPpm defaults to 100. The component's TriggerPpm replaces it unless the value is
            // 1 or less or cannot be converted, in which case 100 stays.
            try
            {
                leakPpm = Convert.ToDouble(inspection.Component.TriggerPpm);
                if (leakPpm <= 1)
                {
                    leakPpm = 100;
                }
            }
            catch
            {
                //Ignored.
            }

            // A reading above deflection PPM plus background asks for a second reading at the
            // highest-emission spot. Example: deflection 50, background 2 and a reading of 60 give
            // 60 > 52, so the dwell prompt shows. A dwell reading of 80 then makes MaxReading 80
            // and NetReading 78.
            if (manualPpm > (decimal) deflectionPpm + (decimal) inspection.BackgroundReading.Value)
            {
                Log.Info(
                    $"Deflection detected on {inspection.Component.Tag} ({inspection.ComponentId}), max reading is {inspection.MaxReading}, deflection ppm is {deflectionPpm}, background is {inspection.BackgroundReading}");
                var dwellTime = inspection.TargetDwellTime;
                // A zero target dwell time is shown to the user as 10 seconds.
                if (dwellTime == 0)
                    dwellTime = 10;
                await Task.Delay(500);
                ppmResult = await _dialogService.ShowDialogAsync("ManualPpmDialog",
                    new DialogParameters
                    {
                        {"Title", AppResources.DeflectionDetected},
                        {"Message", string.Format(AppResources.PlaceProbeAtAreaOfHighestEmissionLeaveSeconds, dwellTime)},
                        {"CancelButtonText", AppResources.CancelInspection},
                        {"ShowAnalyzerSelection", false}
                    });

                // Even with analyzer selection hidden, the result must carry Analyzer, or the
                // inspection is dropped.
                if (ppmResult is null ||
                    !ppmResult.Parameters.ContainsKey("PPM") || !ppmResult.Parameters.ContainsKey("Analyzer"))
                {
                    return null;
                }

                var dwellResult = ppmResult.Parameters.GetValue<decimal>("PPM");
                inspection.DwellStartTime = inspection.DwellEndTime = DateTime.UtcNow;
                inspection.MaxReading = dwellResult > manualPpm ? (float) dwellResult : (float) manualPpm;
                inspection.NetReading = inspection.MaxReading.Value - inspection.BackgroundReading.Value;
            }

            // The reading is a leak when MaxReading is at least leak PPM plus background.
            // Continuing the example, 80 against 100 + 2 = 102 is not a leak; a reading of 102 or
            // more would be.
            if (inspection.MaxReading >= (float) leakPpm + inspection.BackgroundReading)
            {
                Log.Info(
                    $"Leak detected on {inspection.Component.Tag} ({inspection.ComponentId}), max reading is {inspection.MaxReading}, leak ppm is {leakPpm}, background is {inspection.BackgroundReading}");
                inspection.IsLeak = true;
            }
            else
            {
                inspection.IsLeak = false;
            }

            // First throws if no M21Variance lookup has sys code "None". The exception reaches
            // ExecuteMonitorCommand's catch, and the inspection is not saved.
            inspection.M21Variance =
                (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.M21Variance)).First(l =>
                    l.SysCode == "None").Id;
            // Compared with the localized Extension text, so ProbeType must hold that same
            // resource string.
            inspection.ExtensionProbeUsed = _freedomContext.ProbeType == AppResources.Extension;

            Log.Info($"Saving manual PPM inspection: tag={inspection.Component.Tag} ({inspection.ComponentId}) barcode={inspection.BarcodeScanned}");
            await _databaseProvider.GetMobileDatabase().Inspections.InsertOrUpdateAsync(inspection);
            if (inspection.Latitude is { } && inspection.Latitude != 0 &&
                inspection.Longitude is { } && inspection.Longitude != 0)
            {
                await _databaseProvider.GetMobileDatabase().Components.UpdateComponentLocationAsync(inspection, (Data.Models.Component) inspection.Component);
            }

            Log.Info(
                $"Manual M21 {(inspection.IsLeak.Value ? "Leak" : "Pass")} saved for {inspection.Component.Tag} ({inspection.ComponentId})");
            _toastService.Toast(string.Format(AppResources.ManualM21Saved2,
                inspection.IsLeak.Value ? AppResources.Leak : AppResources.Pass,
                inspection.Component.Tag));

            return inspection;
        }

        /// <summary>
        /// Lock object shared by the PerformAvo and ExecuteMonitorCommand guards.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Cached id of the OGI AVO type; it stays null until RecordAvo finds it.
        /// </summary>
        private Guid? _ogiTypeId = null;

        #endregion
    }
}
