/*
 * Builds the component details screen. A component's properties become tabs of display rows, with
 * some rows nested as sub-properties under a parent row. It also shows the component's inspection
 * history, its image, and the distance and bearing to its stored coordinates. SetComponent is the
 * entry point: it loads the rows, may switch into edit mode once when required values are blank,
 * then loads the image and history and starts location tracking. Passing null to SetComponent
 * tears these down. Selecting a row while in edit mode runs the edit controller on a background
 * task, which a lock-guarded flag limits to one at a time. Changes to displayed rows are queued to
 * the UI thread. Destroy, which the navigated-away event also triggers, unhooks the event
 * subscriptions and the location handlers.
 */
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using Cyvotro.Common.Extensions.Task;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using Prism;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ComponentDefinitionProperty = CyvoTro.Freedom.Data.Models.ComponentDefinitionProperty;
using IComponent = CyvoTro.Freedom.Data.Models.IComponent;
using Component = CyvoTro.Freedom.Data.Models.Component;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;

namespace CyvoTro.Freedom.ViewModels.Controls
{
    /// <summary>
    /// Implements IDestructible so Destroy can be called by the navigation framework as well as by
    /// the navigated-away event. Destroy can run twice because it nulls each subscription token
    /// after unsubscribing.
    /// </summary>
    internal class ComponentDetailsControlViewModel : BindableBase, IDestructible
    {
        private readonly ComponentFactory _componentFactory;
        private readonly FreedomContext _freedomContext;
        private readonly ILoggingService _loggingService;
        private readonly EditComponentController _editComponentController;
        private readonly ILocationService _locationService;
        private readonly IDialogService _dialogService;
        private readonly IPictureService _pictureService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IAvailableServices _availableServices;
        private readonly IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Set only by SetComponent. The history, image, edit and navigation members read it and
        /// dereference it directly.
        /// </summary>
        private IComponent _component;
        private SubscriptionToken _historyChangedSubscriptionToken;
        private SubscriptionToken _navigatedAwaySubscriptionToken;
        private bool _canCarryEdit;
        private bool _allowLocationDescriptionEditor;
        private bool _isEdit;
        /// <summary>
        /// Set after an edit leaves a non-empty stored value. When it is set,
        /// RefreshComponentDetailsPropertyViewModel re-runs the required-value check and asks the
        /// view to redraw the tab, unless that refresh already redrew it for changed
        /// sub-properties.
        /// </summary>
        private bool _triggerUiUpdate;
        /// <summary>
        /// Starts true. CheckDoneStatus clears it the first time it forces edit mode, so the
        /// automatic switch into edit mode happens at most once per view model instance.
        /// </summary>
        private bool _triggerForceEdit = true;
        /// <summary>
        /// True while an edit dialog is running. It is tested and set under _editLock, so a
        /// selection made during an edit is dropped rather than queued.
        /// </summary>
        private bool _isEditLoop;
        private bool _isBusy;
        private readonly object _editLock = new object();
        /// <summary>
        /// Maps a definition to the value the user chose to carry forward. CarryEdit fills it, and
        /// the view binds to CarriedEdits.
        /// </summary>
        private Dictionary<ComponentDefinitionProperty, string> _carriedEdits;
        private HistoryItem _selectedHistoryItem;
        private List<HistoryItem> _historyItems;
        private bool _hasDistance;
        private bool _hasBearing;
        private double _distance;
        private double _bearing;
        private string _bearingFromNorth;
        private bool _hasCoordinates;
        private decimal _latitude;
        private decimal _longitude;
        /// <summary>
        /// Starts as an empty array. LoadImage resets it to empty before loading, but
        /// SetComponent(null) sets it to null.
        /// </summary>
        private byte[] _image = new byte[0];

        /// <summary>
        /// Asks the services object on every read; the answer is not cached.
        /// </summary>
        public bool MapsAvailable => _availableServices.IsMapsAvailable();

        /// <summary>
        /// Tabs persist across loads. UnloadProperties only clears their rows, and LoadProperties
        /// reuses any tab whose Header equals a group name, so a tab kept from an earlier component
        /// can remain with no rows.
        /// </summary>
        public ObservableCollection<ComponentDetailsPropertyTabViewModel> ComponentPropertyTabs { get; } = new ObservableCollection<ComponentDetailsPropertyTabViewModel>();

        /// <summary>
        /// Maps a child property name to the name of the parent row it is nested under. Keys
        /// compare case-insensitively. LoadProperties also copies the parent's group onto the child
        /// so both land on the same tab.
        /// </summary>
        public readonly Dictionary<string, string> SubPropertyMapping = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"SubType", "Type"},
            {"SubSubType", "Type"},
            {"ProfileChangeReasonId", "ComponentProfile"},
            {"TUSource", "ComponentProfile"},
            {"TUDateAvailable", "ComponentProfile"},
            {"PendingComponentProfileId", "ComponentProfile"},
            {"PendingComponentProfileChangeReasonId", "ComponentProfile"},
            {"PendingComponentProfileDate", "ComponentProfile"},
            {"ComponentProfileChangeEffectiveDate", "ComponentProfile"},
            {"ComponentProfileStartDate", "ComponentProfile"},
            {"MonitoringAccessMethod", "DTM"},
            {"MonitoringDifficultyReason", "DTM"},
            {"UnsafeToMonitorReason", "UnsafeToMonitor"},
        };

        /// <summary>
        /// Keyed by parent property names and handed to those rows as their
        /// SubPropertyVisibilitySelector. This dictionary uses the default, case-sensitive
        /// comparer.
        /// </summary>
        public readonly Dictionary<string, Func<string, bool>> SubPropertyVisibilitySelectors = new Dictionary<string, Func<string, bool>>
        {
            {"DTM", _boolSubPropSelector},
            {"UnsafeToMonitor", _boolSubPropSelector},
        };

        /// <summary>
        /// Returns true for "True" in any letter case (the text of true.ToString()) or for "yes" in
        /// any case. Any other text, including null, gives false. Being static, it is initialised
        /// before any instance field initialiser runs, so the dictionary above gets a non-null
        /// delegate.
        /// </summary>
        private static Func<string, bool> _boolSubPropSelector = value => string.Equals(value, true.ToString(), StringComparison.InvariantCultureIgnoreCase) || string.Equals(value, "yes", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Stores the services, builds the three commands and subscribes to two aggregator events.
        /// Nothing else is loaded until SetComponent is called.
        /// </summary>
        public ComponentDetailsControlViewModel(ComponentFactory componentFactory, FreedomContext freedomContext, ILoggingService loggingService, EditComponentController editComponentController, ILocationService locationService, IDialogService dialogService, IPictureService pictureService, IEventAggregator eventAggregator, IAvailableServices availableServices, IFileManager fileManager, IDatabaseProvider databaseProvider)
        {
            _componentFactory = componentFactory;
            _freedomContext = freedomContext;
            _loggingService = loggingService;
            _editComponentController = editComponentController;
            _locationService = locationService;
            _dialogService = dialogService;
            _pictureService = pictureService;
            _eventAggregator = eventAggregator;
            _availableServices = availableServices;
            _fileManager = fileManager;
            _databaseProvider = databaseProvider;
            // ObservesProperty re-evaluates CanExecute whenever IsEdit changes, so taking a
            // picture is only enabled in edit mode.
            TakePictureCommand = new DelegateCommand(ExecuteTakePicture, () => IsEdit).ObservesProperty(() => IsEdit);
            // Enabled only while a history row is selected, and re-evaluated whenever
            // SelectedHistoryItem changes.
            DeleteHistoryItemCommand = new DelegateCommand(ExecuteDeleteHistoryItemCommand, () => SelectedHistoryItem != null).ObservesProperty(() => SelectedHistoryItem);
            SetLocationCommand = new DelegateCommand(ExecuteSetLocation);
            // The event can arrive before any component is set, hence the null check. Events for
            // other components are ignored by comparing ComponentId.
            _historyChangedSubscriptionToken = _eventAggregator.GetEvent<ComponentHistoryChangedEvent>().Subscribe(comp =>
            {
                if (_component != null && comp.ComponentId == _component.ComponentId)
                {
                    LoadHistory();
                }
            });
            // Navigating away runs the full teardown in Destroy, including removing this
            // subscription.
            _navigatedAwaySubscriptionToken = _eventAggregator.GetEvent<ComponentDetailsNavigatedAwayEvent>().Subscribe(Destroy);
        }

        #region General

        public Dictionary<ComponentDefinitionProperty, string> CarriedEdits
        {
            get => _carriedEdits;
            set => SetProperty(ref _carriedEdits, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public bool IsEdit
        {
            get => _isEdit;
            set => SetProperty(ref _isEdit, value);
        }

        public bool CanCarryEdit
        {
            get => _canCarryEdit;
            set => SetProperty(ref _canCarryEdit, value);
        }

        public bool AllowLocationDescriptionEditor
        {
            get => _allowLocationDescriptionEditor;
            set => SetProperty(ref _allowLocationDescriptionEditor, value);
        }

        /// <summary>
        /// Both return null while no component is set.
        /// </summary>
        public string Tag => _component?.Tag;

        public string ComponentId => _component?.ComponentId.ToString();

        /// <summary>
        /// Replaces the shown component and rebuilds every section for it. A null component clears
        /// the screen and stops location tracking instead.
        /// </summary>
        public void SetComponent(IComponent component)
        {
            _component = component;

            if (component == null)
            {
                UnloadProperties();
                // Null here, whereas LoadImage uses an empty array for "no image".
                Image = null;
                // Queued like LoadHistory's publish, so an earlier pending list cannot overwrite
                // this empty one.
                Device.BeginInvokeOnMainThread(() => { HistoryItems = new List<HistoryItem>(); });
                // Detaches the location handlers so distance and bearing stop updating for the
                // previous component.
                EndNavigation();
                return;
            }

            // Must run before CheckDoneStatus, which scans the rows this creates.
            LoadProperties(component);
            CheckDoneStatus();

            LoadImage();
            LoadHistory();
            // Runs last; it detaches any previous location handlers before attaching new ones.
            InitNavigation();
        }

        /// <summary>
        /// Rebuilds the tab rows for one component. The definition list gains extra profile-related
        /// entries, blank groups become Other, and child definitions take their parent's group.
        /// Groups become tabs; each property's value is then resolved from suggestion, stored value
        /// or default, with lookup ids turned into display text. Child rows are nested under their
        /// parents afterwards. Any exception for one property is logged, and that property is
        /// skipped.
        /// </summary>
        private void LoadProperties(IComponent component)
        {
            UnloadProperties();

            // Fetched fresh on each load. The Group assignments below are made on the definition
            // objects in this list.
            var definitions = _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAll();

            // Appends profile-related definitions that the database list lacks but the component
            // has values or suggestions for.
            definitions = AddExtraProperties(definitions, component);

            // Runs before the parent-group pass, so a parent with a blank group passes Other on to
            // its children.
            foreach (var def in definitions.Where(d => string.IsNullOrWhiteSpace(d.Group)))
            {
                def.Group = AppResources.Other;
            }
            // A child whose parent has no definition keeps its own group.
            foreach (var def in definitions.Where(d => SubPropertyMapping.ContainsKey(d.Name)))
            {
                var propName = SubPropertyMapping[def.Name];
                var match = definitions.FirstOrDefault(p => p.Name == propName);
                if (match != null)
                {
                    def.Group = match.Group;
                }
            }

            var groupedDefs = definitions.GroupBy(i => i.Group);

            // Names already turned into rows, across all groups. A repeated definition name is
            // skipped, and the first one reached wins.
            var loaded = new HashSet<string>();

            // A blank component from the factory. It supplies default property values when the
            // shown component lacks a property.
            var newComponent = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);

            // Groups are visited in descending name order, for example Other, General, Details.
            // Only newly created tabs follow this order, because reused tabs keep their existing
            // position.
            foreach (var group in groupedDefs.OrderByDescending(g => g.Key))
            {
                var tab = ComponentPropertyTabs.FirstOrDefault(p => p.Header == group.Key);
                if (tab == null)
                {
                    tab = new ComponentDetailsPropertyTabViewModel { Header = group.Key };
                    ComponentPropertyTabs.Add(tab);
                }
                // Child rows are collected and attached after the whole group is processed, so a
                // child can find its parent even when the parent's DisplayOrder is higher.
                var subPropertiesViewModels = new List<ComponentDetailsPropertyViewModel>();

                foreach (var property in group.OrderBy(i => i.DisplayOrder))
                {
                    try
                    {
                        // Hidden names are skipped unless the component has a ComponentProfile
                        // suggestion. Even then only the three names listed below are shown.
                        if (KnownProperty.HiddenProperties.Contains(property.Name))
                        {
                            if (!component.HasSuggestion("ComponentProfile"))
                            {
                                continue;
                            }

                            if (property.Name != "ProfileChangeReasonId" &&
                                property.Name != "ComponentProfileChangeEffectiveDate" &&
                                property.Name != "ComponentProfileStartDate")
                            {
                                continue;
                            }
                        }

                        if (loaded.Contains(property.Name))
                        {
                            continue;
                        }

                        ComponentProperty valueProperty;
                        // Throws for an unknown type string. The catch below then logs it and
                        // skips this property.
                        var propertyType = StringTypeToEnum(property.Type);
                        // The value source is taken in this order: the component's own property,
                        // then the factory default, then a blank placeholder with null values.
                        if (component.IsPropertyValid(property.Name))
                        {
                            valueProperty = component.ComponentProperties[property.Name];
                        }
                        else if (newComponent.IsPropertyValid(property.Name))
                        {
                            valueProperty = newComponent.ComponentProperties[property.Name];
                        }
                        else
                        {
                            valueProperty = new ComponentProperty
                            {
                                PropertyId = Guid.NewGuid(),
                                Id = component.ComponentId,
                                Name = property.Name,
                                Type = property.Type,
                                OriginalValue = null,
                                Value = null,
                                LookupType = property.Source
                            };
                        }

                        var value = string.Empty;
                        var suggesterName = "";
                        // A pending suggestion takes precedence over the stored value. The
                        // suggester's name is shown in parentheses, or left empty when the
                        // technician cannot be found.
                        if (component.HasSuggestion(property.Name))
                        {
                            var suggestion = component.GetLastSuggestion(property.Name);
                            suggesterName = GetTechNameFromId(suggestion.SuggesterId);
                            if (!string.IsNullOrEmpty(suggesterName))
                            {
                                suggesterName = "(" + suggesterName + ")";
                            }

                            value = suggestion.SuggestedValue ?? "";
                        }
                        else
                        {
                            value = valueProperty.Value;
                        }

                        // A single lookup id is shown as its DisplayValue. An id with no lookup
                        // entry shows as empty text.
                        if (propertyType == PropertyType.Lookup && Guid.TryParse(value, out var id))
                        {
                            value = _databaseProvider.GetMobileDatabase().Lookups.Get(id)?.DisplayValue ?? string.Empty;
                        }

                        // Only applies when the component itself holds the property. For "g1,g2",
                        // where g2 has no lookup entry, the result is just g1's display value;
                        // entries that are not GUIDs are dropped.
                        if (component.IsPropertyValid(property.Name) && propertyType == PropertyType.LookupCollection && !string.IsNullOrWhiteSpace(value))
                        {
                            var skeys = value.Split(',');
                            var strings = new List<string>();
                            foreach (var key in skeys)
                            {
                                if (Guid.TryParse(key, out var guid))
                                {
                                    var disp = _databaseProvider.GetMobileDatabase().Lookups.Get(guid)?.DisplayValue;
                                    if (!string.IsNullOrEmpty(disp))
                                    {
                                        strings.Add(disp);
                                    }
                                }
                            }
                            value = string.Join(", ", strings);
                        }

                        // For saved components, a non-blank stored Suggester overrides the
                        // suggestion's suggester name. Guid.Parse throws on malformed text, and
                        // the catch then skips the whole property.
                        if (!component.IsNew && component.ComponentProperties.TryGetValue("Suggester", out var suggester) && !string.IsNullOrWhiteSpace(suggester.Value))
                        {
                            suggesterName = "(" + GetTechNameFromId(Guid.Parse(suggester.Value)) + ")";
                        }

                        // Route sequences are shown with four decimals, for example "12.5" becomes
                        // "12.5000". Both parsing and formatting use the current culture.
                        if (property.Name == "RouteSequence" && decimal.TryParse(value, out var ds))
                        {
                            value = $"{ds:F4}";
                        }

                        var tabProperty = new ComponentDetailsPropertyViewModel
                        {
                            Name = property.Label,
                            Value = value,
                            ComponentDefinitionProperty = property,
                            Suggester = suggesterName,
                            PropertyType = propertyType,
                            SubPropertyVisibilitySelector = SubPropertyVisibilitySelectors.ContainsKey(property.Name) ? SubPropertyVisibilitySelectors[property.Name] : null
                        };
                        // Children are held back for the nesting pass; every other property
                        // becomes a top-level row on the tab.
                        if (SubPropertyMapping.ContainsKey(property.Name))
                        {
                            subPropertiesViewModels.Add(tabProperty);
                        }
                        else
                        {
                            tab.Properties.Add(tabProperty);
                        }

                        // Recorded only after the row is built, so a property that threw can still
                        // be loaded from a later duplicate definition.
                        loaded.Add(property.Name);
                    }
                    catch (Exception ex)
                    {
                        _loggingService.Error(ex);
                    }
                }
                // Children are attached in DisplayOrder so the sorted inserts below see them in a
                // consistent order.
                if (subPropertiesViewModels.Any())
                {
                    foreach (var subPropertiesViewModel in subPropertiesViewModels.OrderBy(s => s.ComponentDefinitionProperty.DisplayOrder))
                    {
                        var superName = SubPropertyMapping[subPropertiesViewModel.ComponentDefinitionProperty.Name];
                        // The parent is looked up only among this tab's rows, comparing names
                        // case-insensitively.
                        var super = tab.Properties.FirstOrDefault(p => string.Equals(p.ComponentDefinitionProperty.Name, superName, StringComparison.InvariantCultureIgnoreCase));
                        // Without a parent row on this tab, the child is placed among the
                        // top-level rows ahead of the first row with a greater DisplayOrder.
                        if (super == null)
                        {
                            if (!tab.Properties.Any())
                            {
                                tab.Properties.Add(subPropertiesViewModel);
                            }
                            else
                            {
                                for (int i = 0; i < tab.Properties.Count; i++)
                                {
                                    if (tab.Properties[i].ComponentDefinitionProperty.DisplayOrder > subPropertiesViewModel.ComponentDefinitionProperty.DisplayOrder)
                                    {
                                        tab.Properties.Insert(i, subPropertiesViewModel);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!super.SubProperties.Any())
                            {
                                super.SubProperties.Add(subPropertiesViewModel);
                            }
                            else
                            {
                                InsertSubProperty(super, subPropertiesViewModel);
                            }
                            // The parent row is watched so that choosing one of its children
                            // through SelectedSubProperty starts an edit.
                            super.PropertyChanged += SelectedPropertyOnPropertyChanged;
                        }
                    }
                }
                if (tab.Properties.Any())
                {
                    // The tab is watched so that choosing a row through SelectedProperty starts an
                    // edit. Tabs without rows are not hooked.
                    tab.PropertyChanged += SelectedPropertyOnPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Keeps SubProperties ordered by DisplayOrder. A new row goes before the first existing
        /// row with a strictly greater order, or at the end otherwise. For example, with orders [1,
        /// 3], inserting 2 gives [1, 2, 3], and inserting 3 gives [1, 3, 3] with the new row last.
        /// </summary>
        private static void InsertSubProperty(ComponentDetailsPropertyViewModel superProp, ComponentDetailsPropertyViewModel subProp)
        {

            var inserted = false;
            for (int i = 0; i < superProp.SubProperties.Count; i++)
            {
                if (superProp.SubProperties[i].ComponentDefinitionProperty.DisplayOrder >
                    subProp.ComponentDefinitionProperty.DisplayOrder)
                {
                    superProp.SubProperties.Insert(i, subProp);
                    inserted = true;
                    break;
                }
            }

            if (!inserted)
            {
                superProp.SubProperties.Add(subProp);
            }
        }

        /// <summary>
        /// Switches into edit mode when any required top-level row shows blank text or the
        /// empty-GUID text. Sub-property rows are not checked. After the first forced switch, later
        /// calls return at once.
        /// </summary>
        private void CheckDoneStatus()
        {
            if (!_triggerForceEdit)
            {
                return;
            }

            var shouldForceEdit = false;

            foreach (var tab in ComponentPropertyTabs)
            {
                foreach (var property in tab.Properties.Where(t => t.ComponentDefinitionProperty.IsRequired))
                {
                    // Checks the displayed value, which for lookups has already been converted to
                    // display text.
                    if (string.IsNullOrWhiteSpace(property.Value) || property.Value == Guid.Empty.ToString())
                    {
                        shouldForceEdit = true;
                    }
                }
            }

            if (!shouldForceEdit)
            {
                return;
            }

            _triggerForceEdit = false;
            IsEdit = true;
        }

        /// <summary>
        /// Detaches this view model's handlers from tabs and parent rows, then empties each tab.
        /// The tabs themselves stay in the collection.
        /// </summary>
        private void UnloadProperties()
        {
            if (ComponentPropertyTabs == null)
            {
                return;
            }
            foreach (var tab in ComponentPropertyTabs)
            {
                tab.PropertyChanged -= SelectedPropertyOnPropertyChanged;
                // Only parent rows with children were hooked in LoadProperties, so only those are
                // unhooked here.
                foreach (var prop in tab.Properties.Where(p => p.SubProperties != null && p.SubProperties.Any()))
                {
                    prop.PropertyChanged -= SelectedPropertyOnPropertyChanged;
                }
                tab.Properties.Clear();
            }
        }

        /// <summary>
        /// Adds profile-related definitions to the list it is given and returns that same list.
        /// Each entry is added only when its name is missing and the component has a non-blank
        /// value or a suggestion for it; ProfileChangeReasonId and the effective date need a
        /// suggestion. New entries take the ComponentProfile definition's group. If that definition
        /// is absent the group is null, and LoadProperties then turns it into Other.
        /// </summary>
        private List<ComponentDefinitionProperty> AddExtraProperties(List<ComponentDefinitionProperty> propertyDefs, IComponent component)
        {
            // This one is added only when there is a suggestion; a stored value alone is not
            // enough.
            if (propertyDefs.All(p => p.Name != "ProfileChangeReasonId") && component.HasSuggestion("ProfileChangeReasonId"))
            {
                propertyDefs.Add(new ComponentDefinitionProperty
                {
                    Id = Guid.NewGuid(),
                    IsRequired = false,
                    Label = AppResources.ProfileChangeReason,
                    Name = "ProfileChangeReasonId",
                    Type = "Guid",
                    DisplayOrder = 1,
                    Group = propertyDefs.FirstOrDefault(p => p.Name == "ComponentProfile")?.Group,
                });
            }

            // The effective date is added only when the current profile lookup's SysCode does not
            // start with "TU". This mirrors the TU branch in
            // RefreshComponentDetailsPropertyViewModel. A missing lookup counts as not "TU".
            if (propertyDefs.All(p => p.Name != "ComponentProfileChangeEffectiveDate") && component.HasSuggestion("ComponentProfileChangeEffectiveDate") && Guid.TryParse(component.GetPropertyValue("ComponentProfile"), out var profileId) && _databaseProvider.GetMobileDatabase().Lookups.Get(profileId)?.SysCode?.StartsWith("TU", StringComparison.InvariantCultureIgnoreCase) != true)
            {
                propertyDefs.Add(new ComponentDefinitionProperty
                {
                    Id = Guid.NewGuid(),
                    IsRequired = false,
                    Label = AppResources.EffectiveDate,
                    Name = "ComponentProfileChangeEffectiveDate",
                    Type = "DateTime",
                    DisplayOrder = 2,
                    Group = propertyDefs.FirstOrDefault(p => p.Name == "ComponentProfile")?.Group,
                });
            }
            if (propertyDefs.All(p => p.Name != "TUSource"))
            {
                // && binds tighter than ||, so this reads as (valid and non-blank) or suggested.
                if (component.IsPropertyValid("TUSource") && !string.IsNullOrWhiteSpace(component.GetPropertyValue("TUSource")) || component.HasSuggestion("TUSource"))
                {
                    propertyDefs.Add(new ComponentDefinitionProperty
                    {
                        Id = Guid.NewGuid(),
                        IsRequired = false,
                        Label = AppResources.TUSource,
                        Name = "TUSource",
                        Type = "String",
                        DisplayOrder = 3,
                        Group = propertyDefs.FirstOrDefault(p => p.Name == "ComponentProfile")?.Group,
                    });
                }
            }
            if (propertyDefs.All(p => p.Name != "TUDateAvailable"))
            {
                if (component.IsPropertyValid("TUDateAvailable") && !string.IsNullOrWhiteSpace(component.GetPropertyValue("TUDateAvailable")) || component.HasSuggestion("TUDateAvailable"))
                {
                    propertyDefs.Add(new ComponentDefinitionProperty
                    {
                        Id = Guid.NewGuid(),
                        IsRequired = false,
                        Label = AppResources.TUDateAvailable,
                        Name = "TUDateAvailable",
                        Type = "DateTime",
                        DisplayOrder = 4,
                        Group = propertyDefs.FirstOrDefault(p => p.Name == "ComponentProfile")?.Group,
                    });
                }
            }

            // The three pending-profile entries follow the same rule as the TU entries above,
            // using their own display orders 1 to 3.
            if (propertyDefs.All(p => p.Name != "PendingComponentProfileId"))
            {
                if (component.IsPropertyValid("PendingComponentProfileId") && !string.IsNullOrWhiteSpace(component.GetPropertyValue("PendingComponentProfileId")) || component.HasSuggestion("PendingComponentProfileId"))
                {
                    propertyDefs.Add(new ComponentDefinitionProperty
                    {
                        Id = Guid.NewGuid(),
                        IsRequired = false,
                        Label = AppResources.PendingProfile,
                        Name = "PendingComponentProfileId",
                        Type = "Guid",
                        DisplayOrder = 1,
                        Group = propertyDefs.FirstOrDefault(p => p.Name == "ComponentProfile")?.Group,
                    });
                }
            }
            if (propertyDefs.All(p => p.Name != "PendingComponentProfileChangeReasonId"))
            {
                if (component.IsPropertyValid("PendingComponentProfileChangeReasonId") && !string.IsNullOrWhiteSpace(component.GetPropertyValue("PendingComponentProfileChangeReasonId")) || component.HasSuggestion("PendingComponentProfileChangeReasonId"))
                {
                    propertyDefs.Add(new ComponentDefinitionProperty
                    {
                        Id = Guid.NewGuid(),
                        IsRequired = false,
                        Label = AppResources.PendingProfileChangeReason,
                        Name = "PendingComponentProfileChangeReasonId",
                        Type = "Guid",
                        DisplayOrder = 2,
                        Group = propertyDefs.FirstOrDefault(p => p.Name == "ComponentProfile")?.Group,
                    });
                }
            }

            if (propertyDefs.All(p => p.Name != "PendingComponentProfileDate"))
            {
                if (component.IsPropertyValid("PendingComponentProfileDate") && !string.IsNullOrWhiteSpace(component.GetPropertyValue("PendingComponentProfileDate")) || component.HasSuggestion("PendingComponentProfileDate"))
                {
                    propertyDefs.Add(new ComponentDefinitionProperty
                    {
                        Id = Guid.NewGuid(),
                        IsRequired = false,
                        Label = AppResources.PendingProfileDate,
                        Name = "PendingComponentProfileDate",
                        Type = "DateTime",
                        DisplayOrder = 3,
                        Group = propertyDefs.FirstOrDefault(p => p.Name == "ComponentProfile")?.Group,
                    });
                }
            }

            return propertyDefs;
        }

        /// <summary>
        /// Starts an edit when the user selects a row on a tab or a child under a parent row;
        /// outside edit mode it does nothing. The edit runs on a background task, and only one can
        /// run at a time. After an accepted edit the value may be carried forward and the edited
        /// rows are recomputed.
        /// </summary>
        private void SelectedPropertyOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsEdit)
            {
                return;
            }

            IsBusy = true;
            Task.Run(async () =>
            {
                // Test-and-set under the lock. A second selection that arrives while an edit is
                // open returns here and is lost.
                lock (_editLock)
                {
                    if (_isEditLoop)
                    {
                        return;
                    }
                    _isEditLoop = true;
                }
                try
                {
                    // Starts as enum value 1 when CanCarryEdit is set, otherwise 0. The location
                    // description option is then OR-ed in.
                    var editFlags = (EditComponentController.EditComponentPropertyDialogOptions)(CanCarryEdit ? 1 : 0);
                    if (AllowLocationDescriptionEditor)
                    {
                        editFlags = editFlags | EditComponentController.EditComponentPropertyDialogOptions.AllowLocationDescriptionEditor;
                    }

                    if (e.PropertyName == nameof(ComponentDetailsPropertyTabViewModel.SelectedProperty))
                    {
                        var tab = sender as ComponentDetailsPropertyTabViewModel;
                        if (tab?.SelectedProperty == null)
                        {
                            return;
                        }

                        var selectedProperty = tab.SelectedProperty;
                        // Clearing the selection raises PropertyChanged again. That re-entrant
                        // call ends at the _isEditLoop check or the null check, and the same row
                        // can be chosen again later.
                        tab.SelectedProperty = null;
                        // task.Result rethrows a failure from the edit controller, and that
                        // failure reaches the catch below through the awaited continuation.
                        await _editComponentController.EditComponentProperty(_component, selectedProperty.ComponentDefinitionProperty.Name, editFlags).ContinueWith(task =>
                        {
                            if (task.Result)
                            {
                                if (task.Result.CarryEdit)
                                {
                                    // The value carried is the latest suggestion if there is one,
                                    // otherwise the stored value.
                                    var value = _component.HasSuggestion(selectedProperty.ComponentDefinitionProperty.Name)
                                        ? _component.GetLastSuggestion(selectedProperty.ComponentDefinitionProperty.Name)
                                            .SuggestedValue
                                        : _component.GetPropertyValueOrEmpty(
                                            selectedProperty.ComponentDefinitionProperty.Name);
                                    CarryEdit(selectedProperty.ComponentDefinitionProperty, value);
                                }

                                // This looks only at the stored value, so an edit that only adds a
                                // suggestion does not set the redraw trigger.
                                if (_component.GetPropertyValueOrEmpty(selectedProperty.ComponentDefinitionProperty.Name) != "")
                                {
                                    _triggerUiUpdate = true;
                                }

                                RefreshComponentDetailsPropertyViewModel(selectedProperty, _component);
                            }
                        });
                    }
                    else if (e.PropertyName == nameof(ComponentDetailsPropertyViewModel.SelectedSubProperty))
                    {
                        var cdpvm = sender as ComponentDetailsPropertyViewModel;
                        if (cdpvm?.SelectedSubProperty == null)
                        {
                            return;
                        }

                        // Same flow as the tab branch, but here the selection is cleared on the
                        // parent row.
                        var selectedProperty = cdpvm.SelectedSubProperty;
                        cdpvm.SelectedSubProperty = null;
                        await _editComponentController.EditComponentProperty(_component, selectedProperty.ComponentDefinitionProperty.Name, editFlags).ContinueWith(task =>
                        {
                            if (task.Result)
                            {
                                if (task.Result.CarryEdit)
                                {
                                    var value = _component.HasSuggestion(selectedProperty.ComponentDefinitionProperty.Name)
                                        ? _component.GetLastSuggestion(
                                                selectedProperty.ComponentDefinitionProperty.Name)
                                            .SuggestedValue
                                        : _component.GetPropertyValueOrEmpty(
                                            selectedProperty.ComponentDefinitionProperty.Name);
                                    CarryEdit(selectedProperty.ComponentDefinitionProperty, value);
                                }

                                if (_component.GetPropertyValueOrEmpty(selectedProperty.ComponentDefinitionProperty.Name) != "")
                                {
                                    _triggerUiUpdate = true;
                                }

                                RefreshComponentDetailsPropertyViewModel(selectedProperty, _component);
                                // The parent row is refreshed as well, which also walks all its
                                // other children again.
                                RefreshComponentDetailsPropertyViewModel(cdpvm, _component);
                            }
                        });
                    }
                }
                catch (Exception e0)
                {
                    // Logged and then shown to the user; the finally block still clears the edit
                    // flag and IsBusy.
                    _loggingService.Error(e0);
                    await _dialogService.ShowUnexpectedException(e0);
                }
                finally
                {
                    lock (_editLock)
                    {
                        _isEditLoop = false;
                    }
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Recomputes a property's display value and suggester, recursing into sub-properties. The
        /// value setter is queued to the UI thread, and the profile checks below use the newly
        /// computed value.
        /// </summary>
        private void RefreshComponentDetailsPropertyViewModel(ComponentDetailsPropertyViewModel property, IComponent component)
        {
            var propertyName = property.ComponentDefinitionProperty.Name;
            // Computed on the calling thread; only the assignment to the bound property is queued
            // to the UI thread.
            var displayValue = GetPropertyDisplayValue(component, property.ComponentDefinitionProperty);
            Device.BeginInvokeOnMainThread(() =>
            {
                property.Value = displayValue;
            });

            // The suggester text is updated only when a suggestion exists; otherwise the row keeps
            // its current suggester text.
            if (component.HasSuggestion(propertyName))
            {
                var techId = component.GetLastSuggestion(propertyName).SuggesterId;
                var suggesterText = $"({GetTechNameFromId(techId)})";
                Device.BeginInvokeOnMainThread(() => { property.Suggester = suggesterText; });
            }

            if (property.SubProperties != null && property.SubProperties.Any())
            {
                foreach (var subProperty in property.SubProperties)
                {
                    RefreshComponentDetailsPropertyViewModel(subProperty, component);
                }
            }

            var modifiedSubProperties = false;

            // property.Name holds the definition's Label (LoadProperties sets Name from Label), so
            // this compares display labels, not property names.
            if (property.Name == "Profile" || property.Name == "ComponentProfile")
            {
                // Wait blocks the background thread until the UI-thread work finishes, so
                // modifiedSubProperties is final before the check below.
                Device.InvokeOnMainThreadAsync(() =>
                {
                var targetProfile = ComponentPropertyTabs.SelectMany(p => p.Properties).First(p => p.Name == "Profile" || p.Name == "ComponentProfile");
                // For a guid-typed profile, displayValue is the lookup Code, so this checks
                // whether that code begins with "TU". The TU case swaps the effective date for the
                // two TU fields.
                if (displayValue?.StartsWith("TU") == true)
                {
                    modifiedSubProperties |= RemoveSubProperty(targetProfile, "ComponentProfileChangeEffectiveDate");
                    modifiedSubProperties |= AddSubProperty(targetProfile, component, "TUSource", AppResources.TUSource, 3, PropertyType.String);
                    modifiedSubProperties |= AddSubProperty(targetProfile, component, "TUDateAvailable", AppResources.TUDateAvailable, 4, PropertyType.DateTime);
                    modifiedSubProperties |= AddSubProperty(targetProfile, component, "ProfileChangeReasonId", AppResources.ProfileChangeReason, 1, PropertyType.Lookup);
                }
                else
                {
                    modifiedSubProperties |= AddSubProperty(targetProfile, component, "ComponentProfileChangeEffectiveDate", AppResources.EffectiveDate, 2, PropertyType.DateTime);
                    modifiedSubProperties |= RemoveSubProperty(targetProfile, "TUSource");
                    modifiedSubProperties |= RemoveSubProperty(targetProfile, "TUDateAvailable");
                    modifiedSubProperties |= AddSubProperty(targetProfile, component, "ProfileChangeReasonId", AppResources.ProfileChangeReason, 1, PropertyType.Lookup);
                }
                if (modifiedSubProperties)
                {
                    // Finds the tab holding the row with this label, falling back to the first
                    // tab.
                    var tab = ComponentPropertyTabs.FirstOrDefault(t => t.Properties.Any(p => p.Name == property.Name)) ?? ComponentPropertyTabs.FirstOrDefault();
                    Device.BeginInvokeOnMainThread(() => RefreshTabUi(tab));
                }
                }).Wait();
            }

            // Reads as (trigger set and no sub-property change) or a label containing "type". For
            // example, a label "Sub Type" lowercases to "sub type", which contains "type".
            if (_triggerUiUpdate && !modifiedSubProperties || property.Name.ToLower().Contains("type"))
            {
                var tab = ComponentPropertyTabs.FirstOrDefault(t => t.Properties.Any(p => p.Name == property.Name)) ?? ComponentPropertyTabs.FirstOrDefault();
                CheckDoneStatus();
                Device.BeginInvokeOnMainThread(() => RefreshTabUi(tab));
            }
        }

        /// <summary>
        /// Set by the view to redraw one tab. Destroy sets it back to null.
        /// </summary>
        public Action<ComponentDetailsPropertyTabViewModel> RefreshTabUi { get; set; }

        /// <summary>
        /// Returns true only when a child with that name existed and was removed.
        /// </summary>
        private static bool RemoveSubProperty(ComponentDetailsPropertyViewModel super, string subName)
        {
            var sub = super.SubProperties.FirstOrDefault(sp => sp.ComponentDefinitionProperty.Name == subName);
            if (sub == null)
            {
                return false;
            }

            super.SubProperties.Remove(sub);
            return true;
        }

        /// <summary>
        /// Adds a child row with a freshly built definition in the parent's group, unless a child
        /// with that name already exists, in which case it returns false. Its value comes from the
        /// latest suggestion or the stored value. Lookup ids are converted to display text as
        /// LoadProperties does, but here the list conversion runs whether or not the component
        /// holds the property.
        /// </summary>
        private bool AddSubProperty(ComponentDetailsPropertyViewModel super, IComponent component, string subName, string label, int displayOrder, PropertyType type)
        {
            var sub = super.SubProperties.FirstOrDefault(sp => sp.ComponentDefinitionProperty.Name == subName);
            if (sub != null)
            {
                return false;
            }

            string suggesterName = null;
            string value;
            if (component.HasSuggestion(subName))
            {
                var suggestion = component.GetLastSuggestion(subName);
                suggesterName = GetTechNameFromId(suggestion.SuggesterId);
                if (!string.IsNullOrEmpty(suggesterName))
                {
                    suggesterName = "(" + suggesterName + ")";
                }

                value = suggestion.SuggestedValue;
            }
            else
            {
                value = component.GetPropertyValue(subName);
            }

            if (type == PropertyType.Lookup && Guid.TryParse(value, out var id))
            {
                value = _databaseProvider.GetMobileDatabase().Lookups.Get(id)?.DisplayValue ?? string.Empty;
            }
            else if (type == PropertyType.LookupCollection && !string.IsNullOrWhiteSpace(value))
            {
                var skeys = value.Split(',');
                var strings = new List<string>();
                foreach (var key in skeys)
                {
                    if (Guid.TryParse(key, out var guid))
                    {
                        var disp = _databaseProvider.GetMobileDatabase().Lookups.Get(guid)?.DisplayValue;
                        if (!string.IsNullOrEmpty(disp))
                        {
                            strings.Add(disp);
                        }
                    }
                }
                value = string.Join(", ", strings);
            }

            sub = new ComponentDetailsPropertyViewModel
            {
                Name = label,
                ComponentDefinitionProperty = new CyvoTro.Freedom.Data.Models.ComponentDefinitionProperty
                {
                    Id = Guid.NewGuid(),
                    IsRequired = false,
                    Label = label,
                    Name = subName,
                    Type = EnumToString(type),
                    DisplayOrder = displayOrder,
                    Group = super.ComponentDefinitionProperty.Group
                },
                PropertyType = type,
                Value = value,
                Suggester = suggesterName
            };
            // Inserted in DisplayOrder, so for example order 1 lands before existing children with
            // orders 2 to 4.
            InsertSubProperty(super, sub);
            return true;
        }

        /// <summary>
        /// Returns the raw value for comparisons and refreshes, not the text LoadProperties shows.
        /// A suggestion wins over the stored value, and a property that is neither suggested nor
        /// present gives null. A "guid" type, in any case, gives the lookup's Code, or null if the
        /// id does not parse or has no entry. "Guid[]" does not match "guid", so list values come
        /// back as raw text.
        /// </summary>
        public string GetPropertyDisplayValue(IComponent component, ComponentDefinitionProperty property)
        {
            string value = null;
            if (component.HasSuggestion(property.Name))
            {
                value = component.GetLastSuggestion(property.Name).SuggestedValue;
            }
            else if (!component.ComponentProperties.ContainsKey(property.Name))
            {
                return null;
            }
            else
            {
                value = component.GetPropertyValue(property.Name);
            }

            if (string.Equals(property.Type, "guid", StringComparison.InvariantCultureIgnoreCase))
            {
                if (Guid.TryParse(value, out var id))
                {
                    return _databaseProvider.GetMobileDatabase().Lookups.Get(id)?.Code;
                }

                return null;
            }

            return value;
        }

        /// <summary>
        /// The first call creates the dictionary through the setter, which raises the change. Later
        /// calls change the same instance in place, so the change is raised by hand because
        /// SetProperty would see an unchanged reference.
        /// </summary>
        private void CarryEdit(ComponentDefinitionProperty property, string value)
        {
            if (CarriedEdits == null)
            {
                CarriedEdits = new Dictionary<ComponentDefinitionProperty, string>
                {
                    [property] = value
                };
            }
            else
            {
                CarriedEdits[property] = value;
                RaisePropertyChanged(nameof(CarriedEdits));
            }
        }

        /// <summary>
        /// Any failure, including a missing technician, yields an empty string rather than an
        /// exception.
        /// </summary>
        private string GetTechNameFromId(Guid techId)
        {
            try
            {
                return _databaseProvider.GetMobileDatabase().Technicians.Get(techId).Name;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps each PropertyType back to its canonical type string. Lookup becomes "Guid" and
        /// LookupCollection becomes "Guid[]", so StringTypeToEnum reverses every result.
        /// </summary>
        private static string EnumToString(PropertyType tt)
        {
            switch (tt)
            {
                case PropertyType.String:
                    return "String";
                case PropertyType.Integer:
                    return "Integer";
                case PropertyType.Decimal:
                    return "Decimal";
                case PropertyType.Boolean:
                    return "Boolean";
                case PropertyType.Lookup:
                    return "Guid";
                case PropertyType.DateTime:
                    return "DateTime";
                case PropertyType.LookupCollection:
                    return "Guid[]";

                default: throw new ArgumentOutOfRangeException(nameof(tt), tt, null);
            }
        }

        /// <summary>
        /// Matches case-insensitively through ToLower and accepts aliases such as "int" and "bool".
        /// For example, "DateTime" becomes "datetime" and maps to DateTime. An unknown name throws.
        /// </summary>
        private static PropertyType StringTypeToEnum(string tt)
        {
            switch (tt.ToLower())
            {
                case "guid":
                    return PropertyType.Lookup;
                case "guid[]":
                    return PropertyType.LookupCollection;
                case "string":
                    return PropertyType.String;
                case "bool":
                case "boolean":
                    return PropertyType.Boolean;
                case "decimal":
                    return PropertyType.Decimal;
                case "integer":
                case "int":
                    return PropertyType.Integer;
                case "date":
                case "datetime":
                    return PropertyType.DateTime;
                default:
                    throw new Exception($"Could not convert {tt} to a property type enum value");
            }
        }

        public void Destroy()
        {
            // We need to clear the refresh UI trigger, so we aren't unnecessarily refreshing the page whenever this view model is updated.
            RefreshTabUi = null;
            // Detaches the property handlers and location handlers before removing the event
            // subscriptions.
            UnloadProperties();
            EndNavigation();
            // Each token is nulled after unsubscribing, so a second Destroy call skips it.
            if (_historyChangedSubscriptionToken != null)
            {
                _eventAggregator.GetEvent<ComponentHistoryChangedEvent>().Unsubscribe(_historyChangedSubscriptionToken);
                _historyChangedSubscriptionToken = null;
            }
            if (_navigatedAwaySubscriptionToken != null)
            {
                _eventAggregator.GetEvent<ComponentDetailsNavigatedAwayEvent>().Unsubscribe(_navigatedAwaySubscriptionToken);
                _navigatedAwaySubscriptionToken = null;
            }
        }

        #endregion

        #region History

        /// <summary>
        /// Always replaced with a new list rather than mutated, so the binding sees a new
        /// reference.
        /// </summary>
        public List<HistoryItem> HistoryItems
        {
            get => _historyItems;
            set => SetProperty(ref _historyItems, value);
        }

        public HistoryItem SelectedHistoryItem
        {
            get => _selectedHistoryItem;
            set
            {
                // CanDeleteHistoryItem is derived from this property, so its change is raised here
                // too.
                SetProperty(ref _selectedHistoryItem, value);
                RaisePropertyChanged(nameof(CanDeleteHistoryItem));
            }
        }

        public bool CanDeleteHistoryItem => SelectedHistoryItem != null;

        public DelegateCommand DeleteHistoryItemCommand { get; }

        /// <summary>
        /// Merges both inspection lists into history rows with local-time dates, sorted oldest
        /// first. The list is published through the UI thread. Any selection is cleared first,
        /// which also disables the delete command.
        /// </summary>
        public void LoadHistory()
        {
            SelectedHistoryItem = null;

            var items = new List<HistoryItem>();
            foreach (var inspection in _component.AVOInspections)
            {
                items.Add(new HistoryItem
                {
                    Id = inspection.Id,
                    DatePerformed = inspection.TimeStamp.ToLocalTime(),
                    Type = HistoryItem.InspectionType.AVO,
                    Pass = inspection.Pass,
                    Reason = _databaseProvider.GetMobileDatabase().Lookups.Get(inspection.WhyId)?.Code
                });
            }
            foreach (var inspection in _component.ComponentInspections)
            {
                var h = new HistoryItem
                {
                    Id = inspection.Id,
                    DatePerformed = inspection.UtcDateTime.Value.ToLocalTime(),
                    Type = HistoryItem.InspectionType.M21,
                    NetPpm = inspection.BackgroundReading.HasValue ? (inspection.MaxReading.Value - inspection.BackgroundReading.Value).FormatPpm() : inspection.MaxReading.Value.FormatPpm(),
                    Pass = inspection.IsLeak == false,
                    Reason = _databaseProvider.GetMobileDatabase().Lookups.Get(inspection.M21Why)?.Code,
                    InspectionTime = inspection.SampleStartTime == null || inspection.SampleEndTime == null ?  string.Empty : (inspection.SampleEndTime.Value - inspection.SampleStartTime.Value).ToString(@"m\:ss"),
                    DwellTime = inspection.DwellEndTime == null || inspection.DwellStartTime == null ? string.Empty : (inspection.DwellEndTime.Value - inspection.DwellStartTime.Value).ToString(@"m\:ss"),
                };
                items.Add(h);
            }
            items = items.OrderBy(i => i.DatePerformed).ToList();

            Device.BeginInvokeOnMainThread(() => { HistoryItems = items; });
        }

        /// <summary>
        /// Asks for confirmation with an optional comment, then records a DeletedInspection copying
        /// the inspection's key fields. The inspection is deleted from the database and the
        /// in-memory list, history is reloaded, and InspectionRemovedEvent is published. The
        /// deletion record is inserted before the inspection is deleted.
        /// </summary>
        private async void ExecuteDeleteHistoryItemCommand()
        {
            var textInput = new TextEntryDialogPackage
            {
                Title = "Are you sure?",
                Message = $"Are you absolutely positive that you want to delete {(SelectedHistoryItem.Pass ? "passing" : "failed")} {SelectedHistoryItem.Type} inspection performed on {SelectedHistoryItem.DatePerformed}?\nYou may leave a comment if you wish.",
                // We allow empty text because we are not requiring that a user leaves a comment explaining yourself.
                AllowEmptyText = true,
            };

            var ok = await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters
            {
                {TextEntryDialogPackage.Key, textInput},
            });

            // A result with no returned package is treated as a cancel.
            if (ok.Parameters == null || !ok.Parameters.ContainsKey(TextEntryDialogPackage.Key))
            {
                return;
            }

            textInput = ok.Parameters.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);

            var deletedInspection = new DeletedInspection
            {
                Comment = textInput.Text,
            };

            if (SelectedHistoryItem.Type == HistoryItem.InspectionType.AVO)
            {
                var inspection = await _databaseProvider.GetMobileDatabase().Inspections.GetAvoAsync(SelectedHistoryItem.Id);
                // Entries keyed by the same id are deleted from these two stores first.
                await _databaseProvider.GetMobileDatabase().MocAvos.DeleteAsync(inspection.Id);
                await _databaseProvider.GetMobileDatabase().OgiMeta.DeleteAsync(inspection.Id);

                deletedInspection.Id = inspection.Id;
                deletedInspection.TechId = inspection.TechId;
                deletedInspection.ComponentId = inspection.ComponentId;
                deletedInspection.DatePerformed = inspection.TimeStamp;
                deletedInspection.DeletedById = _freedomContext.CurrentTech.Id;
                deletedInspection.DeletedDate = DateTime.UtcNow;
                deletedInspection.InspectionReasonId = inspection.WhyId;
                // Single throws unless exactly one inspection-type lookup has this SysCode.
                deletedInspection.InspectionTypeId = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.InspectionType)).Single(t => t.SysCode == "AVO").Id;
                deletedInspection.Pass = inspection.Pass;
                // Leaving net ppm null
                deletedInspection.Accuracy = inspection.Accuracy;
                deletedInspection.Altitude = inspection.Altitude;
                deletedInspection.Latitude = inspection.Latitude;
                deletedInspection.Longitude = inspection.Longitude;

                await _databaseProvider.GetMobileDatabase().DeletedInspections.InsertAsync(deletedInspection);

                await _databaseProvider.GetMobileDatabase().Inspections.DeleteAsync(inspection.Id);
                _component.AVOInspections.Remove(_component.AVOInspections.First(i => i.Id == inspection.Id));
            }
            else
            {
                var inspection = await _databaseProvider.GetMobileDatabase().Inspections.GetM21Async(SelectedHistoryItem.Id);

                deletedInspection.Id = inspection.Id;
                deletedInspection.TechId = inspection.InspectorId.Value;
                deletedInspection.ComponentId = inspection.ComponentId;
                // Uses the sample start time when present, otherwise the inspection's UTC time.
                deletedInspection.DatePerformed = inspection.SampleStartTime ?? inspection.UtcDateTime.Value;
                deletedInspection.DeletedById = _freedomContext.CurrentTech.Id;
                deletedInspection.DeletedDate = DateTime.UtcNow;
                deletedInspection.InspectionReasonId = inspection.M21Why;
                deletedInspection.InspectionTypeId = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.InspectionType)).Single(t => t.SysCode == "M21").Id;
                deletedInspection.Pass = inspection.IsLeak != true;
                // Uses the same max-minus-background rule as the history rows, cast to double.
                deletedInspection.NetPpm = (double)(inspection.BackgroundReading.HasValue ? inspection.MaxReading.Value - inspection.BackgroundReading.Value : inspection.MaxReading.Value);
                deletedInspection.Accuracy = inspection.Accuracy;
                deletedInspection.Altitude = inspection.Altitude;
                deletedInspection.Latitude = inspection.Latitude;
                deletedInspection.Longitude = inspection.Longitude;

                await _databaseProvider.GetMobileDatabase().DeletedInspections.InsertAsync(deletedInspection);

                await _databaseProvider.GetMobileDatabase().Inspections.DeleteAsync(inspection.Id);
                _component.ComponentInspections.Remove(_component.ComponentInspections.First(i => i.Id == inspection.Id));
            }

            // Rebuilt from the in-memory lists just updated, so the deleted row disappears without
            // reloading the component.
            LoadHistory();
            _eventAggregator.GetEvent<InspectionRemovedEvent>().Publish();
        }

        #endregion

        #region Picture

        public byte[] Image
        {
            get => _image;
            protected set => SetProperty(ref _image, value);
        }

        public DelegateCommand TakePictureCommand { get; }

        /// <summary>
        /// Resets to an empty array first, so a component without an image, or a failed load, shows
        /// no image instead of the previous one. Guid.Empty means there is no image document, and
        /// errors are only logged.
        /// </summary>
        private void LoadImage()
        {
            try
            {
                Image = new byte[0];
                if (_component.ImageDocumentId == Guid.Empty)
                {
                    return;
                }

                var document = _databaseProvider.GetMobileDatabase().Documents.Get(_component.ImageDocumentId);
                if (document != null)
                {
                    Image = document.contentBytes;
                }
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
            }
        }

        /// <summary>
        /// Takes a picture stamped with the time and location text. If bytes come back, they are
        /// stored as the component's image and a copy is backed up without waiting. Null bytes mean
        /// no picture, and nothing changes.
        /// </summary>
        private async void ExecuteTakePicture()
        {
            var text = GetImageText();
            var pictureBytes = await _pictureService.TakePicture(text, 1000, 20, 48);
            if (pictureBytes != null)
            {
                var key = await SetPicture(pictureBytes);
                if (key != null)
                {
                    // The backup file is named after the new document id under TargetImages, for
                    // example TargetImages/<docId>.jpg.
                    Task.Run(() => _fileManager.BackupAllBytes(pictureBytes, Path.Combine("TargetImages", $"{key}.jpg"))).DontWait();
                }
            }
        }

        /// <summary>
        /// Builds the overlay text: the current local time in invariant format, then either the
        /// averaged coordinates or " No GPS". The "###.#####" format keeps up to five decimals
        /// without a leading zero. For example, 51.507351 gives "51.50735" and 0.5 gives ".5".
        /// </summary>
        private string GetImageText()
        {
            var text = DateTime.Now.ToString(CultureInfo.InvariantCulture);

            if (_locationService.HasLocationFix)
            {
                var locInfo = _locationService.AverageLocation;
                text += $" Lat: {locInfo.Latitude:###.#####} Lng: {locInfo.Longitude:###.#####}";
            }
            else
            {
                text += " No GPS";
            }

            return text;
        }

        /// <summary>
        /// Stores the bytes as a new document, points the component at it and saves the component.
        /// It then reloads the image from the database and returns the new document id. Any failure
        /// is logged, shown without waiting, and returns null.
        /// </summary>
        private async Task<Guid?> SetPicture(byte[] bytes)
        {
            try
            {
                var docId = Guid.NewGuid();
                await _databaseProvider.GetMobileDatabase().Documents.InsertAsync(new Document
                {
                    Id = docId,
                    contentBytes = bytes,
                    IsNew = true
                });

                _component.ImageDocumentId = docId;
                var imageProp = _component.ComponentProperties[nameof(Component.ImageDocumentId)];

                // The cast requires the component to be the concrete Component type; any other
                // IComponent throws here and is caught below.
                await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync((Component)_component);

                LoadImage();
                return docId;
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
                return null;
            }
        }
        #endregion

        #region NAVIGATION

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
        /// Distance is already in metres (Location.DistanceTo); rounded to one decimal.
        /// Example: 30.48 becomes 30.5.
        /// </summary>
        public string DistanceString => string.Format(AppResources.BearingInX, Math.Round(Distance, 1), BearingFromNorth);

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
        /// The compass shows only when there are coordinates and maps are unavailable; the
        /// HasCoordinates setter raises its change.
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

        public DelegateCommand SetLocationCommand { get; }

        /// <summary>
        /// Sets up distance and bearing updates for the current component. If the location service
        /// already has a fix or bearing, values are computed at once, and the handlers are then
        /// attached for later changes.
        /// </summary>
        private void InitNavigation()
        {
            // Detaching first keeps the handlers from being attached twice when this runs again,
            // for example after a location edit.
            EndNavigation();
            // Either coordinate being exactly zero counts as having no location. For example,
            // latitude 0 with longitude 10 returns here.
            if (_component.Latitude == 0.0M || _component.Longitude == 0.0M)
            {
                HasCoordinates = false;
                return;
            }

            Latitude = _component.Latitude;
            Longitude = _component.Longitude;
            var hasCoordsOld = HasCoordinates;
            HasCoordinates = true;
            // SetProperty raises nothing when the value is unchanged, so the change is raised by
            // hand to let the view pick up the new coordinates.
            if (hasCoordsOld == HasCoordinates)
            {
                RaisePropertyChanged(nameof(HasCoordinates));
            }

            HasDistance = _locationService.HasLocationFix;
            if (HasDistance)
            {
                LocationService_LocationChanged(null, null);
            }

            HasBearing = _locationService.HasBearing;
            if (HasBearing)
            {
                // The value passed is ignored, because the handler recomputes the bearing from the
                // service.
                LocationService_BearingChanged(null, _locationService.LastBearing != null ? _locationService.LastBearing.Value : 0);
            }

            _locationService.LocationChanged += LocationService_LocationChanged;
            _locationService.BearingChanged += LocationService_BearingChanged;
        }

        /// <summary>
        /// Ignores its arguments and asks the service for the bearing to the component's
        /// coordinates.
        /// </summary>
        private void LocationService_BearingChanged(object sender, double e)
        {
            HasBearing = true;
            Bearing = _locationService.BearingTo((double)_component.Latitude, (double)_component.Longitude);
        }

        /// <summary>
        /// Ignores its arguments. The distance and the direction text are both recomputed from the
        /// service's current position.
        /// </summary>
        private void LocationService_LocationChanged(object sender, LocationInfo e)
        {
            HasDistance = true;
            Distance = _locationService.DistanceTo((double)_component.Latitude, (double)_component.Longitude);
            BearingFromNorth = _locationService.GetBearingFromNorthText((double)_component.Latitude, (double)_component.Longitude);
            // DistanceString is computed from Distance and BearingFromNorth, so its change has to
            // be raised explicitly.
            RaisePropertyChanged(nameof(DistanceString));
        }

        private void EndNavigation()
        {
            _locationService.LocationChanged -= LocationService_LocationChanged;
            _locationService.BearingChanged -= LocationService_BearingChanged;
        }

        /// <summary>
        /// Opens the edit controller on the component's Longitude property. If the result is true,
        /// navigation is restarted with the updated coordinates; errors are logged and shown.
        /// </summary>
        private async void ExecuteSetLocation()
        {
            try
            {
                var output = await _editComponentController.EditComponentProperty(_component, nameof(_component.Longitude));
                if (output)
                {
                    InitNavigation();
                }
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
                await _dialogService.ShowUnexpectedException(ex);
            }
        }

        #endregion

        /// <summary>
        /// One row in the history list, built by LoadHistory from either inspection kind.
        /// </summary>
        public class HistoryItem
        {
            public Guid Id { get; set; }

            public DateTime DatePerformed { get; set; }

            public bool Pass { get; set; }

            public string InspectionTime { get; set; }

            public string DwellTime { get; set; }

            public InspectionType Type { get; set; }

            public string Reason { get; set; }

            /// <summary>
            /// Already formatted text; it is left unset for the AVO kind.
            /// </summary>
            public string NetPpm { get; set; }

            public enum InspectionType
            {
                AVO = 0,
                M21 = 1,
            }
        }
    }
}
