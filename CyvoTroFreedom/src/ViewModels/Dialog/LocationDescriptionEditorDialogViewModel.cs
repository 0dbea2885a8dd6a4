/*
 * Backs a dialog that edits a structured location description either as free text or through
 * button grids for elevation, REN and SubREN relations and distances, and a uniquifier. The
 * LocationDescription model is the working value: buttons, pickers and setters change it in place
 * and then raise notifications for the derived text, toggle and label properties. Raw text is kept
 * aside only while it fails to parse. OnDialogOpened seeds the original value, change reasons and
 * carry flags from the dialog parameters, and loads REN and SubREN codes on a worker thread before
 * handing them back to the main thread. Filter text narrows those codes into observable lists
 * whose first three entries feed quick-pick buttons, and confirmed new codes are added to the list
 * and stored in the mobile database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Numeric;
using Cyvotro.Common.Ldar.LocationDescription;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Services.Dialogs;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    partial class LocationDescriptionEditorDialogViewModel : DialogViewModelBase
    {
        readonly IDialogService _dialogService;
        readonly IDatabaseProvider _databaseProvider;

        /// <summary>
        /// Options for the change-reason picker, replaced on each OnDialogOpened call after being
        /// passed through SortByRankList.
        /// </summary>
        List<ILookupItem> _changeReasons;
        ILookupItem _selectedChangeReason;
        /// <summary>
        /// Text of the description when the dialog opened; IsSaveEnabled compares the current text
        /// against it.
        /// </summary>
        string _originalValue;
        bool _canCarryEdit;
        bool _carryToNext;
        /// <summary>
        /// The true default only lasts until OnDialogOpened runs, which overwrites it with the
        /// parameter value or false.
        /// </summary>
        bool _skipChangeReason = true;
        ICommand _doneCommand;
        ICommand _cancelCommand;
        LocationDescription _locationDescription;
        /// <summary>
        /// Raw text the user typed that has not become the model; it is set back to null whenever
        /// the text parses or is empty, so in practice it holds only non-empty text that fails to
        /// parse.
        /// </summary>
        string _locationDescriptionString;
        bool _topButtonToggled;
        bool _groundButtonToggled;
        /// <summary>
        /// Starts as an empty sequence rather than null, so bindings can enumerate it before the
        /// worker in RefreshButtonValues assigns real codes.
        /// </summary>
        IEnumerable<string> _rens = Enumerable.Empty<string>();
        IEnumerable<string> _subRens = Enumerable.Empty<string>();
        /// <summary>
        /// Full REN code list, which the filter reads from. The filtered view is
        /// RensFilteredSource.
        /// </summary>
        List<string> _rensSource;
        List<string> _subRensSource;
        string _selectedRen;
        string _selectedSubRen;
        string _renFilter;
        string _subRenFilter;

        /// <summary>
        /// Bound list shown to the user; RenFilter and RensSource rebuild it by clearing and
        /// refilling it, so the collection instance never changes.
        /// </summary>
        public ObservableCollection<string> RensFilteredSource { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> SubRensFilteredSource { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Uniquifier number remembered across toggles, so turning "From" off and on again restores
        /// it. It starts at 1 and is only ever moved to a positive value by the increment command
        /// or copied from a loaded model.
        /// </summary>
        int _uniquifierFromValue = 1;

        /// <summary>
        /// Commands are built once here. Each ObservesProperty call makes the command re-query
        /// CanExecute when that property raises PropertyChanged, which is why the quick-pick and
        /// filter properties raise notifications explicitly.
        /// </summary>
        public LocationDescriptionEditorDialogViewModel(IDialogService dialogService, IDatabaseProvider databaseProvider, ILoggingService loggingService) : base(loggingService)
        {
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;

            IncrementBootsCommand = new DelegateCommand<string>(ExecuteIncrementBoots);
            IncrementLevelCommand = new DelegateCommand<string>(ExecuteIncrementLevel);

            IncrementRenFeetFromCommand = new DelegateCommand<string>(ExecuteIncrementRenFeetFrom);
            RenRelationalCommand = new DelegateCommand<string>(ExecuteRenRelational);

            IncrementSubRenFeetFromCommand = new DelegateCommand<string>(ExecuteIncrementSubRenFeetFrom);
            SubRenRelationalCommand = new DelegateCommand<string>(ExecuteSubRenRelational);

            IncrementUniquifierCommand = new DelegateCommand<string>(ExecuteIncrementUniquifier);
            UniquifierCommand = new DelegateCommand<string>(ExecuteUniquifier);

            // Each quick-pick button is enabled only while its slot holds a non-blank code;
            // RefreshRenQuickPicks raises RenQp1..3 so these re-evaluate.
            RenQp1Command = new DelegateCommand(() => ExecuteRenQp(1), () => !String.IsNullOrWhiteSpace(RenQp1)).ObservesProperty(() => RenQp1);
            RenQp2Command = new DelegateCommand(() => ExecuteRenQp(2), () => !String.IsNullOrWhiteSpace(RenQp2)).ObservesProperty(() => RenQp2);
            RenQp3Command = new DelegateCommand(() => ExecuteRenQp(3), () => !String.IsNullOrWhiteSpace(RenQp3)).ObservesProperty(() => RenQp3);
            // Creating a new REN is enabled only when the filter text passes
            // ValidateNewRenOrSubRen, for example "AB1" but not "AB 1".
            NewRenCommand = new DelegateCommand(ExecuteNewRen, () => ValidateNewRenOrSubRen(RenFilter)).ObservesProperty(() => RenFilter);

            SubRenQp1Command = new DelegateCommand(() => ExecuteSubRenQp(1), () => !String.IsNullOrWhiteSpace(SubRenQp1)).ObservesProperty(() => SubRenQp1);
            SubRenQp2Command = new DelegateCommand(() => ExecuteSubRenQp(2), () => !String.IsNullOrWhiteSpace(SubRenQp2)).ObservesProperty(() => SubRenQp2);
            SubRenQp3Command = new DelegateCommand(() => ExecuteSubRenQp(3), () => !String.IsNullOrWhiteSpace(SubRenQp3)).ObservesProperty(() => SubRenQp3);
            NewSubRenCommand = new DelegateCommand(ExecuteNewSubRen, () => ValidateNewRenOrSubRen(SubRenFilter)).ObservesProperty(() => SubRenFilter);

            // The command parameter is the text being saved, so IsSaveEnabled receives it
            // directly. The observed properties are those that IsSaveEnabled reads or that change
            // that text.
            DoneCommand = new DelegateCommand<string>(ExecuteSaveCommand, IsSaveEnabled).ObservesProperty(() => OriginalValue).ObservesProperty(() => SkipChangeReason).ObservesProperty(() => SelectedChangeReason).ObservesProperty(() => LocationDescription);
            // Closing with null signals cancellation; ExecuteSaveCommand is the only path that
            // returns a package.
            CancelCommand = new DelegateCommand<string>(loc => Close(null));

            // Runs after every property change on this view model, pruning the pending raw text
            // (see OnPropertyChanged).
            PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// The saved description is the command parameter string, not a fresh ToString of the
        /// model, so whatever text the view binds as the parameter is what the caller receives.
        /// </summary>
        void ExecuteSaveCommand(string loc)
        {
            Close(new EditLocationDescriptionPropertyPackage
            {
                LocationDescription = loc,
                CarryEdit = CarryToNext,
                CanCarryEdit = CanCarryEdit,
                SelectedChangeReason = SelectedChangeReason
            });
        }

        /// <summary>
        /// Enabled only when the text differs from the original and a change reason is either not
        /// required or selected. For example, original "A" with loc "A" is disabled, and loc "B"
        /// with SkipChangeReason false and no reason selected is also disabled.
        /// </summary>
        bool IsSaveEnabled(string loc) => !string.Equals(loc, OriginalValue) && (SkipChangeReason || SelectedChangeReason != null);

        /// <summary>
        /// Reads every setting from the dialog parameters and falls back to defaults for missing
        /// keys. Then it starts a background load of the REN and SubREN code lists, so those lists
        /// arrive after the dialog is already shown.
        /// </summary>
        public override void OnDialogOpened(IDialogParameters parameters)
        {

            // Routing the original text through LocationDescriptionString lets the setter parse it
            // into the model. Without the key, the text is cleared and OriginalValue keeps
            // whatever it held before.
            if (parameters.ContainsKey("LocationDescription"))
            {
                OriginalValue = parameters.GetValue<string>("LocationDescription");
                LocationDescriptionString = OriginalValue;
            }
            else
            {
                LocationDescriptionString = null;
            }

            SkipChangeReason = parameters.GetSafeValue("SkipChangeReason", false);

            CanCarryEdit = parameters.GetSafeValue("CanCarryEdit", false);

            // Carry defaults to true, while CanCarryEdit defaults to false; the caller gets both
            // back on save.
            CarryToNext = parameters.GetSafeValue("CarryEdit", true);

            ChangeReasons = parameters.GetSafeValue<List<ILookupItem>>("ChangeReasons", null).SortByRankList();
            SelectedChangeReason = parameters.GetSafeValue<ILookupItem>("SelectedChangeReason", null);

            // Database access runs off the UI thread, while each list assignment is posted back
            // with BeginInvokeOnMainThread because the setters modify UI-bound observable
            // collections.
            Task.Run(() =>
            {
                // Each list has its own try block, so a failure loading RENs still lets SubRENs
                // load. A failure yields an empty list rather than null.
                try
                {
                    var rens = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.ReferenceEquipmentNumber);
                    if (rens == null || !rens.Any())
                    {
                        MainThread.BeginInvokeOnMainThread(() => RensSource = new List<string>());
                    }
                    else
                    {
                        // Drops entries with a null code and the "<None>" placeholder, compared
                        // case-insensitively, so only real codes reach the picker.
                        var filteredRens = rens.Where(l => l?.Code != null && !"<None>".Equals(l.Code, StringComparison.CurrentCultureIgnoreCase)).ToList();
                        MainThread.BeginInvokeOnMainThread(() => RensSource = !filteredRens.Any() ? new List<string>() : filteredRens.Select(l => l.Code).ToList());
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting Rens", ex);
                    MainThread.BeginInvokeOnMainThread(() => RensSource = new List<string>());
                }
                try
                {
                    var subRens = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.SubRen);
                    if (subRens == null || !subRens.Any())
                    {
                        MainThread.BeginInvokeOnMainThread(() => SubRensSource = new List<string>());
                    }
                    else
                    {
                        var filteredSubRens = subRens.Where(l => l?.Code != null && !"<None>".Equals(l.Code, StringComparison.CurrentCultureIgnoreCase)).ToList();
                        MainThread.BeginInvokeOnMainThread(() => SubRensSource = !filteredSubRens.Any() ? new List<string>() : filteredSubRens.Select(l => l.Code).ToList());
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting SubRens", ex);
                    MainThread.BeginInvokeOnMainThread(() => SubRensSource = new List<string>());
                }
            });
        }

        public List<ILookupItem> ChangeReasons
        {
            get => _changeReasons;
            set => SetProperty(ref _changeReasons, value);
        }

        public ILookupItem SelectedChangeReason
        {
            get => _selectedChangeReason;
            set => SetProperty(ref _selectedChangeReason, value);
        }

        public string OriginalValue
        {
            get => _originalValue;
            set => SetProperty(ref _originalValue, value);
        }

        public bool SkipChangeReason
        {
            get => _skipChangeReason;
            set => SetProperty(ref _skipChangeReason, value);
        }

        public bool CanCarryEdit
        {
            get => _canCarryEdit;
            set => SetProperty(ref _canCarryEdit, value);
        }

        public bool CarryToNext
        {
            get => _carryToNext;
            set => SetProperty(ref _carryToNext, value);
        }

        public IEnumerable<string> Rens
        {
            get => _rens;
            set => SetProperty(ref _rens, value);
        }

        public IEnumerable<string> SubRens
        {
            get => _subRens;
            set => SetProperty(ref _subRens, value);
        }

        public ICommand DoneCommand
        {
            get => _doneCommand;
            set => SetProperty(ref _doneCommand, value);
        }

        public ICommand CancelCommand
        {
            get => _cancelCommand;
            set => SetProperty(ref _cancelCommand, value);
        }

        /// <summary>
        /// After any change, pending raw text is discarded when it is empty or now parses. Only
        /// text that fails to parse stays visible in place of the model's own string; for example,
        /// after "abc" fails to parse, "abc" stays until some later notification finds it parseable
        /// or it is replaced.
        /// </summary>
        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(_locationDescriptionString) || LocationDescriptionParser.TryParse(_locationDescriptionString, out _))
                _locationDescriptionString = null;
        }

        /// <summary>
        /// Assigning a model resets everything derived from it: the pending text is dropped,
        /// toggles and labels are recomputed, the REN and SubREN selections are synced from the
        /// model, and a From number on the uniquifier becomes the remembered value.
        /// </summary>
        public LocationDescription LocationDescription
        {
            get => _locationDescription;
            set
            {
                SetProperty(ref _locationDescription, value);
                _locationDescriptionString = null;
                RaisePropertyChanged(nameof(LocationDescriptionString));
                RefreshButtonValues();
                // These go through the selection setters, which write the value back into the
                // model. So for a non-null model without a Ren or SubRen, an empty
                // ReferenceEquipment with a null Value is created.
                SelectedRen = value?.Ren?.Value;
                SelectedSubRen = value?.SubRen?.Value;
                if (value?.Uniquifier?.From != null)
                    _uniquifierFromValue = value.Uniquifier.From.Value;
            }
        }

        /// <summary>
        /// Shows the pending unparsed text if there is any, otherwise the model rendered with
        /// ToString. With no model it can only show the pending text or null.
        /// </summary>
        public string LocationDescriptionString
        {
            get
            {
                if (LocationDescription == null) return _locationDescriptionString;
                return _locationDescriptionString ?? LocationDescription?.ToString();
            }
            set
            {
                // The first branch replaces the model when the trimmed text is not already the
                // model's rendering and parses. For example, typing a valid description that
                // differs from the current one swaps in the parsed model through the
                // LocationDescription setter.
                if (!string.Equals(LocationDescription?.ToString(), value?.Trim()) && LocationDescriptionParser.TryParse(value, out var parsed))
                {
                    LocationDescription = parsed;
                }
                else if (string.Equals(LocationDescription?.ToString(), value))
                {
                    // The text matches the model exactly, so any pending raw text is dropped and
                    // the getter falls back to the model's rendering.
                    if (_locationDescriptionString != null) SetProperty(ref _locationDescriptionString, null);
                }
                else if (!string.Equals(_locationDescriptionString, value) && value != "")
                {
                    // Unparseable, non-empty text is kept as pending text so the user's input is
                    // not lost; an unchanged value is skipped to avoid a redundant notification.
                    SetProperty(ref _locationDescriptionString, value);
                }

                // Empty or whitespace text clears the description to a new empty model. The ""
                // stored afterwards is then dropped to null by OnPropertyChanged, because it is
                // empty.
                if (string.IsNullOrEmpty(value?.Trim()) && _locationDescriptionString != "")
                {
                    LocationDescription = new LocationDescription();
                    SetProperty(ref _locationDescriptionString, "");
                }
            }
        }

        /// <summary>
        /// Recomputes everything the buttons show from the current model. It is called from the
        /// LocationDescription setter, so any model replacement refreshes all three sections.
        /// </summary>
        void RefreshButtonValues()
        {
            TopButtonToggled = LocationDescription?.ElevationCode?.Level == Cyvotro.Common.Ldar.LocationDescription.Level.Top;
            // Ground shows as toggled only when the level equals Ground and is also not the value
            // cast from 0.
            GroundButtonToggled = LocationDescription?.ElevationCode?.Level != (Cyvotro.Common.Ldar.LocationDescription.Level)0 &&
                                  LocationDescription?.ElevationCode?.Level == Cyvotro.Common.Ldar.LocationDescription.Level.Ground;

            // These assignments re-enter the Level and Boots setters, which can create an
            // ElevationCode on a non-null model and raise the text notification again.
            Level = LocationDescription?.ElevationCode?.Level.ToString();
            Boots = LocationDescription?.ElevationCode?.FeetAboveBoots.ToString();
            RefreshRen();
            RefreshSubRen();
            RefreshUniquifier();

            // Reloads the REN and SubREN codes into Rens and SubRens on a worker thread, using the
            // same filtering as OnDialogOpened. Rens and SubRens are assigned from this thread
            // directly, and the non-empty case stores a deferred Select query that is evaluated
            // whenever it is enumerated.
            Task.Run(() =>
            {
                try
                {
                    var rens = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.ReferenceEquipmentNumber);
                    if (rens == null || !rens.Any())
                    {
                        Rens = Enumerable.Empty<string>();
                    }
                    else
                    {
                        var filteredRens = rens.Where(l => l?.Code != null && !"<None>".Equals(l.Code, StringComparison.CurrentCultureIgnoreCase)).ToList();
                        Rens = !filteredRens.Any() ? Enumerable.Empty<string>() : filteredRens.Select(l => l.Code);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting Rens", ex);
                    Rens = Enumerable.Empty<string>();
                }
                try
                {
                    var subRens = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.SubRen);
                    if (subRens == null || !subRens.Any())
                    {
                        SubRens = Enumerable.Empty<string>();
                    }
                    else
                    {
                        var filteredSubRens = subRens.Where(l => l?.Code != null && !"<None>".Equals(l.Code, StringComparison.CurrentCultureIgnoreCase)).ToList();
                        SubRens = !filteredSubRens.Any() ? Enumerable.Empty<string>() : filteredSubRens.Select(l => l.Code);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error getting SubRens", ex);
                    SubRens = Enumerable.Empty<string>();
                }
            });
        }

        /// <summary>
        /// Opens a text-entry dialog seeded with the current text and allowing empty input. A
        /// result without a package, for example a dismissed dialog, leaves everything unchanged;
        /// otherwise the text goes through the LocationDescriptionString setter, so parsing,
        /// pending text and clearing all apply.
        /// </summary>
        public async Task EditText()
        {
            // Edit the text.
            var result = await _dialogService.ShowDialogAsync("TextEntryDialog", new DialogParameters { { TextEntryDialogPackage.Key, new TextEntryDialogPackage { Title = AppResources.LocationDescription, Text = LocationDescriptionString, AllowEmptyText = true } } });
            var package = result?.Parameters?.GetValue<TextEntryDialogPackage>(TextEntryDialogPackage.Key);
            if (package == null) return;
            LocationDescriptionString = package.Text;
        }

        #region Elevation

        public DelegateCommand<string> IncrementBootsCommand { get; }
        public DelegateCommand<string> IncrementLevelCommand { get; }

        /// <summary>
        /// The elevation height as text. Reading it never creates anything, but writing it can
        /// create the model and its ElevationCode.
        /// </summary>
        public string Boots
        {
            get => LocationDescription?.ElevationCode?.FeetAboveBoots.ToString();
            set
            {
                // Blank input with no model is ignored, so clearing an empty field does not create
                // a description.
                if (LocationDescription == null && string.IsNullOrWhiteSpace(value))
                    return;
                if (LocationDescription == null) LocationDescription = new LocationDescription();
                if (LocationDescription.ElevationCode == null) LocationDescription.ElevationCode = new ElevationCode();
                // Only integer text is stored; for "abc" nothing changes, but the notifications
                // below still fire, so the field redisplays the model's value.
                if (int.TryParse(value, out _))
                    LocationDescription.ElevationCode.FeetAboveBoots = int.Parse(value);
                RaisePropertyChanged(nameof(Boots));
                RaisePropertyChanged(nameof(LocationDescriptionString));
            }
        }

        /// <summary>
        /// Writing parses the text with Level.Parse into the model's ElevationCode, creating the
        /// model and code first unless the value is blank with no model.
        /// </summary>
        public string Level
        {
            get => LocationDescription?.ElevationCode?.Level.ToString();
            set
            {
                if (LocationDescription == null && string.IsNullOrWhiteSpace(value))
                    return;
                if (LocationDescription == null) LocationDescription = new LocationDescription();
                if (LocationDescription.ElevationCode == null) LocationDescription.ElevationCode = new ElevationCode();
                LocationDescription.ElevationCode.Level = Cyvotro.Common.Ldar.LocationDescription.Level.Parse(value);
                RaisePropertyChanged(nameof(Level));
                RaisePropertyChanged(nameof(LocationDescriptionString));
            }
        }

        /// <summary>
        /// Adds the signed step to the current height, treating a missing height as 0, and writes
        /// through the Boots setter. For example, 5 with "-1" gives "4"; no lower bound is applied,
        /// so 0 with "-1" gives -1.
        /// </summary>
        void ExecuteIncrementBoots(string incrementValue)
        {
            var amt = int.Parse(incrementValue); // Will come through as a string. Remember we can set the button param to be an int type and pass in the parameter value, 
                                                 // but 1 is convenient to treat it all as the same kind of object when we are mixing & matching between Ren/SubRen/Elevation time buttons.
            Boots = ((LocationDescription?.ElevationCode?.FeetAboveBoots ?? 0) + amt).ToString();
            RaisePropertyChanged(nameof(Boots));
            RaisePropertyChanged(nameof(LocationDescriptionString));
        }

        public bool TopButtonToggled
        {
            get => _topButtonToggled;
            set => SetProperty(ref _topButtonToggled, value);
        }

        public bool GroundButtonToggled
        {
            get => _groundButtonToggled;
            set => SetProperty(ref _groundButtonToggled, value);
        }

        /// <summary>
        /// Takes either "Top" or "Ground", which set that level directly, or a signed integer step
        /// added to the current level. The model and ElevationCode are created first if missing.
        /// </summary>
        void ExecuteIncrementLevel(string incrementValue)
        {
            if (LocationDescription == null)
                LocationDescription = new LocationDescription();
            if (LocationDescription.ElevationCode == null)
                LocationDescription.ElevationCode = new ElevationCode();

            // The button parameter is compared with nameof of the Level members, so the view must
            // pass exactly "Top" or "Ground" for these branches.
            if (incrementValue == nameof(Cyvotro.Common.Ldar.LocationDescription.Level.Top))
            {
                LocationDescription.ElevationCode.Level = Cyvotro.Common.Ldar.LocationDescription.Level.Top;
                TopButtonToggled = true;
                GroundButtonToggled = false;
            }
            else if (incrementValue == nameof(Cyvotro.Common.Ldar.LocationDescription.Level.Ground))
            {
                LocationDescription.ElevationCode.Level = Cyvotro.Common.Ldar.LocationDescription.Level.Ground;
                TopButtonToggled = false;
                GroundButtonToggled = true;
            }
            else
            {
                var amt = int.Parse(incrementValue); // Will come through as a string. Remember we can set the button param to be an int type and pass in the parameter value, 
                                                     // but 1 is convenient to treat it all as the same kind of object when we are mixing & matching between Ren/SubRen/Elevation time buttons.
                LocationDescription.ElevationCode.Level = LocationDescription.ElevationCode.Level + amt;
                // After a numeric step the toggles are recomputed, because stepping can land on or
                // move off Top or Ground.
                TopButtonToggled = LocationDescription.ElevationCode.Level == Cyvotro.Common.Ldar.LocationDescription.Level.Top;
                GroundButtonToggled = LocationDescription.ElevationCode.Level == Cyvotro.Common.Ldar.LocationDescription.Level.Ground;
            }

            RaisePropertyChanged(nameof(Level));
            RaisePropertyChanged(nameof(LocationDescriptionString));
        }

        #endregion

        #region REN

        /// <summary>
        /// Distance from the reference equipment as text; the getter shows "" when none is set,
        /// including when the model, Ren or Relational is missing.
        /// </summary>
        public string RenFeetFrom
        {
            get => LocationDescription?.Ren?.Relational?.FeetFrom?.ToString() ?? string.Empty;
            set
            {
                // Non-blank text that is not an integer is rejected outright, with no
                // notification, so the model keeps its value.
                if (!string.IsNullOrWhiteSpace(value) && !int.TryParse(value, out _))
                    return;
                if (LocationDescription == null && string.IsNullOrWhiteSpace(value))
                    return;
                if (LocationDescription == null)
                    LocationDescription = new LocationDescription();
                if (LocationDescription.Ren == null)
                    LocationDescription.Ren = new ReferenceEquipment();
                if (LocationDescription.Ren.Relational == null)
                    LocationDescription.Ren.Relational = new Relational();
                if (String.IsNullOrWhiteSpace(value))
                {
                    LocationDescription.Ren.Relational.FeetFrom = null;
                }
                else
                {
                    int? feetFrom = int.Parse(value);
                    // Zero or negative distances are stored as null, so "0" or "-3" clears the
                    // distance and the field then shows "".
                    if (feetFrom <= 0) feetFrom = null;
                    LocationDescription.Ren.Relational.FeetFrom = feetFrom;
                }
                RaisePropertyChanged(nameof(RenFeetFrom));
                RaisePropertyChanged(nameof(LocationDescriptionString));
            }
        }
        public DelegateCommand<string> IncrementRenFeetFromCommand { get; }
        public DelegateCommand<string> RenRelationalCommand { get; }

        /// <summary>
        /// Adds the step to the current distance, treating none as 0, and goes through the
        /// RenFeetFrom setter. For example, 3 with "-3" gives 0, which is stored as null.
        /// </summary>
        void ExecuteIncrementRenFeetFrom(string incrementValue)
        {
            RenFeetFrom = ((LocationDescription?.Ren?.Relational?.FeetFrom ?? 0) + int.Parse(incrementValue)).ToString();
        }

        /// <summary>
        /// Works out the relation the pressed button stands for, given the current relation and
        /// side state, and clears it if it is already the current relation. Pressing the same
        /// button twice toggles it off.
        /// </summary>
        void ExecuteRenRelational(string buttonIdentifier)
        {
            if (LocationDescription == null)
                LocationDescription = new LocationDescription();
            if (LocationDescription.Ren == null)
                LocationDescription.Ren = new ReferenceEquipment();
            if (LocationDescription.Ren.Relational == null)
                LocationDescription.Ren.Relational = new Relational();

            var sideState = RenSideToggled;
            var relation = FigureOutRelation(LocationDescription.Ren.Relational.Relation, sideState, buttonIdentifier);

            // For example, with N current, "Side" maps to NSD, which differs, so NSD is set. With
            // NSD current, "N" in side state also gives NSD, which matches, so the relation is
            // cleared.
            LocationDescription.Ren.Relational.Relation = LocationDescription.Ren.Relational.Relation == relation ? (Relation?)null : relation;
            RaisePropertyChanged(nameof(LocationDescriptionString));
            RefreshRen();
        }

        /// <summary>
        /// Swaps each compass relation with its side variant in both directions, so "Side" flips
        /// between the two. Above and Below map to themselves, so pressing "Side" while Above is
        /// current yields Above, and the relational handler then clears it.
        /// </summary>
        static readonly Dictionary<Relation, Relation> SideMap = new Dictionary<Relation, Relation>
        {
            { Relation.N, Relation.NSD },
            { Relation.S, Relation.SSD },
            { Relation.E, Relation.ESD },
            { Relation.W, Relation.WSD },
            { Relation.NE, Relation.NESD },
            { Relation.NW, Relation.NWSD },
            { Relation.SE, Relation.SESD },
            { Relation.SW, Relation.SWSD },
            { Relation.NSD, Relation.N },
            { Relation.SSD, Relation.S },
            { Relation.ESD, Relation.E },
            { Relation.WSD, Relation.W },
            { Relation.NESD, Relation.NE },
            { Relation.NWSD, Relation.NW },
            { Relation.SESD, Relation.SE },
            { Relation.SWSD, Relation.SW },
            { Relation.Above, Relation.Above },
            { Relation.Below, Relation.Below } // Ignore below/above for side values for now (probably a better way to do this)
        };

        /// <summary>
        /// Maps a button identifier to a relation. "Side" with no current relation starts at NSD;
        /// compass buttons pick the side variant when side state is on. A current relation missing
        /// from SideMap makes the "Side" lookup throw, and an unknown identifier breaks into an
        /// attached debugger and throws.
        /// </summary>
        static Relation FigureOutRelation(Relation? currentRelation, bool sideState, string buttonIdentifier)
        {
            switch (buttonIdentifier)
            {
                case "Side": return currentRelation == null ? Relation.NSD : SideMap[currentRelation.Value];
                case "Above": return Relation.Above;
                case "Below": return Relation.Below;
                case "N": return sideState ? Relation.NSD : Relation.N;
                case "S": return sideState ? Relation.SSD : Relation.S;
                case "E": return sideState ? Relation.ESD : Relation.E;
                case "W": return sideState ? Relation.WSD : Relation.W;
                case "NW": return sideState ? Relation.NWSD : Relation.NW;
                case "NE": return sideState ? Relation.NESD : Relation.NE;
                case "SE": return sideState ? Relation.SESD : Relation.SE;
                case "SW": return sideState ? Relation.SWSD : Relation.SW;
                default: System.Diagnostics.Debugger.Break(); throw new Exception("What button is this?");
            }
        }

        /// <summary>
        /// Returns false when there is no model. Otherwise it creates an empty Ren and Relational
        /// if missing, so reading any toggle property can add these to the model, and then reports
        /// whether the current relation is any of the given ones.
        /// </summary>
        bool IsRenRelational(params Relation[] relations)
        {
            if (LocationDescription == null)
                return false;
            if (LocationDescription.Ren == null)
                LocationDescription.Ren = new ReferenceEquipment();
            if (LocationDescription.Ren.Relational == null)
                LocationDescription.Ren.Relational = new Relational();
            return relations.Any(r => r == LocationDescription.Ren.Relational.Relation);
        }

        /// <summary>
        /// Each compass toggle is lit for both the plain and the side variant, so the same button
        /// shows as selected in either mode.
        /// </summary>
        public bool RenNwToggled => IsRenRelational(Relation.NW, Relation.NWSD);
        public bool RenNToggled => IsRenRelational(Relation.N, Relation.NSD);
        public bool RenNeToggled => IsRenRelational(Relation.NE, Relation.NESD);
        public bool RenWToggled => IsRenRelational(Relation.W, Relation.WSD);
        public bool RenEToggled => IsRenRelational(Relation.E, Relation.ESD);
        public bool RenSwToggled => IsRenRelational(Relation.SW, Relation.SWSD);
        public bool RenSToggled => IsRenRelational(Relation.S, Relation.SSD);
        public bool RenSeToggled => IsRenRelational(Relation.SE, Relation.SESD);
        public bool RenAboveToggled => IsRenRelational(Relation.Above);
        public bool RenBelowToggled => IsRenRelational(Relation.Below);
        /// <summary>
        /// Side state is on whenever the current relation is any of the eight side variants; the
        /// button labels and FigureOutRelation both depend on it.
        /// </summary>
        public bool RenSideToggled => IsRenRelational(Relation.NWSD, Relation.NSD, Relation.NESD, Relation.WSD, Relation.ESD, Relation.SWSD, Relation.SSD, Relation.SESD);

        public string RenNwLabel => RenSideToggled ? "NWSD" : "NW";
        public string RenNLabel => RenSideToggled ? "NSD" : "N";
        public string RenNeLabel => RenSideToggled ? "NESD" : "NE";
        public string RenWLabel => RenSideToggled ? "WSD" : "W";
        public string RenELabel => RenSideToggled ? "ESD" : "E";
        public string RenSwLabel => RenSideToggled ? "SWSD" : "SW";
        public string RenSLabel => RenSideToggled ? "SSD" : "S";
        public string RenSeLabel => RenSideToggled ? "SESD" : "SE";

        /// <summary>
        /// The toggle and label properties are computed, not stored, so the view only updates when
        /// their names are raised here after a relation change.
        /// </summary>
        void RefreshRen()
        {
            RaisePropertyChanged(nameof(RenFeetFrom));
            RaisePropertyChanged(nameof(RenNwToggled));
            RaisePropertyChanged(nameof(RenNToggled));
            RaisePropertyChanged(nameof(RenNeToggled));
            RaisePropertyChanged(nameof(RenWToggled));
            RaisePropertyChanged(nameof(RenEToggled));
            RaisePropertyChanged(nameof(RenSwToggled));
            RaisePropertyChanged(nameof(RenSToggled));
            RaisePropertyChanged(nameof(RenSeToggled));
            RaisePropertyChanged(nameof(RenAboveToggled));
            RaisePropertyChanged(nameof(RenBelowToggled));
            RaisePropertyChanged(nameof(RenSideToggled));
            RaisePropertyChanged(nameof(RenNwLabel));
            RaisePropertyChanged(nameof(RenNLabel));
            RaisePropertyChanged(nameof(RenNeLabel));
            RaisePropertyChanged(nameof(RenWLabel));
            RaisePropertyChanged(nameof(RenELabel));
            RaisePropertyChanged(nameof(RenSwLabel));
            RaisePropertyChanged(nameof(RenSLabel));
            RaisePropertyChanged(nameof(RenSeLabel));
        }

        /// <summary>
        /// Replacing the full list refills the filtered collection with every code, ignoring any
        /// current RenFilter, and refreshes the quick picks. The previous selection is kept only if
        /// it is still in the new list; otherwise SelectedRen becomes null, which also clears the
        /// model's Ren value.
        /// </summary>
        public List<string> RensSource
        {
            get => _rensSource;
            set
            {
                // Any exception in these steps is swallowed, leaving earlier steps applied and
                // later ones skipped.
                try
                {
                    SetProperty(ref _rensSource, value);
                    var tempRen = SelectedRen;
                    RensFilteredSource.Clear();
                    RensFilteredSource.AddRange(value);
                    RefreshRenQuickPicks();
                    SelectedRen = _rensSource.FirstOrDefault(s => string.Equals(s, tempRen));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The selection is written into the model before the field, and the text notification is
        /// raised so the displayed description follows the picker. Blank input with no model is
        /// ignored.
        /// </summary>
        public string SelectedRen
        {
            get => _selectedRen;
            set
            {
                if (LocationDescription == null && string.IsNullOrWhiteSpace(value)) return;
                if (LocationDescription == null) LocationDescription = new LocationDescription();
                if (LocationDescription.Ren == null) LocationDescription.Ren = new ReferenceEquipment();
                LocationDescription.Ren.Value = value;
                RaisePropertyChanged(nameof(LocationDescriptionString));
                SetProperty(ref _selectedRen, value);
            }
        }

        /// <summary>
        /// Blank filter text restores the full list; otherwise the list is narrowed to matching
        /// codes. In both cases the current selection is re-applied if it is still visible, and the
        /// quick picks are refreshed.
        /// </summary>
        public string RenFilter
        {
            get => _renFilter;
            set
            {
                SetProperty(ref _renFilter, value);

                if (string.IsNullOrWhiteSpace(value))
                {
                    var temp = SelectedRen;
                    RensFilteredSource.Clear();
                    if (RensSource != null)
                        RensFilteredSource.AddRange(RensSource);
                    if (RensFilteredSource.Contains(temp))
                        SelectedRen = temp;
                }
                else
                {
                    // Non-blank filtering needs RensSource to be loaded, since it is read without
                    // a null check here.
                    var startsWith = RensSource.Where(s => s.StartsWith(value, StringComparison.CurrentCultureIgnoreCase));
                    var contains = RensSource.Where(s => CultureInfo.CurrentCulture.CompareInfo.IndexOf(s, value, CompareOptions.IgnoreCase) >= 0);
                    // Prefix matches come first, then other codes containing the text, each code
                    // once and each group in source order. For example, ["AB1","XAB","AB2"]
                    // filtered by "ab" gives ["AB1","AB2","XAB"].
                    var result = startsWith.Union(contains).Distinct();
                    var temp = SelectedRen;
                    RensFilteredSource.Clear();
                    RensFilteredSource.AddRange(result);
                    if (RensFilteredSource.Contains(temp))
                        SelectedRen = temp;
                }

                RefreshRenQuickPicks();
            }
        }

        /// <summary>
        /// The quick picks are the first three filtered entries, with null in any slot beyond the
        /// list's length; raising the names re-queries the quick-pick commands so empty slots are
        /// disabled.
        /// </summary>
        void RefreshRenQuickPicks()
        {
            RenQp1 = RensFilteredSource.ElementAtOrDefault(0);
            RenQp2 = RensFilteredSource.ElementAtOrDefault(1);
            RenQp3 = RensFilteredSource.ElementAtOrDefault(2);
            RaisePropertyChanged(nameof(RenQp1));
            RaisePropertyChanged(nameof(RenQp2));
            RaisePropertyChanged(nameof(RenQp3));
        }

        public DelegateCommand NewRenCommand { get; }
        public DelegateCommand RenQp1Command { get; }
        public DelegateCommand RenQp2Command { get; }
        public DelegateCommand RenQp3Command { get; }
        public string RenQp1 { get; private set; }
        public string RenQp2 { get; private set; }
        public string RenQp3 { get; private set; }

        /// <summary>
        /// Copies the chosen quick pick into SelectedRen, which also writes it into the model.
        /// </summary>
        void ExecuteRenQp(int qpNum) // Quick Pick
        {
            switch (qpNum)
            {
                case 1:
                    SelectedRen = RenQp1;
                    break;
                case 2:
                    SelectedRen = RenQp2;
                    break;
                case 3:
                    SelectedRen = RenQp3;
                    break;
                default: return;
            }
        }

        /// <summary>
        /// A new code must be non-blank after trimming, contain no space and be at most 128
        /// characters. For example, " AB1 " passes, while "AB 1" fails.
        /// </summary>
        static bool ValidateNewRenOrSubRen(string s)
        {
            s = s?.Trim();
            if (string.IsNullOrWhiteSpace(s) || s.Length < 1 || s.Contains(' ') || s.Length > 128) return false;
            return true;
        }

        /// <summary>
        /// Asks for confirmation and proceeds on any result other than Cancel. The work is posted
        /// to the main thread because it changes UI-bound collections.
        /// </summary>
        void ExecuteNewRen()
        {
            _dialogService.ShowOkCancel("Create new REN?", String.Format(AppResources.AreYouSureCreateREN, RenFilter), result =>
            {
                if (result == CyvoTro.Freedom.Extensions.DialogResult.Cancel) return;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The code is added trimmed and without a duplicate check. The
                    // list is then re-sorted case-insensitively and reassigned, so the filtered
                    // list and the quick picks are rebuilt.
                    RenFilter = RenFilter.Trim();
                    RensSource.Add(RenFilter);
                    RensSource = RensSource.OrderBy(s => s.ToLower()).ToList();
                    // Each wait blocks the main thread for 200 ms, about 600 ms across the whole
                    // sequence.
                    Task.Delay(200).Wait();
                    // Reassigning the same filter re-runs the setter body, because the filtering
                    // code runs whether or not SetProperty reports a change, so the re-sorted list
                    // is filtered again.
                    RenFilter = RenFilter;
                    Task.Delay(200).Wait();
                    SelectedRen = RenFilter;
                    Task.Delay(200).Wait();
                    // The database insert happens last, after the code is already in the in-memory
                    // list and selected.
                    OnNewRen(RenFilter);
                });
            });
        }

        /// <summary>
        /// Stores the new code as a lookup item of the REN picklist type with a fresh id, code,
        /// description and system code all set to the entered text, rank 0 and marked new.
        /// </summary>
        void OnNewRen(string newRen)
        {
            _databaseProvider.GetMobileDatabase().Lookups.Insert(new LookupItem
            {
                Id = Guid.NewGuid(),
                Code = newRen,
                Description = newRen,
                IsDeleted = false,
                IsNew = true,
                ParentId = null,
                Rank = 0,
                SysCode = newRen,
                Type = KnownPicklist.ReferenceEquipmentNumber.Source
            });
        }

        #endregion

        #region SubREN

        /// <summary>
        /// Same rules as RenFeetFrom applied to the SubREN. The two early checks run in the
        /// opposite order, which gives the same result.
        /// </summary>
        public string SubRenFeetFrom
        {
            get => LocationDescription?.SubRen?.Relational?.FeetFrom?.ToString() ?? string.Empty;
            set
            {
                if (LocationDescription == null && string.IsNullOrWhiteSpace(value)) return;
                if (!string.IsNullOrWhiteSpace(value) && !int.TryParse(value, out _)) return;

                if (LocationDescription == null) LocationDescription = new LocationDescription();
                if (LocationDescription.SubRen == null) LocationDescription.SubRen = new ReferenceEquipment();
                if (LocationDescription.SubRen.Relational == null)
                    LocationDescription.SubRen.Relational = new Relational();
                if (String.IsNullOrWhiteSpace(value))
                {
                    LocationDescription.SubRen.Relational.FeetFrom = null;
                }
                else
                {
                    int? feetFrom = int.Parse(value);
                    // Zero or negative distances are stored as null, so the field then shows "".
                    if (feetFrom <= 0) feetFrom = null;
                    LocationDescription.SubRen.Relational.FeetFrom = feetFrom;
                }
                RaisePropertyChanged(nameof(SubRenFeetFrom));
                RaisePropertyChanged(nameof(LocationDescriptionString));
            }
        }
        public DelegateCommand<string> IncrementSubRenFeetFromCommand { get; }
        public DelegateCommand<string> SubRenRelationalCommand { get; }

        /// <summary>
        /// Adds the step to the current SubREN distance, treating none as 0, and the setter turns
        /// results of 0 or less into null.
        /// </summary>
        void ExecuteIncrementSubRenFeetFrom(string incrementValue)
        {
            SubRenFeetFrom = ((LocationDescription?.SubRen?.Relational?.FeetFrom ?? 0) + int.Parse(incrementValue))
                .ToString();
        }

        /// <summary>
        /// Same toggle logic as the REN handler, using the SubREN relation and SubREN side state;
        /// pressing the button for the current relation clears it.
        /// </summary>
        void ExecuteSubRenRelational(string buttonIdentifier)
        {
            if (LocationDescription == null)
                LocationDescription = new LocationDescription();
            if (LocationDescription.SubRen == null)
                LocationDescription.SubRen = new ReferenceEquipment();
            if (LocationDescription.SubRen.Relational == null)
                LocationDescription.SubRen.Relational = new Relational();

            var sideState = SubRenSideToggled;
            var relation = FigureOutRelation(LocationDescription.SubRen.Relational.Relation, sideState, buttonIdentifier);

            LocationDescription.SubRen.Relational.Relation =
                LocationDescription.SubRen.Relational.Relation == relation ? (Relation?)null : relation;
            RaisePropertyChanged(nameof(LocationDescriptionString));
            RefreshSubRen();
        }

        /// <summary>
        /// Returns false when there is no model, otherwise creates an empty SubRen and Relational
        /// if missing before testing the current relation, so reading a toggle can change the
        /// model.
        /// </summary>
        bool IsSubRenRelational(params Relation[] relations)
        {
            if (LocationDescription == null)
                return false;
            if (LocationDescription.SubRen == null)
                LocationDescription.SubRen = new ReferenceEquipment();
            if (LocationDescription.SubRen.Relational == null)
                LocationDescription.SubRen.Relational = new Relational();
            return relations.Any(r => r == LocationDescription.SubRen.Relational.Relation);
        }

        public bool SubRenNwToggled => IsSubRenRelational(Relation.NW, Relation.NWSD);
        public bool SubRenNToggled => IsSubRenRelational(Relation.N, Relation.NSD);
        public bool SubRenNeToggled => IsSubRenRelational(Relation.NE, Relation.NESD);
        public bool SubRenWToggled => IsSubRenRelational(Relation.W, Relation.WSD);
        public bool SubRenEToggled => IsSubRenRelational(Relation.E, Relation.ESD);
        public bool SubRenSwToggled => IsSubRenRelational(Relation.SW, Relation.SWSD);
        public bool SubRenSToggled => IsSubRenRelational(Relation.S, Relation.SSD);
        public bool SubRenSeToggled => IsSubRenRelational(Relation.SE, Relation.SESD);
        public bool SubRenAboveToggled => IsSubRenRelational(Relation.Above);
        public bool SubRenBelowToggled => IsSubRenRelational(Relation.Below);
        /// <summary>
        /// Side state for the SubREN section; it switches the labels below and the mapping in
        /// FigureOutRelation.
        /// </summary>
        public bool SubRenSideToggled => IsSubRenRelational(Relation.NWSD, Relation.NSD, Relation.NESD, Relation.WSD, Relation.ESD, Relation.SWSD, Relation.SSD, Relation.SESD);

        public string SubRenNwLabel => SubRenSideToggled ? "NWSD" : "NW";
        public string SubRenNLabel => SubRenSideToggled ? "NSD" : "N";
        public string SubRenNeLabel => SubRenSideToggled ? "NESD" : "NE";
        public string SubRenWLabel => SubRenSideToggled ? "WSD" : "W";
        public string SubRenELabel => SubRenSideToggled ? "ESD" : "E";
        public string SubRenSwLabel => SubRenSideToggled ? "SWSD" : "SW";
        public string SubRenSLabel => SubRenSideToggled ? "SSD" : "S";
        public string SubRenSeLabel => SubRenSideToggled ? "SESD" : "SE";

        /// <summary>
        /// The SubREN toggles and labels are computed, so they only update when raised here.
        /// </summary>
        void RefreshSubRen()
        {
            RaisePropertyChanged(nameof(SubRenFeetFrom));
            RaisePropertyChanged(nameof(SubRenNwToggled));
            RaisePropertyChanged(nameof(SubRenNToggled));
            RaisePropertyChanged(nameof(SubRenNeToggled));
            RaisePropertyChanged(nameof(SubRenWToggled));
            RaisePropertyChanged(nameof(SubRenEToggled));
            RaisePropertyChanged(nameof(SubRenSwToggled));
            RaisePropertyChanged(nameof(SubRenSToggled));
            RaisePropertyChanged(nameof(SubRenSeToggled));
            RaisePropertyChanged(nameof(SubRenAboveToggled));
            RaisePropertyChanged(nameof(SubRenBelowToggled));
            RaisePropertyChanged(nameof(SubRenSideToggled));
            RaisePropertyChanged(nameof(SubRenNwLabel));
            RaisePropertyChanged(nameof(SubRenNLabel));
            RaisePropertyChanged(nameof(SubRenNeLabel));
            RaisePropertyChanged(nameof(SubRenWLabel));
            RaisePropertyChanged(nameof(SubRenELabel));
            RaisePropertyChanged(nameof(SubRenSwLabel));
            RaisePropertyChanged(nameof(SubRenSLabel));
            RaisePropertyChanged(nameof(SubRenSeLabel));
        }

        /// <summary>
        /// Same rebuild as RensSource, without the try block, so an exception here reaches the
        /// main-thread callback that assigned the list. A selection missing from the new list
        /// becomes null, clearing the model's SubRen value.
        /// </summary>
        public List<string> SubRensSource
        {
            get => _subRensSource;
            set
            {
                SetProperty(ref _subRensSource, value);
                var tempSubRen = SelectedSubRen;
                SubRensFilteredSource.Clear();
                SubRensFilteredSource.AddRange(value);
                RefreshSubRenQuickPicks();
                SelectedSubRen = _subRensSource.FirstOrDefault(s => string.Equals(s, tempSubRen));
            }
        }

        /// <summary>
        /// Writes the SubREN code into the model before storing it and raises the text
        /// notification; blank input with no model is ignored.
        /// </summary>
        public string SelectedSubRen
        {
            get => _selectedSubRen;
            set
            {
                if (LocationDescription == null && string.IsNullOrWhiteSpace(value)) return;
                if (LocationDescription == null) LocationDescription = new LocationDescription();
                if (LocationDescription.SubRen == null) LocationDescription.SubRen = new ReferenceEquipment();
                LocationDescription.SubRen.Value = value;
                RaisePropertyChanged(nameof(LocationDescriptionString));
                SetProperty(ref _selectedSubRen, value);
            }
        }

        /// <summary>
        /// Same filtering as RenFilter: prefix matches first, then other containing matches, with
        /// the selection kept only if still visible.
        /// </summary>
        public string SubRenFilter
        {
            get => _subRenFilter;
            set
            {
                SetProperty(ref _subRenFilter, value);

                if (string.IsNullOrWhiteSpace(value))
                {
                    var temp = SelectedSubRen;
                    SubRensFilteredSource.Clear();
                    if (SubRensSource != null)
                        SubRensFilteredSource.AddRange(SubRensSource);
                    if (SubRensFilteredSource.Contains(temp))
                        SelectedSubRen = temp;
                }
                else
                {
                    // Needs SubRensSource to be loaded for non-blank filter text, since it is read
                    // without a null check.
                    var startsWith = SubRensSource.Where(s => s.StartsWith(value, StringComparison.CurrentCultureIgnoreCase));
                    var contains = SubRensSource.Where(s => CultureInfo.CurrentCulture.CompareInfo.IndexOf(s, value, CompareOptions.IgnoreCase) >= 0);
                    var result = startsWith.Union(contains).Distinct();
                    var temp = SelectedSubRen;
                    SubRensFilteredSource.Clear();
                    SubRensFilteredSource.AddRange(result);
                    if (SubRensFilteredSource.Contains(temp))
                        SelectedSubRen = temp;
                }

                RefreshSubRenQuickPicks();
            }
        }

        /// <summary>
        /// The first three filtered SubREN codes, with null in any missing slot. Raising them
        /// re-queries the quick-pick commands.
        /// </summary>
        void RefreshSubRenQuickPicks()
        {
            SubRenQp1 = SubRensFilteredSource.ElementAtOrDefault(0);
            SubRenQp2 = SubRensFilteredSource.ElementAtOrDefault(1);
            SubRenQp3 = SubRensFilteredSource.ElementAtOrDefault(2);
            RaisePropertyChanged(nameof(SubRenQp1));
            RaisePropertyChanged(nameof(SubRenQp2));
            RaisePropertyChanged(nameof(SubRenQp3));
        }

        public DelegateCommand NewSubRenCommand { get; }
        public DelegateCommand SubRenQp1Command { get; }
        public DelegateCommand SubRenQp2Command { get; }
        public DelegateCommand SubRenQp3Command { get; }
        public string SubRenQp1 { get; private set; }
        public string SubRenQp2 { get; private set; }
        public string SubRenQp3 { get; private set; }

        /// <summary>
        /// Copies the chosen SubREN quick pick into the selection, and through it into the model.
        /// </summary>
        void ExecuteSubRenQp(int qpNum) // Quick Pick
        {
            switch (qpNum)
            {
                case 1:
                    SelectedSubRen = SubRenQp1;
                    break;
                case 2:
                    SelectedSubRen = SubRenQp2;
                    break;
                case 3:
                    SelectedSubRen = SubRenQp3;
                    break;
                default: return;
            }
        }

        /// <summary>
        /// Proceeds on any result other than Cancel.
        /// </summary>
        void ExecuteNewSubRen()
        {
            _dialogService.ShowOkCancel("Create new SubREN?", String.Format(AppResources.AreYouSureCreateSubREN, SubRenFilter), result =>
            {
                if (result == CyvoTro.Freedom.Extensions.DialogResult.Cancel) return;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The code is added trimmed, the list is re-sorted case-insensitively and
                    // reassigned to rebuild the filtered list and the picks. The blocking waits
                    // keep the steps apart on the main thread.
                    SubRenFilter = SubRenFilter.Trim();
                    SubRensSource.Add(SubRenFilter);
                    SubRensSource = SubRensSource.OrderBy(s => s.ToLower()).ToList();
                    Task.Delay(200).Wait();
                    SubRenFilter = SubRenFilter;
                    Task.Delay(200).Wait();
                    SelectedSubRen = SubRenFilter;
                    Task.Delay(200).Wait();
                    // The insert into the database comes after the code is in the list and
                    // selected.
                    OnNewSubRen(SubRenFilter);
                });
            });
        }

        /// <summary>
        /// Stores the new code as a SubREN picklist lookup item with a fresh id and the entered
        /// text as code, description and system code.
        /// </summary>
        void OnNewSubRen(string newSubRen)
        {
            _databaseProvider.GetMobileDatabase().Lookups.Insert(new LookupItem
            {
                Id = Guid.NewGuid(),
                Code = newSubRen,
                Description = newSubRen,
                IsDeleted = false,
                IsNew = true,
                ParentId = null,
                Rank = 0,
                SysCode = newSubRen,
                Type = KnownPicklist.SubRen.Source
            });
        }

        #endregion

        #region Uniquifier

        public DelegateCommand<string> IncrementUniquifierCommand { get; }
        public DelegateCommand<string> UniquifierCommand { get; }

        /// <summary>
        /// Shows the model's From number if one is set, otherwise the remembered number, so the
        /// button keeps showing a number while From is off.
        /// </summary>
        public string UniquifierFromButtonText =>
            LocationDescription?.Uniquifier?.From != null
                ? $"{LocationDescription.Uniquifier.From.Value.ToStringWithOrdinal()} From"
                : $"{_uniquifierFromValue.ToStringWithOrdinal()} From";

        /// <summary>
        /// From is on whenever the model's uniquifier has a From number, independent of the Type
        /// toggles.
        /// </summary>
        public bool UniquifierFromToggled =>
            LocationDescription?.Uniquifier != null && LocationDescription.Uniquifier.From != null;

        public bool UniquifierNToggled => IsUniquifierToggled(UniquifierType.N);
        public bool UniquifierTopToggled => IsUniquifierToggled(UniquifierType.Top);
        public bool UniquifierWToggled => IsUniquifierToggled(UniquifierType.W);
        public bool UniquifierEToggled => IsUniquifierToggled(UniquifierType.E);
        public bool UniquifierMiddleToggled => IsUniquifierToggled(UniquifierType.Middle);
        public bool UniquifierSToggled => IsUniquifierToggled(UniquifierType.S);
        public bool UniquifierBottomToggled => IsUniquifierToggled(UniquifierType.Bottom);
        public bool UniquifierLToggled => IsUniquifierToggled(UniquifierType.L);
        public bool UniquifierRToggled => IsUniquifierToggled(UniquifierType.R);

        /// <summary>
        /// Only one Type is stored, so at most one of the Type toggles is ever lit.
        /// </summary>
        bool IsUniquifierToggled(UniquifierType type)
        {
            return LocationDescription?.Uniquifier != null && LocationDescription.Uniquifier.Type == type;
        }

        /// <summary>
        /// Uniquifier button states are computed, so they only update when raised here.
        /// </summary>
        void RefreshUniquifier()
        {
            RaisePropertyChanged(nameof(UniquifierFromButtonText));
            RaisePropertyChanged(nameof(UniquifierFromToggled));
            RaisePropertyChanged(nameof(UniquifierNToggled));
            RaisePropertyChanged(nameof(UniquifierTopToggled));
            RaisePropertyChanged(nameof(UniquifierWToggled));
            RaisePropertyChanged(nameof(UniquifierEToggled));
            RaisePropertyChanged(nameof(UniquifierMiddleToggled));
            RaisePropertyChanged(nameof(UniquifierSToggled));
            RaisePropertyChanged(nameof(UniquifierBottomToggled));
            RaisePropertyChanged(nameof(UniquifierLToggled));
            RaisePropertyChanged(nameof(UniquifierRToggled));
        }

        /// <summary>
        /// Adds the step to the remembered number and also turns From on with the result. The model
        /// is created before the range check, so a rejected step can still create an empty
        /// description.
        /// </summary>
        void ExecuteIncrementUniquifier(string incrementValue)
        {
            if (LocationDescription == null)
                LocationDescription = new LocationDescription();

            // Increment the uniquifier and make sure it's never 0 or less.
            var incrementedUniquifier = _uniquifierFromValue + int.Parse(incrementValue);

            // For example, remembered 1 with "-1" gives 0, which is rejected, leaving the number
            // and the model's From unchanged.
            if (incrementedUniquifier <= 0)
                return;

            _uniquifierFromValue = incrementedUniquifier;

            if (LocationDescription.Uniquifier == null)
                LocationDescription.Uniquifier = new Uniquifier();

            LocationDescription.Uniquifier.From = incrementedUniquifier;
            RefreshUniquifier();
            RaisePropertyChanged(nameof(LocationDescriptionString));
        }

        /// <summary>
        /// "Num" turns From on with the remembered number, or off. Every other identifier toggles
        /// that Type, replacing any other Type, and an unknown identifier throws.
        /// </summary>
        void ExecuteUniquifier(string buttonIdentifier)
        {
            if (LocationDescription == null)
                LocationDescription = new LocationDescription();
            if (LocationDescription.Uniquifier == null)
                LocationDescription.Uniquifier = new Uniquifier();

            switch (buttonIdentifier)
            {
                case "Num":
                    LocationDescription.Uniquifier.From = LocationDescription.Uniquifier.From == null ? _uniquifierFromValue : (int?)null;
                    break;
                case "Top": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.Top ? (UniquifierType?)null : UniquifierType.Top; break;
                case "Middle": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.Middle ? (UniquifierType?)null : UniquifierType.Middle; break;
                case "Bottom": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.Bottom ? (UniquifierType?)null : UniquifierType.Bottom; break;
                case "N": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.N ? (UniquifierType?)null : UniquifierType.N; break;
                case "S": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.S ? (UniquifierType?)null : UniquifierType.S; break;
                case "E": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.E ? (UniquifierType?)null : UniquifierType.E; break;
                case "W": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.W ? (UniquifierType?)null : UniquifierType.W; break;
                case "L": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.L ? (UniquifierType?)null : UniquifierType.L; break;
                case "R": LocationDescription.Uniquifier.Type = LocationDescription.Uniquifier.Type == UniquifierType.R ? (UniquifierType?)null : UniquifierType.R; break;
                default: throw new Exception("What button is this?");
            }

            RefreshUniquifier();
            RaisePropertyChanged(nameof(LocationDescriptionString));
        }

        #endregion
    }
}
