/*
 * Edits a profile value in a dialog. OnDialogOpened unpacks an EditProfilePropertyPackage, fills
 * the choice list and sets the original and new values. Each time NewValue is set, the change
 * reasons are reloaded from the mobile database picklist chosen by the new value's SysCode. A
 * temporarily unavailable profile also sets IsTu, which then requires a TuSource before saving.
 * Save writes the edited fields back into the package received on open and closes with it, while
 * Cancel closes with a new package that carries only a Cancel result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Extensions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using Cyvotro.Common.Extensions.Enumerable;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class EditProfileDialogViewModel : AbstractEditPropertyDialogViewModel
    {
        private readonly IDatabaseProvider _databaseProvider;
        private ILookupItem _newValue;
        private ILookupItem _originalValue;
        private EditProfilePropertyPackage _editProfilePropertyPackage;
        private bool _isTu;
        private string _tuSource;
        private DateTime? _tuDateAvailable;
        private bool _canCarryEdit;
        private bool _carryToNext;
        /// <summary>
        /// Defaults to the moment the view model is created.
        /// </summary>
        private DateTime _effectiveDate = DateTime.Now;
        /// <summary>
        /// Save needs a different lookup instance, compared by reference rather than by Id, a
        /// chosen reason, a non-blank TuSource when IsTu is set, and an effective date no later
        /// than MaxProfileDate. Example: with a new "TUP" item, a reason chosen and a blank source,
        /// this stays false until a source is typed.
        /// </summary>
        public override bool CanSave => !ReferenceEquals(NewValue, OriginalValue) &&
                                        SelectedChangeReason != null             &&
                                        (!IsTu || (IsTu && !string.IsNullOrWhiteSpace(TuSource))) &&
                                        EffectiveDate <= MaxProfileDate;

        public ILookupItem OriginalValue
        {
            get => _originalValue;
            protected set => SetProperty(ref _originalValue, value);
        }

        public ILookupItem NewValue
        {
            get => _newValue;
            set
            {
                // Every assignment, including the one made on open, clears and reloads the change
                // reasons and resets the TU source and availability date, so text typed for the
                // old profile is lost.
                SetProperty(ref _newValue, value);
                LoadChangeReasons();
            }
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

        public DateTime EffectiveDate
        {
            get => _effectiveDate;
            set
            {
                // MaxProfileDate is moved to the current time on each change, so the upper bound
                // in CanSave follows the clock rather than the dialog's opening time.
                SetProperty(ref _effectiveDate, value);
                MaxProfileDate = DateTime.Now;
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public bool IsTu
        {
            get => _isTu;
            set
            {
                SetProperty(ref _isTu, value);
                RaisePropertyChanged(nameof(CanSave));
            }
        }
        public string TuSource
        {
            get => _tuSource;
            set
            {
                SetProperty(ref _tuSource, value);
                RaisePropertyChanged(nameof(CanSave));
            }
        }
        public DateTime? TuDateAvailable
        {
            get => _tuDateAvailable;
            set => SetProperty(ref _tuDateAvailable, value);
        }

        /// <summary>
        /// Earliest allowed availability date: midnight at the start of tomorrow.
        /// </summary>
        public DateTime TuMinimumDate => DateTime.Today + TimeSpan.FromDays(1);

        /// <summary>
        /// Upper bound for EffectiveDate, set at creation and again each time EffectiveDate
        /// changes.
        /// </summary>
        public DateTime MaxProfileDate { get; private set; } = DateTime.Now;

        public ObservableCollection<ILookupItem> ValueChoices { get; } = new ObservableCollection<ILookupItem>();

        public EditProfileDialogViewModel(IDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            PropertyName = "Profile";

            _editProfilePropertyPackage = parameters.As<EditProfilePropertyPackage>();

            // Choices are appended sorted by rank; the collection is not cleared first.
            ValueChoices.AddRange(_editProfilePropertyPackage.ValueChoices.SortByRankIEnumerable());
            OriginalValue = _editProfilePropertyPackage.OriginalValue;
            // Assigning NewValue here triggers LoadChangeReasons, so the reasons list matches the
            // package's starting value.
            NewValue = _editProfilePropertyPackage.NewValue;
            CanCarryEdit = _editProfilePropertyPackage.CanCarryEdit;
        }

        private void LoadChangeReasons()
        {
            ChangeReasons.Clear();
            
            // With no value or an empty Id, the reasons stay empty and IsTu and TuSource keep
            // their previous values.
            if (NewValue == null || NewValue.Id == Guid.Empty) return;

            // SysCodes not listed in the switch give a null picklist.
            var whyPicklist = GetWhyPicklistFromProfile(NewValue.SysCode);
            IsTu = IsProfileTu(NewValue.SysCode);
            TuSource = null; 
            TuDateAvailable = null;

            // Drops blank entries, the "<None>" placeholder and deleted items, then orders by
            // rank. A null result from GetAll leaves changeReasons null, so nothing is added.
            var changeReasons = _databaseProvider.GetMobileDatabase().Lookups.GetAll(whyPicklist)
                                                 ?.Where(l => !string.IsNullOrWhiteSpace(l.DisplayValue) && l.DisplayValue != "<None>" && !l.IsDeleted)
                                                 .OrderByRank().ToList();
                                             
            if (changeReasons != null && changeReasons.Any())
            {
                ChangeReasons.AddRange(changeReasons);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on six spellings that cover the purged and in-service
        /// temporarily unavailable profiles, matching the first two groups in
        /// GetWhyPicklistFromProfile.
        /// </summary>
        private bool IsProfileTu(string profile)
        {
            switch (profile)
            {
                case "Temporarily Unavailable - Purged":
                case "TUPurged":
                case "TUP":
                case "Temporarily Unavailable - In Service":
                case "TUinService":
                case "TUiS":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each case group lists several spellings of one profile and maps them to that profile's
        /// reason picklist. For example "TUiS" and "TUinService" both map to TUInServiceWhy.
        /// </summary>
        private KnownPicklist GetWhyPicklistFromProfile(string profile)
        {
            switch (profile)
            {
                case "Temporarily Unavailable - Purged":
                case "TUPurged":
                case "TUP":
                    return KnownPicklist.TUPurgedWhy;
                case "Temporarily Unavailable - In Service":
                case "TUinService":
                case "TUiS":
                    return KnownPicklist.TUInServiceWhy;
                case "DeA":
                case "DeActivated":
                case "DeActivate":
                    return KnownPicklist.DeactivatedWhy;
                case "NCv":
                case "Non Covered":
                case "NonCovered":
                    return KnownPicklist.NonCoveredWhy;
                case "ReA":
                case "ReActivate":
                case "Remove TUx":
                case "ReAct":
                    return KnownPicklist.ReactiveWhy;
                case "Act":
                case "Active":
                    return KnownPicklist.ActiveWhy;
                default:
                    return null;
            }
        }

        protected override void ExecuteCancelCommand()
        {
            // The package received on open is left untouched.
            Close(new EditProfilePropertyPackage { Result = EditResult.Cancel });
        }

        protected override void ExecuteSaveCommand()
        {
            // The caller keeps its reference to this package, so these values reach it through the
            // dialog result.
            _editProfilePropertyPackage.NewValue = NewValue;
            _editProfilePropertyPackage.SelectedChangeReason = SelectedChangeReason;
            _editProfilePropertyPackage.EffectiveDate = EffectiveDate;
            _editProfilePropertyPackage.TuDateAvailable = TuDateAvailable;
            _editProfilePropertyPackage.TuSource = TuSource;
            _editProfilePropertyPackage.Result = EditResult.Save;
            _editProfilePropertyPackage.CarryEdit = CarryToNext;
            
            Close(_editProfilePropertyPackage);
        }
    }
}
