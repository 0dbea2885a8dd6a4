/*
 * Lets the user pick a new lookup value for a property. It builds on
 * AbstractEditPropertyDialogViewModel, which supplies PropertyName, the change-reason list,
 * SaveCommand and Close. An EditLookupPropertyPackage received on open provides the choices, the
 * original and current value, change reasons and option flags. FilterText narrows the shown
 * choices and can auto-select a single match. When allowed, the typed text can be added as a new
 * lookup item, stored in the mobile database and selected. Save and Cancel record the result in
 * the same package and close with it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using Cyvotro.Common.Extensions.Enumerable;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class EditLookupPropertyDialogViewModel : AbstractEditPropertyDialogViewModel
    {
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly ILoggingService _loggingService;
        private ILookupItem _newValue;
        private ILookupItem _originalValue;
        /// <summary>
        /// After open this refers to the package's own ValueChoices list, not a copy, so items
        /// added here also appear in the caller's list.
        /// </summary>
        private List<ILookupItem> _allChoices = new List<ILookupItem>();
        private EditLookupPropertyPackage _editLookupPropertyPackage;
        private bool _canCarryEdit;
        private bool _carryToNext;
        private bool _canAddToLookup;
        private string _filterText;
        /// <summary>
        /// Compares lookup items by reference. Save also needs a change reason unless
        /// SkipChangeReason is set. SaveCommand observes only NewValue here, and the FilterText
        /// setter raises CanSave explicitly.
        /// </summary>
        public override bool CanSave => NewValue != OriginalValue && (SkipChangeReason || SelectedChangeReason != null);
        public ILookupItem OriginalValue
        {
            get => _originalValue;
            protected set => SetProperty(ref _originalValue, value);
        }

        public ILookupItem NewValue
        {
            get => _newValue;
            set => SetProperty(ref _newValue, value);
        }

        public ObservableCollection<ILookupItem> ValueChoices { get; } = new ObservableCollection<ILookupItem>();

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

        public bool CanAddToLookup
        {
            get => _canAddToLookup;
            set => SetProperty(ref _canAddToLookup, value);
        }

        /// <summary>
        /// Requires non-blank text that matches no existing Code after trimming, ignoring case.
        /// With a Code of "Valve", filter text " valve " disables adding. The value is computed, so
        /// it is refreshed only where FilterText raises it.
        /// </summary>
        public bool AddToLookupEnabled => CanAddToLookup && !string.IsNullOrWhiteSpace(FilterText)
                                                         && !_allChoices.Any(c =>
                                                             c.Code.Equals(FilterText.Trim(),
                                                                 StringComparison.InvariantCultureIgnoreCase));
        /// <summary>
        /// Rebuilds ValueChoices from _allChoices in three passes: exact matches, then codes
        /// starting with the text, then codes containing it, skipping items already taken. For
        /// codes "Sump", "Pumpkin" and "Pump" with filter "pump", the result is "Pump" then
        /// "Pumpkin". Within a pass, _allChoices order is kept, not the rank order used on open.
        /// </summary>
        public string FilterText
        {
            get => _filterText;
            set
            {
                SetProperty(ref _filterText, value);
                var theList = new List<ILookupItem>();
                // start with exact matches
                theList.AddRange(_allChoices.Where(c => String.Equals(c.Code, FilterText, StringComparison.CurrentCultureIgnoreCase)));
                // then StartsWith matches which aren't already added
                theList.AddRange(_allChoices.Where(c => !theList.Contains(c) && c.Code.StartsWith(FilterText, StringComparison.InvariantCultureIgnoreCase)));
                // then Contains matches which aren't already added
                theList.AddRange(_allChoices.Where(c => !theList.Contains(c) && CultureInfo.InvariantCulture.CompareInfo.IndexOf(c.Code, FilterText, CompareOptions.IgnoreCase) >= 0));
                ValueChoices.Clear();
                ValueChoices.AddRange(theList);
                // A selection hidden by the filter is dropped, and a lone remaining match is
                // selected automatically.
                if (!ValueChoices.Contains(NewValue))
                    NewValue = null;
                if (ValueChoices.Count == 1)
                    NewValue = ValueChoices.First();
                RaisePropertyChanged(nameof(AddToLookupEnabled));
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        /// <summary>
        /// Computed, and raised only in OnDialogOpened, so later changes to the choices do not
        /// refresh it.
        /// </summary>
        public bool ShowFilter => _allChoices.Count > 5 || CanAddToLookup;
        public DelegateCommand AddToLookupCommand { get; }

        public EditLookupPropertyDialogViewModel(IDialogService dialogService, IDatabaseProvider databaseProvider, ILoggingService loggingService)
        {
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
            _loggingService = loggingService;
            // SaveCommand comes from the base class; this adds re-evaluation whenever NewValue
            // changes.
            SaveCommand = SaveCommand.ObservesProperty(() => NewValue);
            AddToLookupCommand = new DelegateCommand(OnAddToLookup, () => AddToLookupEnabled).ObservesProperty(() => AddToLookupEnabled);
        }

        private readonly object _sync = new object();
        private bool _inAdd;
        /// <summary>
        /// async void handlers can be re-entered while the yes/no prompt is awaited. The lock makes
        /// the check-and-set of _inAdd one step, so a second invocation returns immediately.
        /// </summary>
        private async void OnAddToLookup()
        {
            lock (_sync)
            {
                if (_inAdd)
                    return;
                _inAdd = true;
            }
            try
            {
                if(await _dialogService.ShowYesNoAsync(string.Format(AppResources.CreateNewProp, PropertyName),string.Format(AppResources.AreYouSureCreateNewPropName, PropertyName, FilterText))==DialogResult.Yes)
                {
                    // The trimmed text becomes Code, Description and SysCode, and the item is
                    // marked new under the package's picklist type.
                    var item = new LookupItem {Id = Guid.NewGuid(), Code = FilterText.Trim(), Description = FilterText.Trim(), SysCode = FilterText.Trim(), IsNew = true, Type = _editLookupPropertyPackage.PicklistType};
                    await _databaseProvider.GetMobileDatabase().Lookups.InsertAllAsync(new List<LookupItem>{item});
                    // Added to _allChoices before FilterText is reassigned, so the re-filter that
                    // assignment triggers finds the new item and AddToLookupEnabled turns false.
                    _allChoices.Add(item);
                    FilterText = FilterText.Trim();
                    NewValue = item;
                }
            }
            catch (Exception e)
            {
                _loggingService.Error("Problem adding new Picklist Value " + FilterText + " to " + PropertyName + ": " + e.Message, e);
                _dialogService.ShowUnexpectedException(e,"Problem adding new Picklist Value " + FilterText + " to " + PropertyName).DontWait();
            }
            finally
            {
                // Cleared in finally, so a declined prompt or a failed insert still allows another
                // attempt.
                _inAdd = false;
            }
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            _editLookupPropertyPackage = parameters.As<EditLookupPropertyPackage>();
            PropertyName = _editLookupPropertyPackage.PropertyName;
            _allChoices = _editLookupPropertyPackage.ValueChoices;
            // The initial list shows every choice sorted by rank; filtering later replaces it.
            ValueChoices.AddRange(_editLookupPropertyPackage.ValueChoices.SortByRankIEnumerable());
            OriginalValue = _editLookupPropertyPackage.OriginalValue;
            NewValue = _editLookupPropertyPackage.NewValue;
            ChangeReasons.Clear();
            ChangeReasons.AddRange(_editLookupPropertyPackage.ChangeReasons.SortByRankIEnumerable());
            SelectedChangeReason = _editLookupPropertyPackage.SelectedChangeReason;
            SkipChangeReason = _editLookupPropertyPackage.SkipChangeReason;
            CanCarryEdit = _editLookupPropertyPackage.CanCarryEdit;
            CanAddToLookup = _editLookupPropertyPackage.CanAddToLookup;
            RaisePropertyChanged(nameof(ShowFilter));
        }

        protected override void ExecuteCancelCommand()
        {
            // Cancel still returns the package, with Result marking that nothing should be
            // applied.
            _editLookupPropertyPackage.Result = EditResult.Cancel;
            Close(_editLookupPropertyPackage);
        }

        protected override void ExecuteSaveCommand()
        {
            _editLookupPropertyPackage.Result = EditResult.Save;
            _editLookupPropertyPackage.NewValue = NewValue;
            _editLookupPropertyPackage.SelectedChangeReason = SelectedChangeReason;
            _editLookupPropertyPackage.CarryEdit = CarryToNext;
            Close(_editLookupPropertyPackage);
        }
    }
}
