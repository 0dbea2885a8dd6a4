/*
 * Backs a list page of the components that belong to a set of tours: it loads light component
 * headers, wraps them in list items, filters them by status flags and a tag substring, sorts them,
 * and hands them to the view in pages of fifteen. Loading starts in OnNavigatedToAsync on a
 * background task, which builds _allComponents; FilterComponents narrows that into Components, and
 * LoadNextComponentSet copies slices of Components into ViewedComponents, the collection the view
 * binds to. Selecting an item opens a component page with the whole filtered id list and remembers
 * its position, so the next arrival scrolls back to it through DoUiScroll. The add command asks
 * for a reason and a location unit, builds a component whose tag is unique within that unit,
 * stores it with a tour mapping and opens its details page.
 */
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Extensions.DateTime;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Views.Dialog;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WDia = System.Diagnostics;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.ViewModels
{
    public partial class ComponentListPageViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Replaced only when navigation supplies a "tours" parameter; on any other arrival the
        /// previous list is reused, so it must already be set once before OnNavigatedToAsync,
        /// SelectedComponent or the add command read it.
        /// </summary>
        private List<TourExt> _tours;
        private readonly ComponentFactory _componentFactory;
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        private readonly ILocationService _locationService;
        private bool _filterMonitored;
        private bool _filterNew;
        private bool _filterEdited;
        private bool _filterLeaking;
        private bool _filterPassed;
        private bool _filterRepaired;
        private bool _filterUnmonitored = true;
        /// <summary>
        /// Number of pages already taken from Components; FilterComponents resets it to zero before
        /// loading the first page again.
        /// </summary>
        private int _loadCount;
        /// <summary>
        /// Used as the comparer for Tag inside each LUnit or Sequence group when FilterComponents
        /// sorts.
        /// </summary>
        private readonly NaturalComparer _naturalComparer = new NaturalComparer();
        /// <summary>
        /// Page size: with 40 filtered components the pages hold 15, 15 and 10 items.
        /// </summary>
        private readonly int _loadIncrement = 15;

        #endregion

        #region Public Properties

        /// <summary>
        /// The paged prefix of Components that the view shows; every change to it happens under a
        /// lock on itself and on the main thread.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ComponentListItemViewModel> ViewedComponents { get; } = new System.Collections.ObjectModel.ObservableCollection<ComponentListItemViewModel>();

        /// <summary>
        /// Every item for the current tours, unfiltered; FilterComponents always starts from this
        /// list, so a filter can be widened again without reloading.
        /// </summary>
        private List<ComponentListItemViewModel> _allComponents;

        private string _textFilter;

        /// <summary>
        /// The filtered and sorted list; selection, the add command and the scroll logic take ids
        /// and indexes from this list, not from ViewedComponents.
        /// </summary>
        private List<ComponentListItemViewModel> _components;

        private string _safetyEquipment;

        private readonly IDatabaseProvider _databaseProvider;

        private bool _isBusy;

        private bool _hideList;

        /// <summary>
        /// Position in Components of the last selected item, kept across navigation so
        /// ScrollComponentIntoView can bring it back into view.
        /// </summary>
        private int? _scrollToComponentIndex;

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// Computed, so the code raises its change by hand after ViewedComponents changes and after
        /// _hideList is set; it is false while a selection is navigating away.
        /// </summary>
        public bool ShowList => ViewedComponents.Any() && !_hideList;
        private bool _isNavigating;
        public bool IsNavigating
        {
            get => _isNavigating;
            set => SetProperty(ref _isNavigating, value);
        }

        public string SafetyEquipment
        {
            get => _safetyEquipment;
            set
            {
                SetProperty(ref _safetyEquipment, value);
                RaisePropertyChanged(nameof(HasSafetyEquipment));
            }
        }

        public bool HasSafetyEquipment => !string.IsNullOrWhiteSpace(SafetyEquipment);
        /// <summary>
        /// Returns the localized resource unchanged, except that one exact resource text is
        /// replaced by a fixed alternative text.
        /// </summary>
        public string SearchTagsLocalizationOverride
        {
            get
            {
                var currentLocalization = AppResources.SearchTagsInCurrentTour;
                if (currentLocalization == "Buscar etiquetas en Current Tour:")
                {
                    currentLocalization = "Buscar etiquetas en el Recorrido Actual:";
                }
                return currentLocalization;
            }
        }
        /// <summary>
        /// The status flags are combined with OR in FilterComponents; by default only
        /// FilterUnmonitored is on, so the first list shows items whose tour is not complete.
        /// </summary>
        public bool FilterEdited
        {
            get => _filterEdited;
            set => SetProperty(ref _filterEdited, value);
        }

        public bool FilterLeaking
        {
            get => _filterLeaking;
            set => SetProperty(ref _filterLeaking, value);
        }

        public bool FilterMonitored
        {
            get => _filterMonitored;
            set => SetProperty(ref _filterMonitored, value);
        }

        public bool FilterNew
        {
            get => _filterNew;
            set => SetProperty(ref _filterNew, value);
        }

        public bool FilterPassed
        {
            get => _filterPassed;
            set => SetProperty(ref _filterPassed, value);
        }

        public bool FilterRepaired
        {
            get => _filterRepaired;
            set => SetProperty(ref _filterRepaired, value);
        }

        public bool FilterUnmonitored
        {
            get => _filterUnmonitored;
            set => SetProperty(ref _filterUnmonitored, value);
        }

        /// <summary>
        /// Total number of monitored component in the current list
        /// </summary>
        public int MonitoredCount => Components.Count(c => c.Component.IsMonitored);
        /// <summary>
        /// Total number of unmonitored component in the current list
        /// </summary>
        public int UnmonitoredCount => Components.Count(c => !c.Component.IsMonitored);
        /// <summary>
        /// Total number of edited component in the current list
        /// </summary>
        public int EditedCount => Components.Count(c => c.Component.IsEdited);
        /// <summary>
        /// Total number of new component in the current list
        /// </summary>
        public int NewCount => Components.Count(c => c.Component.IsNew);
        /// <summary>
        /// Total number of leaked component in the current list
        /// </summary>
        public int LeakedCount => Components.Count(c => c.Component.IsLeaking);
        /// <summary>
        /// Total number of passed component in the current list
        /// </summary>
        public int PassedCount => Components.Count(c => c.Component.IsMonitored && !c.Component.IsLeaking);
        /// <summary>
        /// Total number of repaired component in the current list
        /// </summary>
        public int RepairCount => Components.Count(c => c.Component.IsRepaired);
        /// <summary>
        /// Total number of all component in the current list
        /// </summary>
        public int TotalCount => Components.Count;

        /// <summary>
        /// Refilters only when the value actually changes, and that pass also reloads the remaining
        /// inspection reasons.
        /// </summary>
        public string TextFilter
        {
            get => _textFilter;
            set
            {
                if (SetProperty(ref _textFilter, value))
                    FilterComponents();
            }
        }

        /// <summary>
        /// Null until FilterComponents runs for the first time, so the count properties and
        /// LoadNextComponentSet depend on a filter pass having happened.
        /// </summary>
        public List<ComponentListItemViewModel> Components
        {
            get => _components;
            protected set => SetProperty(ref _components, value);
        }

        /// <summary>
        /// The getter always returns null, so the list never keeps a visible selection; setting an
        /// item starts navigation to that component's page.
        /// </summary>
        public ComponentListItemViewModel SelectedComponent
        {
            get => null;
            set
            {
                //value is an odd thing... when we null out it towards the end of this function, it calls this method again..
                //if you don't return, it causes a stack overflow error. So be careful when removing this.
                if (value == null)
                    return;

                // Hides the list while navigating away; OnNavigatedToAsync sets _hideList back to
                // false.
                _hideList = true;
                RaisePropertyChanged(nameof(ShowList));

                IsBusy = true;
                RaisePropertyChanged(nameof(SelectedComponent));

                var navParams = new Prism.Navigation.NavigationParameters();
                // The package carries every id in the filtered list, not only the viewed page, so
                // the next page can move between all matching components.
                var package = new ComponentTourPackage
                {
                    CurrentComponentId = value.Component.Id,
                    ComponentIds = Components.Select(c => c.Component.Id).ToList(),
                    TourIds = _tours.Select(t => t.Id).ToList()
                };
                navParams.Add(ComponentTourPackage.Key, package);

                RaisePropertyChanged(nameof(SelectedComponent));

                // IndexOf uses the filtered list, so the index stays valid only while the same
                // filter and order apply on return; ScrollComponentIntoView clamps it when the
                // list has shrunk.
                _scrollToComponentIndex = Components.IndexOf(value);


                var sw = WDia.Stopwatch.StartNew();
                // The continuation clears IsBusy when the navigation task ends, whether it
                // completed or failed.
                Navigate("BasicComponentPage", navParams).ContinueWith(t =>
                {
                    sw.Stop();
                IsBusy = false;
			});
            }
        }

        #endregion

        #region Commands

        public DelegateCommand AddCommand { get; }
        public DelegateCommand FilterCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Both commands are built here and have no can-execute condition; rights are checked
        /// inside ExecuteAddCommand instead.
        /// </summary>
        public ComponentListPageViewModel(INavigationService navigationService, ILoggingService loggingService, IDialogService dialogService, FreedomContext freedomContext, ComponentFactory componentFactory, ILocationService locationService, IDatabaseProvider databaseProvider) : base(navigationService, loggingService)
        {
            _dialogService = dialogService;
            _freedomContext = freedomContext;
            _componentFactory = componentFactory;
            _locationService = locationService;
            _databaseProvider = databaseProvider;
            AddCommand = new DelegateCommand(ExecuteAddCommand);
            FilterCommand = new DelegateCommand(ExecuteFilterCommand);
        }
        #endregion
        #region Commands
        /// <summary>
        /// Only an approver or a suggester may add. The flow is: choose an active reason, choose a
        /// location unit, build the component, give it a unique tag, then save and navigate on the
        /// main thread.
        /// </summary>
        public async void ExecuteAddCommand()
        {
            // A null current tech is treated the same as one without either right.
            if (_freedomContext.CurrentTech == null ||
                (!_freedomContext.CurrentTech.IsApprover && !_freedomContext.CurrentTech.IsSuggester))
            {
                _dialogService.ShowOk(AppResources.NotAuthorized, AppResources.YouMustBeSuggester);
                return;
            }

            try
            {
                IsBusy = true;

                // The choice list shows descriptions, excluding entries whose display value is
                // blank or "<None>".
                var whyList = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy))
                    .Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && l.DisplayValue != "<None>")
                    .Select(l => l.Description).ToList();

                var result = await _dialogService.ShowChoiceAsync(AppResources.SelectAnActiveWhy,
                    AppResources.SelectAReasonWhy, whyList,true);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    var whyListNew =
                        await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ActiveWhy);

                    // The lookups are read again and matched by description; First throws when
                    // nothing matches, and the outer catch logs that and shows the error dialog.
                    var selectedActiveWhy = whyListNew.First(l => l.Description == result);

                    // Location units are offered by display value, and deleted ones are also left
                    // out here.
                    var lUnitList = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit))
                        .Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && !l.IsDeleted && l.DisplayValue != "<None>")
                        .Select(l => l.DisplayValue).ToList();

                    result = await _dialogService.ShowChoiceAsync(AppResources.SelectALunit,
                        AppResources.SelectALunitForTheNew, lUnitList,true);

                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        var lUnitsListNew =
                            await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.LUnit);

                        // If two units share a display value, the first match supplies the id.
                        var Lunit = lUnitsListNew.First(l => l.DisplayValue == result).Id;

                        var profileList =
                            await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.Profile);

                        // The profile with SysCode "Act" becomes the default; if none exists,
                        // First throws into the outer catch.
                        var defaultProfile = profileList.First(l => l.SysCode == "Act");

                        // A null component ends the flow here without saving anything.
                        var component = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);

                        if (component == null)
                            return;

                        component.IsNew = true;

                        component.ComponentProperties["ComponentProfile"].Value = defaultProfile.Id.ToString();
                        component.ComponentProperties["LocationUnit"].Value = Lunit.ToString();

                        // Used when location is disabled or no fix is known yet.
                        var lat = "0.00000000";
                        var lon = "0.00000000";

                        if (_locationService.IsEnabled && _locationService.LastLocation != null)
                        {
                            // Converting through decimal writes the value with the invariant
                            // culture, so the decimal separator is a dot as in the default.
                            lat = Convert.ToDecimal(_locationService.LastLocation.Latitude).ToString(System.Globalization.CultureInfo.InvariantCulture);
                            lon = Convert.ToDecimal(_locationService.LastLocation.Longitude).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }

                        component.ComponentProperties["Latitude"].Value = lat;
                        component.ComponentProperties["Longitude"].Value = lon;

                        // These three properties may be missing on a fresh component; they are
                        // added first so the indexer assignments below find them.
                        if (!component.ComponentProperties.ContainsKey("ProfileChangeReasonId"))
                        {
                            component.ComponentProperties.Add("ProfileChangeReasonId", new ComponentProperty
                            {
                                PropertyId = Guid.NewGuid(),
                                Id = component.ComponentId,
                                Name = "ProfileChangeReasonId",
                                Type = "Guid"
                            });
                        }

                        if (!component.ComponentProperties.ContainsKey("ComponentProfileChangeEffectiveDate"))
                        {
                            component.ComponentProperties.Add("ComponentProfileChangeEffectiveDate", new ComponentProperty
                            {
                                PropertyId = Guid.NewGuid(),
                                Id = component.ComponentId,
                                Name = "ComponentProfileChangeEffectiveDate",
                                Type = "DateTime"
                            });
                        }

                        if (!component.ComponentProperties.ContainsKey("ComponentProfileStartDate"))
                        {
                            component.ComponentProperties.Add("ComponentProfileStartDate", new ComponentProperty
                            {
                                PropertyId = Guid.NewGuid(),
                                Id = component.ComponentId,
                                Name = "ComponentProfileStartDate",
                                Type = "DateTime"
                            });
                        }

                        // Both dates take the current UTC time, formatted by ToDateTimeString.
                        component.ComponentProperties["ComponentProfileChangeEffectiveDate"].Value = DateTime.UtcNow.ToDateTimeString();

                        component.ComponentProperties["ComponentProfileStartDate"].Value = DateTime.UtcNow.ToDateTimeString();

                        component.ComponentProperties["ProfileChangeReasonId"].Value = selectedActiveWhy.Id.ToString();

                        component.ComponentProperties["ProfileChangeReasonId"].OriginalValue = selectedActiveWhy.Id.ToString();

                        // Starts from the tag the factory produced; the loop below always appends
                        // at least one "x".
                        var newTag = component.ComponentProperties["Tag"].Value;

                        // A case-insensitive full-string match on Tag, so "T1X" counts as taken
                        // when trying "t1x".
                        var search = new[]
                        {
                            new SearchCriteria
                            {
                                CaseInsensitive = true,
                                MatchType = MatchType.FullString,
                                Property = "Tag"
                            }
                        };

                        List<Data.Models.Component> newList;

                        do
                        {
                            // Trace: tag "T1" tries "T1x"; if a component in the same location
                            // unit already has that tag, the next pass tries "T1xx", and so on
                            // until no match shares the unit.
                            newTag += "x";
                            search[0].Value = newTag;

                            newList = await _databaseProvider.GetMobileDatabase().Components.SearchAsync(SearchScopes.Components, search);

                        } while (newList.Any(m => m.GetGuidProperty("LocationUnit") == component.GetGuidProperty("LocationUnit")));

                        // Value and OriginalValue are set to the same tag, as for the reason id
                        // above, so both start with no difference between current and original.
                        component.ComponentProperties["Tag"].Value = newTag;

                        component.ComponentProperties["Tag"].OriginalValue = newTag;

                        // Runs as a separate queued callback, so exceptions inside it are not seen
                        // by the outer try and need their own catch.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                            IsBusy = true;

                            if (component == null)
                                return;

                            // The component is saved before it is mapped to the new-component tour
                            // and given an inspection reason.
                            await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(component);

                            // The component is mapped to this tour, and the tour id is added to
                            // the package so the details page sees it with the current tours.
                            var newComponentTour = await _databaseProvider.GetMobileDatabase().Tours.GetNewComponentTourAsync();

                            var map = new ComponentTourMap()
                            {
                                TourId = newComponentTour.Id,
                                ComponentId = component.ComponentId,
                                Id = Guid.NewGuid()
                            };

                            await _databaseProvider.GetMobileDatabase().Tours.InsertAllAsync(new List<ComponentTourMap> { map });

                            // Creates the inspection reason record for the new component within
                            // the new-component tour.
                            await _databaseProvider.GetMobileDatabase().InspectionWhys.AddNewInspectionWhyAsync(component.ComponentId, newComponentTour.Id);

                            var navParams = new Prism.Navigation.NavigationParameters();

                            // Starts from the filtered list and appends the new id at the end.
                            var componentIds = Components.Select(c => c.Component.Id).ToList();

                            componentIds.Add(component.ComponentId);

                            var tourIds = _tours.Select(t => t.Id).ToList();

                            tourIds.Add(newComponentTour.Id);

                            var package = new ComponentTourPackage
                            {
                                CurrentComponentId = component.ComponentId,
                                ComponentIds = componentIds,
                                TourIds = tourIds
                            };

                            navParams.Add(ComponentTourPackage.Key, package);
                            // These two flags are added only in this path; selecting an existing
                            // item sends just the package.
                            navParams.Add("BrandNewComponent", true);
                            navParams.Add("StartedFromTourDetails", true);

                            IsBusy = true;

                            // The same parameters go through this view model's own OnNavigatedTo
                            // before the details page opens.
                            OnNavigatedTo(navParams);

                            IsBusy = true;

                            await Navigate("ComponentDetailsPage", navParams);

                            IsBusy = false;
                            }
                            catch (Exception ex)
                            {
                                IsBusy = false;
                                Log.Error("Problem adding from the component list: " + ex.Message, ex);
                                _dialogService.ShowUnexpectedException(ex).DontWait();
                            }
                        });
                    }
                    // Reached right after the callback is queued, without waiting for it; the
                    // queued work sets IsBusy to true again on its own.
                    IsBusy = false;
                }
                IsBusy = false;
            }
            catch (Exception e)
            {
                IsBusy = false;

                Log.Error("Problem adding from the component list: " + e.Message, e);

                _dialogService.ShowUnexpectedException(e).DontWait();
            }
        }

        /// <summary>
        /// Shows the filter dialog seeded with five of the flags; only a result of the dialog's
        /// parameter type changes the flags and triggers a refilter with reasons reloaded.
        /// </summary>
        public async void ExecuteFilterCommand()
        {
            var popupParams = new FilterComponentStatusDialogParameters
            {
                FilterEdited = FilterEdited,
                FilterLeaking = FilterLeaking,
                FilterMonitored = FilterMonitored,
                FilterRepaired = FilterRepaired,
                FilterUnmonitored = FilterUnmonitored
            };

            // The dialog is identified by the view's type name.
            var dialogResult = await _dialogService.ShowDialogAsync(nameof(FilterComponentStatusDialog), popupParams);

            // The as cast yields null for any other parameter type, and then nothing changes.
            var result = dialogResult.Parameters as FilterComponentStatusDialogParameters;

            if (result != null)
            {
                FilterEdited = result.FilterEdited;
                FilterLeaking = result.FilterLeaking;
                FilterMonitored = result.FilterMonitored;
                FilterRepaired = result.FilterRepaired;
                FilterUnmonitored = result.FilterUnmonitored;

                try
                {
                    // The finally clears IsBusy even when FilterComponents fails, although that
                    // method already catches and logs its own exceptions.
                    IsBusy = true;
                    FilterComponents();
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }
        #endregion

        #region Overrides

        /// <summary>
        /// The loading task is started and not awaited, so this method returns at once while items
        /// load in the background; IsBusy stays true until that task's finally.
        /// </summary>
        protected override async Task OnNavigatedToAsync(INavigationParameters parameters)
        {
            _hideList = false;

            IsBusy = true;

            Task.Run(async () => 
            {
                try
                {
                    // A missing "tours" parameter keeps the previous tours, as when coming back
                    // from a component page.
                    if (parameters.ContainsKey("tours"))
                    {
                        _tours = (List<TourExt>)parameters["tours"];
                    }
                    var tourIds = _tours.Select(t => t.Id).ToList();

                    var componentHeaders = await _databaseProvider.GetMobileDatabase().Components.GetLiteForToursAsync(tourIds);

                    // Each item gets its own remaining inspection reasons and the full set of tour
                    // ids at creation.
                    _allComponents = componentHeaders.Select(c => new ComponentListItemViewModel(c, _databaseProvider.GetMobileDatabase().InspectionWhys.GetRemainingForComponent(c.Id), tourIds)).ToList();

                    SetSafetyEquipment();

                    // The reasons were just loaded per item, so this pass skips reloading them.
                    FilterComponents(false);

                    // Runs after the first page exists, so the scroll can page further from there.
                    await ScrollComponentIntoView();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                finally
                {
                    IsBusy = false;
                }
            }).DontWait();
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Joins the safety equipment of all tours into one sorted list of distinct values; with no
        /// values the property keeps whatever it held before.
        /// </summary>
        private void SetSafetyEquipment()
        {
            // Trace: tours with "Gloves, Hard hat" and "Goggles,Gloves" give Gloves, Goggles and
            // Hard hat after trimming, removing duplicates and sorting.
            var values = _tours
                .Where(t => !string.IsNullOrWhiteSpace(t.SafetyEquipment))
                .SelectMany(t => t.SafetyEquipment.Split(','))
                .Select(s => s.Trim())
                .Distinct()
                .Select(s => s)
                .OrderBy(s => s).ToList();

            if (values.Any())
            {
                // Aggregate joins neighbours with ", ", so the example becomes "Gloves, Goggles,
                // Hard hat".
                SafetyEquipment = values.Aggregate((a, b) => $"{a}, {b}");
            }
        }

        /// <summary>
        /// Rebuilds Components from _allComponents and reloads the first page; refreshStaus
        /// controls whether each item's remaining inspection reasons are read again first.
        /// </summary>
        public void FilterComponents(bool refreshStaus = true)
        {
            try
            {

                // When this setting's value is exactly "True", the text bool.ToString gives, the
                // list is ordered by LUnit; any other value orders by Sequence. Tag breaks ties in
                // both cases.
                var orderByLastScanned = _databaseProvider.GetMobileDatabase().SimpleSettings.Get("Freedom", "SortToursByTag");

                // Reasons are grouped by component id once, so each item needs one dictionary
                // lookup.
                if (refreshStaus)
                {
                    var reasons = _databaseProvider.GetMobileDatabase().InspectionWhys
                        .GetAllRemaining().GroupBy(w => w.ComponentId)
                        .ToDictionary(k => k.Key);

                    // Items without any remaining reason get an empty list, so reasons from an
                    // earlier pass do not linger.
                    foreach (var comp in _allComponents)
                    {
                        if (reasons.TryGetValue(comp.Component.Id, out var set))
                        {
                            comp.SetReasons(set.ToList());
                        }
                        else
                        {
                            comp.SetReasons(new List<InspectionWhy>());
                        }
                    }
                }

                // Status Filters
                if (orderByLastScanned.Value == true.ToString())
                {
                    // An item passes if it matches any enabled flag and its Tag contains the text
                    // filter; && binds tighter than ||. Monitored and unmonitored are judged here
                    // by IsTourComplete, not by Component.IsMonitored as in the counts. With every
                    // flag off, nothing passes. Contains is case-sensitive: "12" matches "A-120",
                    // but "a" does not match "A-1".
                    Components = _allComponents.Where(c =>
                        (FilterEdited && c.Component.IsEdited || FilterLeaking && c.Component.IsLeaking ||
                         FilterMonitored && c.IsTourComplete || FilterRepaired && c.Component.IsRepaired ||
                         FilterUnmonitored && !c.IsTourComplete)
                        && (string.IsNullOrEmpty(TextFilter) || c.Component.Tag.Contains(TextFilter)))
                    .OrderBy(cvm => cvm.LUnit).ThenBy(cvm => cvm.Tag, _naturalComparer)
                       .ToList();
                }
                else
                {
                    // Same filter as above; only the primary sort key differs.
                    Components = _allComponents.Where(c =>
                        (FilterEdited && c.Component.IsEdited || FilterLeaking && c.Component.IsLeaking ||
                         FilterMonitored && c.IsTourComplete || FilterRepaired && c.Component.IsRepaired ||
                         FilterUnmonitored && !c.IsTourComplete)
                        && (string.IsNullOrEmpty(TextFilter) || c.Component.Tag.Contains(TextFilter)))
                    .OrderBy(cvm => cvm.Sequence).ThenBy(cvm => cvm.Tag, _naturalComparer)
                       .ToList();
                }

                // Paging restarts, and clear empties ViewedComponents before the first page is
                // added.
                _loadCount = 0;
                LoadNextComponentSet(true);
            }
            catch (Exception e)
            {
                Log.Error("Problem Filtering components for component list: " + e.Message, e);
            }
        }
        #endregion

        #region lazy loading Methods

        /// <summary>
        /// Appends the next page of Components to ViewedComponents, and clears it first when clear
        /// is set. A null Components list, before any filter pass, does nothing.
        /// </summary>
        public async void LoadNextComponentSet(bool clear = false)
        {
            try
            {
                if (Components == null)
                    return;

                IEnumerable<ComponentListItemViewModel> next;

                // Taking the slice and advancing the counter happen together under the lock, so
                // two callers get different pages.
                lock (ViewedComponents)
                {
                    // The offset is computed now from the current count: with _loadCount at 1 this
                    // skips 15 and takes the next 15.
                    next = Components.Skip(_loadCount * _loadIncrement).Take(_loadIncrement);

                    _loadCount++;
                }


                // ViewedComponents is bound to the view, so it is changed on the main thread,
                // directly when already there or through an awaited dispatch otherwise.
                if (MainThread.IsMainThread)
                {
                    lock (ViewedComponents)
                    {
                        if (clear)
                        {
                            ViewedComponents.Clear();
                        }
                        ViewedComponents.AddRange(next);

                        RaisePropertyChanged(nameof(ShowList));
                    }
                }
                else
                {
                    // The slice is enumerated only here, inside the dispatched call.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        lock (ViewedComponents)
                        {
                            if (clear)
                            {
                                ViewedComponents.Clear();
                            }
                            ViewedComponents.AddRange(next);

                            RaisePropertyChanged(nameof(ShowList));
                        }

                    });
                }
            }
            catch (Exception e)
            {
                Log.Error("Problem Loading components for component list: " + e.Message, e);
            }
        }



        #endregion


        /// <summary>
        /// Set by the view and called with a list item to scroll to it; Destroy clears it, and
        /// ScrollComponentIntoView returns early while it is null.
        /// </summary>
        public Action<object> DoUiScroll { get; set; }

        /// <summary>
        /// Scrolls to the remembered item: it clamps the index to the filtered list, loads pages
        /// until that item is in ViewedComponents, scrolls at once, and then scrolls again after a
        /// delay.
        /// </summary>
        async Task ScrollComponentIntoView()
        {
            try
            {
                if (!_scrollToComponentIndex.HasValue || DoUiScroll == null)
                {
                    return;
                }

                // Trace: a stored index of 40 with 30 filtered items becomes 29; with an empty
                // list it becomes -1 and the next check returns.
                var index = _scrollToComponentIndex > Components.Count - 1
                    ? (int?)Components.Count - 1
                    : _scrollToComponentIndex;

                if (!index.HasValue || index.Value < 0 || index.Value >= Components.Count)
                {
                    return;
                }

                // Each pass asks for one more page: index 29 with 15 items viewed needs one more
                // page to reach 30.
                while (index >= ViewedComponents.Count && ViewedComponents.Count < Components.Count)
                {
                    LoadNextComponentSet();
                }

                // Indexes of ViewedComponents and Components line up because the pages are taken
                // in order from the start.
                var component = ViewedComponents[index.Value];

                try
                {
                    // Failures of the view callback are swallowed in every path, so a scroll
                    // failure never stops loading.
                    if (MainThread.IsMainThread)
                    {
                        try
                        {
                            DoUiScroll.Invoke(component);
                        }
                        catch { }

                        return;
                    }

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        try
                        {
                            DoUiScroll.Invoke(component);
                        }
                        catch { }

                    });
                }
                catch { }
                finally
                {
                    // Runs whether or not the first scroll worked, and repeats it after 1400 ms
                    // for indexes above 100 or after 700 ms otherwise; if Destroy has cleared
                    // DoUiScroll by then, the empty catch absorbs the call.
                    Task.Run(async () =>
                    {
                        //a bit of a visualhack to make sure it's displayed
                        if (index > 100)
                        {
                            await Task.Delay(1400);
                        }
                        else
                        {
                            await Task.Delay(700);
                        }

                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            try
                            {
                                DoUiScroll.Invoke(component);
                            }
                            catch { }
                        });
                    }).DontWait();
                }
            }
            catch (Exception e)
            {
                Log.Error("Problem scrolling to component: " + e.Message, e);
            }
        }

        /// <summary>
        /// DoUiScroll is cleared first, so any later scroll attempt returns early or has its call
        /// swallowed.
        /// </summary>
        public override void Destroy()
        {
            DoUiScroll = null;
            base.Destroy();
        }
    }

}
