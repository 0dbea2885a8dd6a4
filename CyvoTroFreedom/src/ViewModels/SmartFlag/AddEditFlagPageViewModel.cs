using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Flag;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Extensions;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;
using IEventAggregator = Prism.Events.IEventAggregator;
using INavigationParameters = Prism.Navigation.INavigationParameters;

namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
    /// <summary>
    /// The View Model for the AddEditFlagPage.
    /// </summary>
    public class AddEditFlagPageViewModel : ViewModelBase
    {
        #region Private Members

        /// <summary>
        /// The database provider.
        /// </summary>
        private readonly IDatabaseProvider _databaseProvider;

        /// <summary>
        /// The logging service
        /// </summary>
        private readonly ILoggingService _loggingService;

        /// <summary>
        /// The dialog service
        /// </summary>
        private readonly IDialogService _dialogService;

        /// <summary>
        /// The event aggregator.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// The currently loaded <see cref="FreedomContext"/>.
        /// </summary>
        private readonly FreedomContext _freedomContext;
        
        /// <summary>
        /// The flag
        /// </summary>
        private Flag _flag;

        /// <summary>
        /// The location service.
        /// </summary>
        private readonly ILocationService _locationService;

        /// <summary>
        /// The boolean look up values
        /// </summary>
        private List<LookupItem> _boolValues;

        /// <summary>
        /// The subscription token for the event listener.
        /// </summary>
        private SubscriptionToken _subscriptionToken;

        /// <summary>
        /// The flag properties.
        /// </summary>
        private List<AbstractFlagPropertyViewModel> _flagProperties;

        #endregion Private Members

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether this flag is new.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this flag is new; otherwise, <c>false</c>.
        /// </value>
        public bool IsNew { get; set; }

        /// <summary>
        /// Gets or sets the flag properties.
        /// </summary>
        /// <value>
        /// The flag properties.
        /// </value>
        public List<AbstractFlagPropertyViewModel> FlagProperties
        {
            get => _flagProperties;
            set => SetProperty(ref _flagProperties, value);
        }

        /// <summary>
        /// Gets or sets the selected flag property.
        /// </summary>
        /// <value>
        /// The selected flag property.
        /// </value>
        public AbstractFlagPropertyViewModel SelectedFlagProperty
        {
            // The getter always returns null so the list never keeps a selection; each tap sets
            // the property again, which opens the pick-list editor even when the same row is
            // tapped twice.
            get => null;
            set
            {
                // Only lookup rows open the pick-list editor from a tap; other property kinds are
                // edited in place.
                if (value is FlagLookupPropertyViewModel flagLookupProperty)
                {
                    ExecuteEditFieldCommand(flagLookupProperty);
                }

                // Raising the change after the setter has run makes the view read the getter again
                // and clear its highlighted row.
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The save command.
        /// </summary>
        public DelegateCommand SaveCommand { get; }

        /// <summary>
        /// The cancel command.
        /// </summary>
        public DelegateCommand CancelCommand { get; }

        #endregion Public Properties

        #region Labels

        /// <summary>
        /// These labels name the five core rows. The save code finds those rows by label, so each
        /// label must be unique among all property rows.
        /// </summary>
        private string FlagNameLabel = AppResources.FlagName;
        private string TotalValvesLabel = AppResources.TotalValves;
        private string ObscureLabel = AppResources.ObscureValves;
        private string OverheadLabel = AppResources.OverheadValves;
        private string CommentLabel = AppResources.Comment;
        
        #endregion Labels

        #region Constant Values

        /// <summary>
        /// This display text also marks an unset value. The save and validation code compare codes
        /// against it, so a real pick-list entry with the same text would read as unset.
        /// </summary>
        private string NotSetLabel = AppResources.NotSetLTGT;
        private string trueLabel = AppResources.Yes;
        private string falseLabel = AppResources.No;

        #endregion Constant Values
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="AddEditFlagPageViewModel" /> class.
        /// </summary>
        /// <param name="databaseProvider">The database provider.</param>
        /// <param name="locationService">The location service.</param>
        /// <param name="loggingService">The logging service.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        public AddEditFlagPageViewModel(
            IDatabaseProvider databaseProvider,
            ILocationService locationService,
            ILoggingService loggingService,
            IDialogService dialogService,
            INavigationService navigationService,
            IEventAggregator eventAggregator,
            FreedomContext freedomContext) 
            : base(navigationService, loggingService)
        {
            _databaseProvider = databaseProvider;
            _loggingService = loggingService;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _freedomContext = freedomContext;
            // The order matters: index 0 is the "not set" entry, so a boolean property with no
            // current value maps to it when the flag is loaded. Codes are compared as display
            // text, so these labels must stay distinct from each other.
            _boolValues = new List<LookupItem>
            {
                new LookupItem{Code = NotSetLabel},
                new LookupItem {Code = trueLabel},
                new LookupItem {Code = falseLabel}
            };
            
            try
            {
                _locationService = locationService;
                
                // Commands
                SaveCommand = new DelegateCommand(ExecuteSaveCommand);
                CancelCommand = new DelegateCommand(async () => await NavigateBack());
            }
            catch (Exception ex)
            {
                _loggingService.Error($"Problem creating AddEditFlagViewModel " + ex.GetBaseException().Message, ex);
            }
        }

        #endregion Constructors

        #region Lifecycle Methods

        /// <summary>
        /// Called when [navigated from].
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);

            // Without this, a page that was navigated away from would still open edit dialogs for
            // flag edit requests.
            if (_subscriptionToken != null)
            {
                _eventAggregator.GetEvent<FlagPropertyEditRequest>().Unsubscribe(_subscriptionToken);
            }
        }

        /// <summary>
        /// Called when [appearing].
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // Request events 
            _subscriptionToken = _eventAggregator.GetEvent<FlagPropertyEditRequest>().Subscribe(ExecuteEditFieldCommand);

            // A missing "Flag" parameter means a new flag is being created. "LastFlag" is
            // optional; when it is given, its property values are copied as defaults for the new
            // flag.
            var flag = parameters.GetValue<Flag>("Flag");
            var lastFlag = parameters.GetValue<Flag>("LastFlag");

            if (flag == null)
            {
                IsNew = true;

                //Create new flag
                var nextFlagNumber = _databaseProvider.GetMobileDatabase().Flags.GetNextFlagNumber();

                _flag = new Flag{
                    Id = Guid.NewGuid(),
                    TotalValves = 0,
                    Obscure = 0,
                    Overhead = 0,
                    Code = nextFlagNumber,
                    SysCode = nextFlagNumber,
                    Description = nextFlagNumber,
                    Comment = String.Empty
                };

                if (lastFlag != null)
                {
                    // The copies get new ids, point at the new flag, and are marked new with a
                    // fresh history start, so the last flag's own records are never shared or
                    // changed. Closed history entries are copied as well, because nothing filters
                    // on HistoricalEnd here.
                    _flag.LookupProperties = lastFlag.LookupProperties.Select(p => new FlagLookupProperty()
                    {
                        Id = Guid.NewGuid(), 
                        Value = p.Value,
                        ComponentPropertyDefinitionId = p.ComponentPropertyDefinitionId,
                        FlagId = _flag.Id,
                        HistoricalStart = DateTime.UtcNow, 
                        IsNew = true
                    }).ToList();

                    _flag.StringProperties = lastFlag.StringProperties.Select(p => new FlagStringProperty
                    {
                        Id = Guid.NewGuid(),
                        Value = p.Value,
                        ComponentPropertyDefinitionId = p.ComponentPropertyDefinitionId,
                        FlagId = _flag.Id,
                        HistoricalStart = DateTime.UtcNow,
                        IsNew = true
                    }).ToList();

                    _flag.DecimalProperties = lastFlag.DecimalProperties.Select(p => new FlagDecimalProperty
                    {
                        Id = Guid.NewGuid(),
                        Value = p.Value,
                        ComponentPropertyDefinitionId = p.ComponentPropertyDefinitionId,
                        FlagId = _flag.Id,
                        HistoricalStart = DateTime.UtcNow,
                        IsNew = true
                    }).ToList();

                    _flag.IntegerProperties = lastFlag.IntegerProperties.Select(p => new FlagIntegerProperty
                    {
                        Id = Guid.NewGuid(),
                        Value = p.Value,
                        ComponentPropertyDefinitionId = p.ComponentPropertyDefinitionId,
                        FlagId = _flag.Id,
                        HistoricalStart = DateTime.UtcNow, 
                        IsNew = true
                    }).ToList();

                    _flag.DateTimeProperties = lastFlag.DateTimeProperties.Select(p => new FlagDateTimeProperty
                    {
                        Id = Guid.NewGuid(),
                        Value = p.Value,
                        ComponentPropertyDefinitionId = p.ComponentPropertyDefinitionId,
                        FlagId = _flag.Id,
                        HistoricalStart = DateTime.UtcNow, 
                        IsNew = true
                    }).ToList();

                    _flag.BooleanProperties = lastFlag.BooleanProperties.Select(p => new FlagBooleanProperty
                    {
                        Id = Guid.NewGuid(),
                        Value = p.Value,
                        ComponentPropertyDefinitionId = p.ComponentPropertyDefinitionId,
                        FlagId = _flag.Id,
                        HistoricalStart = DateTime.UtcNow, 
                        IsNew = true
                    }).ToList();
                }
            }
            else
            {
                IsNew = false;
                _flag = flag;

                _loggingService.Info($"Editing flag {_flag.SysCode} / {_flag.Id}");
            }

            // This rebuilds all editor rows from the flag, both for a new flag and for an edited
            // one.
            LoadFromFlag(_flag);
        }

        /// <summary>
        /// Navigates the back.
        /// </summary>
        /// <param name="parameters">The navigation parameters.</param>
        /// <returns>Task.</returns>
        public override async Task NavigateBack(Prism.Navigation.NavigationParameters parameters = null)
        {
            // Only an existing flag passes its id back, so the previous page can reload that flag.
            // A new flag that is cancelled returns nothing.
            if (!IsNew)
            {
                // Any parameters the caller gave are replaced here, not merged.
                parameters = new Prism.Navigation.NavigationParameters();
                parameters.Add("FlagId", _flag.Id);
            }

            await base.NavigateBack(parameters);
        }

        #endregion Lifecyle Methods

        #region Command Methods
        /// <summary>
        /// This is async void because it is called from a property setter and from an event. Every
        /// exception must therefore be caught here, or it would crash the app.
        /// </summary>
        private async void ExecuteEditFieldCommand(FlagLookupPropertyViewModel field)
        {
            try
            {
                // Edit requests are published to every subscriber, so any request meant for a
                // different flag's view model is ignored.
                if (field.FlagId != _flag.Id)
                {
                    // Flag ids don't match, abandon operation.
                    return;
                }

                var package = new SmartFlagPropertyEditDialogPackage
                {
                    CanCarryEdit = false,
                    Title = AppResources.Select + " " + field.PropertyName
                };

                // Show a list of subtypes is the property name is subtype. Otherwise just display values of lkp. series.
                if (field.Property.Name.ToLower() == "SubType".ToLower())
                {
                    // Find type.
                    var typeFlagProp = FlagProperties.FirstOrDefault(
                        p => string.Equals(p.Property.Name, "Type", StringComparison.CurrentCultureIgnoreCase)) as FlagLookupPropertyViewModel;

                    // Is type not selected, adjust message.
                    if (typeFlagProp == null || typeFlagProp.Value == null || typeFlagProp.Value.Id == Guid.Empty)
                    {
                        // A sub-type can only be picked after a type is set, because sub-type
                        // choices are filtered by the chosen type's id. An empty id means the "not
                        // set" entry.
                        this._dialogService.ShowOk(AppResources.SelectTypeFirst, AppResources.YouMustSelectTypeBeforeSubType, null);
                        return;
                    }

                    // Find all subtypes of type.
                    var subTypes =
                        field.Values.Where(v => v.ParentId == typeFlagProp.Value.Id);

                    // Is there any subtypes?
                    if (!subTypes.Any())
                    {
                        _dialogService.ShowOk(AppResources.NoSubTypesAvailable,
                            AppResources.ThereAreNoSubTypesAvailableForType + " " + typeFlagProp.Value.Code, null);
                        return;
                    }

                    package.Choices = subTypes.Select(v => v.Code).ToList();
                }
                else
                {
                    package.Choices = field.Values.Select(v => v.Code).ToList();
                }

                // Allow user to enter custom entry if this is a reference equipment number.
                if (field.Property.Name == "ReferenceEquipmentNumber")
                {
                    package.IsEditableChoice = true;
                    package.Message = AppResources.TypeInTextToFilterExistingRENsOrCreateNew;
                }
                else
                {
                    package.Message = AppResources.TypeInTextToFilterAvailableChoices;
                }

                // Build dialog parameteres
                var dialogParameters = new DialogParameters
                {
                    { SmartFlagPropertyEditDialogPackage.Key, package }
                };

                // Show dialog.
                var result = await _dialogService.ShowDialogAsync("SmartFlagPropertyEditDialog", dialogParameters);

                // Did we get anything from the function?
                if (result.Parameters == null) return;
                // A dialog that is dismissed without a package leaves the field unchanged.
                if (result.Parameters.TryGetValue(SmartFlagPropertyEditDialogPackage.Key,
                        out package) == false) return;

                // Look for the requested choice.
                LookupItem item;

                // Is it the subtype? 
                if (string.Equals(field.Property.Name, "SubType", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Than find that first non-sub type we have.
                    var type = FlagProperties.First(fp => string.Equals(fp.Property.Name, "Type", StringComparison.CurrentCultureIgnoreCase)) as FlagLookupPropertyViewModel;

                    // Now requierd the parent type is the same.
                    item = field.Values.FirstOrDefault(
                        v => v.Code == package.Entry && v.ParentId == type.Value.Id);
                }
                else
                {
                    // The matching is exact and case-sensitive on the code. An entry that differs
                    // only in case is not found, and the code below offers to create it as a new
                    // pick-list entry.
                    item = field.Values.FirstOrDefault(
                        v => v.Code == package.Entry);
                }

                // Did we find the item.
                if (item != null)
                {
                    // Setting the value here only changes the view model. The change is written to
                    // the flag's history only when the flag is saved.
                    field.Value = item;

                    // Is this the type?
                    if (string.Equals(field.Property.Name, "Type", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Reset subtype as well.
                        var subType = FlagProperties.FirstOrDefault(
                            p => string.Equals(p.Property.Name, "SubType", StringComparison.CurrentCultureIgnoreCase)) as FlagLookupPropertyViewModel;

                        // Make sure we've found it. ;-)
                        if (subType != null)
                        {
                            // After a type change the old sub-type may belong to another parent,
                            // so it is reset to the entry with an empty id, which is the "not set"
                            // item. This leaves it null if the sub-type list has no such entry.
                            subType.Value = subType.Values.FirstOrDefault(v => v.Id == Guid.Empty);
                        }
                    }

                    // A match was found, so no new pick-list entry is created.
                    return;
                }

                // User confirm the creation.
                if (await _dialogService.ShowYesNoAsync(string.Format(AppResources.CreateNewPropertyNameQ, field.PropertyName), string.Format(AppResources.AreYouSureyYouWantToAddEntryToPicklist, package.Entry, field.PropertyName)) != 0) return;

                // Look for the right type.
                var type2 = field.Values.Any(v => v.Id != Guid.Empty) ? field.Values.First(
                    v => v.Id != Guid.Empty).Type : field.PropertyName;

                // Not found, let's create one and insert it.
                var newItem = new LookupItem
                {
                    Id = Guid.NewGuid(),
                    Code = package.Entry,
                    Description = package.Entry,
                    SysCode = package.Entry,
                    IsDeleted = false,
                    IsNew = true,
                    Type = type2
                };

                // The new entry is written to the lookups table right away, before the flag itself
                // is saved. It stays even if the user later cancels the flag.
                await _databaseProvider.GetMobileDatabase().Lookups.InsertAllAsync(new List<LookupItem> { newItem });

                // Adding the entry to the field's own list makes it selectable again without
                // reloading the page.
                field.Values.Add(newItem);
                field.Value = newItem;
            }
            catch (Exception exception)
            {
                Log.Error(exception);
            }
        }


        private async Task<bool> PassesValidation()
        {
            // Only required definitions are kept. Guid[] types are left out, so multi-value
            // lookups are never checked here.
            var componentProperties = (await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions
                .GetAllAsync()).Where(p => p.Type != "Guid[]" && p.IsRequired).OrderBy(p => p.DisplayOrder);
            var lookupRequired = componentProperties.Where(p => p.Type.ToLower() == "guid" && p.IsRequired).OrderBy(p => p.DisplayOrder);

            foreach(var flagProperty in FlagProperties.OfType<FlagLookupPropertyViewModel>())
            {
                if (lookupRequired.Any(rD => rD.Id == flagProperty.Property.Id))
                {
                    // The null test runs after Value.Code has already been read, so a null value
                    // throws before the null check is reached.
                    if (flagProperty.Value.Code == NotSetLabel || flagProperty.Value == null)
                    {
                        var prop = flagProperty.PropertyName;
                        await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, prop);
                        return false;
                    }
                }
            }
            var stringRequired = componentProperties.Where(p => p.Type.ToLower() == "string" && p.IsRequired).OrderBy(p => p.DisplayOrder);
            // The core name and comment rows are also string rows. Their bare definitions have no
            // Id set, so they only match a required definition whose Id equals that default.
            foreach (var flagProperty in FlagProperties.OfType<FlagPropertyViewModel<string>>())
            {
                if (stringRequired.Any(rD => rD.Id == flagProperty.Property.Id))
                {
                    if (string.IsNullOrEmpty(flagProperty.Value))
                    {
                        var prop = flagProperty.PropertyName;
                        await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, prop);
                        return false;
                    }
                }
            }
            // Boolean rows are the "bool" definitions, edited as lookup rows; Yes and No both count
            // as set.
            var booleanRequired = componentProperties.Where(p => p.Type.ToLower() == "bool" && p.IsRequired).OrderBy(p => p.DisplayOrder);
            foreach (var flagProperty in FlagProperties.OfType<FlagLookupPropertyViewModel>())
            {
                if (booleanRequired.Any(rD => rD.Id == flagProperty.Property.Id))
                {
                    if (flagProperty.Value.Code == NotSetLabel)
                    {
                        var prop = flagProperty.PropertyName;
                        await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, prop);
                        return false;
                    }
                }
            }
            // Validation stops at the first missing value, so the user sees one missing property
            // at a time, in this type order.
            var decimalRequired = componentProperties.Where(p => p.Type.ToLower() == "decimal" && p.IsRequired).OrderBy(p => p.DisplayOrder);
            foreach (var flagProperty in FlagProperties.OfType<FlagPropertyViewModel<decimal?>>())
            {
                if (decimalRequired.Any(rD => rD.Id == flagProperty.Property.Id))
                {
                    if (flagProperty.Value == null)
                    {
                        var prop = flagProperty.PropertyName;
                        await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, prop);
                        return false;
                    }
                }
            }
            var intRequired = componentProperties.Where(p => p.Type.ToLower() == "int" && p.IsRequired).OrderBy(p => p.DisplayOrder);
            foreach (var flagProperty in FlagProperties.OfType<FlagPropertyViewModel<int?>>())
            {
                if (intRequired.Any(rD => rD.Id == flagProperty.Property.Id))
                {
                    if (flagProperty.Value == null)
                    {
                        var prop = flagProperty.PropertyName;
                        await _dialogService.ShowOkAsync(AppResources.RequiredDataMissing, prop);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Executes the save command.
        /// </summary>
        private async void ExecuteSaveCommand()
        {
            try
            {
                // Validate required components
                if (!await PassesValidation()) return;

                // Get timestamp.
                var now = DateTime.UtcNow;

                // Build the flag to save.
                Flag flagToSave;
                if (IsNew)
                {
                    // New flag, so new id and flags.
                    flagToSave = new Flag()
                    {
                        Id = Guid.NewGuid(),
                        DateCreated = now,
                        FlaggerId = _freedomContext.CurrentTech.Id
                    };
                }
                else
                {
                    // If this is an existing flag, we won't change any IDs.
                    flagToSave = _flag;
                }

                // Assign core properties from the view model.
                //
                // Note: SysCode, Code, and Description are the same.
                flagToSave.SysCode = (FlagProperties.Single(p => p.PropertyName == FlagNameLabel) as FlagPropertyViewModel<string>).Value;

                flagToSave.Code = (FlagProperties.Single(p => p.PropertyName == FlagNameLabel) as FlagPropertyViewModel<string>).Value;
                flagToSave.Description = (FlagProperties.Single(p => p.PropertyName == FlagNameLabel) as FlagPropertyViewModel<string>).Value;
                // The valve rows are built as int, not int?, so this cast must match the types
                // used in LoadFromFlag or it returns null and throws.
                flagToSave.TotalValves = (FlagProperties.Single(p => p.PropertyName == TotalValvesLabel) as FlagPropertyViewModel<int>).Value;
                flagToSave.Obscure = (FlagProperties.Single(p => p.PropertyName == ObscureLabel) as FlagPropertyViewModel<int>).Value;
                flagToSave.Overhead = (FlagProperties.Single(p => p.PropertyName == OverheadLabel) as FlagPropertyViewModel<int>).Value;
                flagToSave.Comment = (FlagProperties.Single(p => p.PropertyName == CommentLabel) as FlagPropertyViewModel<string>).Value;

                // Update/Add lookup properties. These get added automattically by using the Editors.
                FlagProperties.RemoveAll(fp => fp.Property.Label == FlagNameLabel || fp.Property.Label == TotalValvesLabel || fp.Property.Label == ObscureLabel || fp.Property.Label == OverheadLabel || fp.Property.Label == CommentLabel);

                foreach (var flagLookupPropertyViewModel in FlagProperties.OfType<FlagLookupPropertyViewModel>())
                {
                    // Boolean properties are edited as lookup rows with three choices, and stored
                    // as boolean records.
                    if (flagLookupPropertyViewModel.IsBoolean) // Is this a boolean property?
                    {
                        var propertyToSave = flagToSave.BooleanProperties.FirstOrDefault(p => p.ComponentPropertyDefinitionId == flagLookupPropertyViewModel.Property.Id && !p.HistoricalEnd.HasValue);

                        // If there's no property, or if the boolean values don't match, we need to update it
                        // or create it.
                        if (propertyToSave == null || ((propertyToSave.Value != true || flagLookupPropertyViewModel.Value.Code != trueLabel) && (propertyToSave.Value != false || flagLookupPropertyViewModel.Value.Code != falseLabel)))
                        {
                            // This is a new property, so we need to end the history of 
                            // the current property. If that property doesn't exist,
                            // in the flag then do nothing.
                            if (propertyToSave != null)
                            {
                                // History is never overwritten: the open record gets an end time
                                // and a new record takes its place.
                                propertyToSave.HistoricalEnd = now;
                            }

                            // Choosing "not set" only closes the open record, so the property ends
                            // up with no current value.
                            if (flagLookupPropertyViewModel.Value.Code != NotSetLabel)
                            {
                                // Create new property and attach it to the current flag.
                                flagToSave.BooleanProperties.Add(new FlagBooleanProperty{
                                    Id = Guid.NewGuid(),
                                    ComponentPropertyDefinitionId = flagLookupPropertyViewModel.Property.Id,
                                    IsNew = true,
                                    Value = flagLookupPropertyViewModel.Value.Code == trueLabel,
                                    FlagId = flagToSave.Id,
                                    HistoricalStart = now
                                });
                            }
                        }

                        continue;
                    }

                    // This is a lookup property.
                    var lookupPropertyToSave = flagToSave.LookupProperties.FirstOrDefault(p => p.ComponentPropertyDefinitionId == flagLookupPropertyViewModel.Property.Id && !p.HistoricalEnd.HasValue);

                    // Does the property already exist and the value hasn't changed? If this is true
                    // we don't need to add/update this property.
                    if (lookupPropertyToSave != null && lookupPropertyToSave.Value == flagLookupPropertyViewModel.Value.Id) continue;

                    // This is a new property, so we need to end the history of 
                    // the current property. If that property doesn't exist,
                    // in the flag then do nothing.
                    if (lookupPropertyToSave != null)
                    {
                        lookupPropertyToSave.HistoricalEnd = now;
                    }

                    // The "not set" entry has an empty id, so it is never stored as a value.
                    if (flagLookupPropertyViewModel.Value.Code != NotSetLabel)
                    {
                        // Create new property and attach it to the current flag.
                        flagToSave.LookupProperties.Add(new FlagLookupProperty {
                            Id = Guid.NewGuid(),
                            ComponentPropertyDefinitionId = flagLookupPropertyViewModel.Property.Id,
                            IsNew = true,
                            Value = flagLookupPropertyViewModel.Value.Id,
                            FlagId = flagToSave.Id,
                            HistoricalStart = now
                        });
                    }
                }

                // Update/Add decimal properties.
                foreach (var flagPropertyViewModel in FlagProperties.OfType<FlagPropertyViewModel<decimal?>>())
                {
                    var propertyToSave = flagToSave.DecimalProperties.FirstOrDefault(p => p.ComponentPropertyDefinitionId == flagPropertyViewModel.Property.Id && !p.HistoricalEnd.HasValue);

                    // Does the property already exist and the value hasn't changed? If this is true
                    // we don't need to add/update this property.
                    if (propertyToSave != null && propertyToSave.Value == flagPropertyViewModel.Value) continue;

                    // This is a new property, so we need to end the history of 
                    // the current property. If that property doesn't exist,
                    // in the flag then do nothing.
                    if (propertyToSave != null)
                    {
                        propertyToSave.HistoricalEnd = now;
                    }

                    // Clearing a number closes its history and adds no new record.
                    if (flagPropertyViewModel.Value != null)
                    {
                        // Create new property and attach it to the current flag.
                        flagToSave.DecimalProperties.Add(new FlagDecimalProperty
                        {
                            Id = Guid.NewGuid(),
                            ComponentPropertyDefinitionId = flagPropertyViewModel.Property.Id,
                            IsNew = true,
                            Value = flagPropertyViewModel.Value.Value,
                            FlagId = flagToSave.Id,
                            HistoricalStart = now
                        });
                    }
                }

                // Update/Add integer properties.
                foreach (var flagPropertyViewModel in FlagProperties.OfType<FlagPropertyViewModel<int?>>())
                {
                    var propertyToSave = flagToSave.IntegerProperties.FirstOrDefault(p => p.ComponentPropertyDefinitionId == flagPropertyViewModel.Property.Id && !p.HistoricalEnd.HasValue);

                    // Does the property already exist and the value hasn't changed? If this is true
                    // we don't need to add/update this property.
                    if (propertyToSave != null && propertyToSave.Value == flagPropertyViewModel.Value) continue;

                    // This is a new property, so we need to end the history of 
                    // the current property. If that property doesn't exist,
                    // in the flag then do nothing.
                    if (propertyToSave != null)
                    {
                        propertyToSave.HistoricalEnd = now;
                    }

                    if (flagPropertyViewModel.Value != null)
                    {
                        // Create new property and attach it to the current flag.
                        flagToSave.IntegerProperties.Add(new FlagIntegerProperty
                        {
                            Id = Guid.NewGuid(),
                            ComponentPropertyDefinitionId = flagPropertyViewModel.Property.Id,
                            IsNew = true,
                            Value = flagPropertyViewModel.Value.Value,
                            FlagId = flagToSave.Id,
                            HistoricalStart = now
                        });
                    }
                }

                // Update/Add date time properties.
                foreach (var flagPropertyViewModel in FlagProperties.OfType<FlagPropertyViewModel<DateTime?>>())
                {
                    var propertyToSave = flagToSave.DateTimeProperties.FirstOrDefault(p => p.ComponentPropertyDefinitionId == flagPropertyViewModel.Property.Id && !p.HistoricalEnd.HasValue);

                    if (propertyToSave != null && propertyToSave.Value == flagPropertyViewModel.Value) continue;

                    if (propertyToSave != null)
                    {
                        propertyToSave.HistoricalEnd = now;
                    }

                    if (flagPropertyViewModel.Value != null)
                    {
                        flagToSave.DateTimeProperties.Add(new FlagDateTimeProperty
                        {
                            Id = Guid.NewGuid(),
                            ComponentPropertyDefinitionId = flagPropertyViewModel.Property.Id,
                            IsNew = true,
                            Value = flagPropertyViewModel.Value.Value,
                            FlagId = flagToSave.Id,
                            HistoricalStart = now
                        });
                    }
                }

                // Update/Add string properties.
                foreach (var flagPropertyViewModel in FlagProperties.OfType<FlagPropertyViewModel<string>>())
                {
                    var propertyToSave = flagToSave.StringProperties.FirstOrDefault(p => p.ComponentPropertyDefinitionId == flagPropertyViewModel.Property.Id && !p.HistoricalEnd.HasValue);

                    // Does the property already exist and the value hasn't changed? If this is true
                    // we don't need to add/update this property.
                    if (propertyToSave != null && propertyToSave.Value == flagPropertyViewModel.Value) continue;   

                    // This is a new property, so we need to end the history of 
                    // the current property. If that property doesn't exist,
                    // in the flag then do nothing.
                    if (propertyToSave != null)
                    {
                        propertyToSave.HistoricalEnd = now;
                    }

                    // Empty strings and nulls are treated alike: a cleared text closes its history
                    // and stores nothing.
                    if (!string.IsNullOrEmpty(flagPropertyViewModel.Value))
                    {
                        // Create new property and attach it to the current flag.
                        flagToSave.StringProperties.Add(new FlagStringProperty
                        {
                            Id = Guid.NewGuid(),
                            ComponentPropertyDefinitionId = flagPropertyViewModel.Property.Id,
                            IsNew = true,
                            Value = flagPropertyViewModel.Value,
                            FlagId = flagToSave.Id,
                            HistoricalStart = now
                        });
                    }
                }
                
                
                // Check if we have a location fix and add it.
                if (_locationService.HasLocationFix)
                {
                    // Values from the location service are cast straight to decimal, with no check
                    // on their range.
                    var location = _locationService.AverageLocation;
                    flagToSave.Altitude = (decimal)location.Altitude;
                    flagToSave.Latitude = (decimal)location.Latitude;
                    flagToSave.Longitude = (decimal)location.Longitude;
                    flagToSave.GpsAccuracy = (decimal)location.Accuracy;
                }
                
                // Save flag to the database
                await _databaseProvider.GetMobileDatabase().Flags.InsertOrUpdateAsync(flagToSave);

                // If all succeeds, navigate back.
                var parameters = new Prism.Navigation.NavigationParameters();
                // The key tells the previous page whether to add this flag or replace it.
                parameters.Add((IsNew) ? "NewFlag" : "UpdatedFlag", flagToSave);

                await NavigateBack(parameters);
            }
            catch (Exception ex)
            {
                _loggingService.Error("Problem saving flag: " + ex.GetBaseException().Message, ex);
            }
        }

        #endregion Command Methods

        #region Private Methods

        /// <summary>
        /// Loads the data.
        /// </summary>
        /// <param name="flag">The flag.</param>
        private void LoadFromFlag(Flag flag)
        {
            // Clearing first makes the bound list refresh even when the same rows are set again.
            FlagProperties = null;
            var fullFlagProperties = new List<AbstractFlagPropertyViewModel>();

            // Add the core properties (SysCode, TotalValves, Obscure, Overhead, Comment.
            fullFlagProperties.Add(new FlagPropertyViewModel<string>(new ComponentDefinitionProperty { Label = FlagNameLabel }, _flag.SysCode));
            fullFlagProperties.Add(new FlagPropertyViewModel<int>(new ComponentDefinitionProperty { Label = TotalValvesLabel }, _flag.TotalValves));
            fullFlagProperties.Add(new FlagPropertyViewModel<int>(new ComponentDefinitionProperty { Label = ObscureLabel }, _flag.Obscure));
            fullFlagProperties.Add(new FlagPropertyViewModel<int>(new ComponentDefinitionProperty { Label = OverheadLabel }, _flag.Overhead));
            fullFlagProperties.Add(new FlagPropertyViewModel<string>(new ComponentDefinitionProperty { Label = CommentLabel }, _flag.Comment));
            
            // Process the properties.
            var componentProperties = _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAll();

            // Only take props that should be editable on this screen.
            var flagProperties = componentProperties.Where(p => p.IsFlagProperty).OrderBy(p => p.DisplayOrder);

            foreach (var componentDefinitionProperty in flagProperties)
            {
                // Add the editor info by type.
                if (componentDefinitionProperty.Type.ToLower() == "bool")
                {
                    var booleanProp = flag.BooleanProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == componentDefinitionProperty.Id && !b.HistoricalEnd.HasValue);

                    var code = booleanProp == null ? NotSetLabel :
                        booleanProp.Value ? trueLabel : falseLabel;


                    fullFlagProperties.Add(new FlagLookupPropertyViewModel(_flag.Id, componentDefinitionProperty, _boolValues, _boolValues.Single(v => v.Code == code), true));
                }
                else if (componentDefinitionProperty.Type.ToLower() == "guid")
                {
                    var lookupProp = flag.LookupProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == componentDefinitionProperty.Id && !b.HistoricalEnd.HasValue);

                    // Retrieve the source list.
                    var list = _databaseProvider.GetMobileDatabase()
                        .Lookups
                        .GetAll(componentDefinitionProperty.Source)?.Where(v => !v.IsDeleted).OrderByRank().ToList();

                    if (list == null || !list.Any())
                    {
                        list = _databaseProvider.GetMobileDatabase()
                            .Lookups
                            .GetAll(componentDefinitionProperty.Label)
                            ?.Where(v => !v.IsDeleted).OrderByRank().ToList();
                    }

                    if (list == null || !list.Any())
                    {
                        list = _databaseProvider.GetMobileDatabase()
                            .Lookups
                            .GetAll(componentDefinitionProperty.Name)
                            ?.Where(v => !v.IsDeleted).OrderByRank().ToList();
                    }

                    if (list == null || !list.Any())
                    {
                        list = _databaseProvider.GetMobileDatabase()
                            .Lookups
                            .GetAll(componentDefinitionProperty.Label.Replace(" ", string.Empty))
                            ?.Where(v => !v.IsDeleted).OrderByRank().ToList();
                    }

                    if (list == null || !list.Any())
                    {
                        list = _databaseProvider.GetMobileDatabase()
                            .Lookups
                            .GetAll(componentDefinitionProperty.Name.Replace(" ", string.Empty))
                            ?.Where(v => !v.IsDeleted).OrderByRank().ToList();
                    }

                    if (list == null)
                    {
                        list = new List<LookupItem>();
                    }

                    // Entries with an empty id are dropped, so only the one "not set" entry added
                    // below can hold the empty id.
                    list.RemoveAll(v => v.Id == Guid.Empty);

                    // Add 'Not Set'
                    if (list.All(v => v.Code != NotSetLabel))
                    {
                        // This entry goes first and has the default empty id, which is what the
                        // sub-type reset and the save code rely on.
                        list.Insert(0, new LookupItem { Code = NotSetLabel });
                    }

                    // Special Case of Sub-Type
                    if ((componentDefinitionProperty.Source == "ComponentType") && (string.Equals(componentDefinitionProperty.Name, "Type", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // A component type that is stored may be a child entry. In that case the
                        // Type row shows its parent and a SubType row shows the child itself.
                        if (lookupProp != null)
                        {
                            // Time for the sub-type handling.
                            var lookupTypeProp = list.FirstOrDefault(v => v.Id == lookupProp.Value);
                            // lookupTypeProp is null when the stored id is not in the list, and
                            // this line would then throw.
                            if (lookupTypeProp.ParentId != null)
                            {
                                // This changes the loaded record's value to the parent id in
                                // memory, so the Type row shows the parent. The Type row then
                                // holds a different value than the record, and saving closes that
                                // record and adds one for the parent.
                                lookupProp.Value = lookupTypeProp.ParentId.Value;

                                // Add the sub-type lookup, than.
                                var subTypeProperty = componentProperties.First(p =>
                                    string.Equals(p.Name, "SubType", StringComparison.CurrentCultureIgnoreCase));

                                // The SubType row gets the full list, children included, so its
                                // choices can be filtered by parent when it is edited.
                                fullFlagProperties.Add(new FlagLookupPropertyViewModel(_flag.Id, subTypeProperty, list, lookupTypeProp, false));
                            }
                        }

                        // Only select the top-level entries.
                        list = list.Where(v => v.ParentId == null).ToList();
                    }

                    // The flag at least must not be null and _contain_ a lookup property.
                    if (lookupProp != null && list.Any(v => v.Id == lookupProp.Value))
                    {
                        fullFlagProperties.Add(new FlagLookupPropertyViewModel(_flag.Id, componentDefinitionProperty, list, list.Single(v => v.Id == lookupProp.Value), false));
                    }
                    else
                    {
                        fullFlagProperties.Add(new FlagLookupPropertyViewModel(_flag.Id, componentDefinitionProperty, list, list.Single(v => v.Code == NotSetLabel), false));
                    }
                }
                else if (componentDefinitionProperty.Type.ToLower() == "decimal")
                {
                    var decimalProp = flag.DecimalProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == componentDefinitionProperty.Id && !b.HistoricalEnd.HasValue);

                    // A new or unset latitude or longitude is filled in from the current fix, so
                    // it gets stored as a property when the flag is saved.
                    if (decimalProp == null && componentDefinitionProperty.Label == "Latitude" && _locationService.HasLocationFix) // Special case for preemtive GPS fix, mem: latitude
                    {
                        fullFlagProperties.Add(new FlagPropertyViewModel<decimal?>(componentDefinitionProperty,
                            (decimal) _locationService.AverageLocation.Latitude));
                    }
                    else if (decimalProp == null && componentDefinitionProperty.Label == "Longitude" && _locationService.HasLocationFix) // Special case for preemtive GPS fix, mem: longitude
                    {
                        fullFlagProperties.Add(new FlagPropertyViewModel<decimal?>(componentDefinitionProperty,
                            (decimal) _locationService.AverageLocation.Longitude));
                    } else fullFlagProperties.Add(new FlagPropertyViewModel<decimal?>(componentDefinitionProperty, decimalProp?.Value));
                }
                else if (componentDefinitionProperty.Type.ToLower() == "int")
                {
                    var intProperty = flag.IntegerProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == componentDefinitionProperty.Id && !b.HistoricalEnd.HasValue);

                    fullFlagProperties.Add(new FlagPropertyViewModel<int?>(componentDefinitionProperty,intProperty?.Value));
                }
                else if (componentDefinitionProperty.Type.ToLower() == "datetime")
                {
                    // It's a date time.
                    var dateTimeProp = flag.DateTimeProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == componentDefinitionProperty.Id && !b.HistoricalEnd.HasValue);
                    fullFlagProperties.Add(new FlagPropertyViewModel<DateTime?>(componentDefinitionProperty, dateTimeProp?.Value));
                }
                else
                {
                    var stringProp = flag.StringProperties.FirstOrDefault(b => b.ComponentPropertyDefinitionId == componentDefinitionProperty.Id && !b.HistoricalEnd.HasValue);

                    // Every type not handled above, Guid[] included, is edited as text.
                    fullFlagProperties.Add(new FlagPropertyViewModel<string>(componentDefinitionProperty, stringProp?.Value));
                }
            }

            FlagProperties = fullFlagProperties;
        }
        #endregion Private Methods
    }
}
