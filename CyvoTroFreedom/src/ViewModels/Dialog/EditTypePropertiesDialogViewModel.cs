/*
 * Edits a three-level type hierarchy (type, subtype and sub-subtype) in a dialog. The package
 * supplies one flat list of lookup items, and the Available* lists filter it by ParentId against
 * the current choice one level up, so each level offers only the children of its parent. Changing
 * a level clears every level below it and raises notifications for the dependent lists and for
 * CanSave. Save copies the choices and reason into the package received on open, and Cancel
 * returns that same package marked Cancel.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using Cyvotro.Common.Extensions.Enumerable;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class EditTypePropertiesDialogViewModel : AbstractEditPropertyDialogViewModel
    {
        private EditTypePropertiesPackage _editTypePropertiesPackage;
        private ILookupItem _originalType;
        private ILookupItem _newType;
        private ILookupItem _originalSubType;
        private ILookupItem _newSubType;
        private ILookupItem _originalSubSubType;
        private ILookupItem _newSubSubType;
        private bool _canCarryEdit;
        private bool _carryToNext;

        public ObservableCollection<ILookupItem> AllTypes { get; } = new ObservableCollection<ILookupItem>();

        /// <summary>
        /// Top-level types are non-deleted items with no parent. These lists are rebuilt on every
        /// read, so bound views update only when a change notification is raised.
        /// </summary>
        public List<ILookupItem> AvailableTypes => AllTypes.Where(t => !t.IsDeleted && t.ParentId == null).ToList();
        /// <summary>
        /// When NewType is null, no item passes both ParentId tests, so the list is empty.
        /// </summary>
        public List<ILookupItem> AvailableSubTypes => AllTypes.Where(t => !t.IsDeleted && t.ParentId != null && t.ParentId == NewType?.Id)
                                                                   .ToList();
        public List<ILookupItem> AvailableSubSubTypes => AllTypes.Where(t => !t.IsDeleted && t.ParentId != null && t.ParentId == NewSubType?.Id)
                                                                      .ToList();

        public ILookupItem OriginalType
        {
            get => _originalType;
            set => SetProperty(ref _originalType, value);
        }

        public ILookupItem NewType
        {
            get => _newType;
            set
            {
                // The two lower levels are cleared next, because a subtype of the old type does
                // not belong under the new one.
                SetProperty(ref _newType, value);
                RaisePropertyChanged(nameof(AvailableSubTypes));
                RaisePropertyChanged(nameof(AvailableSubSubTypes));
                NewSubType = null;
                NewSubSubType = null;
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public ILookupItem OriginalSubType
        {
            get => _originalSubType;
            set => SetProperty(ref _originalSubType, value);
        }

        public ILookupItem NewSubType
        {
            get => _newSubType;
            set
            {
                // Clears the sub-subtype for the same reason NewType clears the levels below it.
                SetProperty(ref _newSubType, value);
                RaisePropertyChanged(nameof(AvailableSubSubTypes));
                NewSubSubType = null;
                RaisePropertyChanged(nameof(CanSave));
            }
        }

        public ILookupItem OriginalSubSubType
        {
            get => _originalSubSubType;
            set => SetProperty(ref _originalSubSubType, value);
        }

        public ILookupItem NewSubSubType
        {
            get => _newSubSubType;
            set
            {
                SetProperty(ref _newSubSubType, value);
                RaisePropertyChanged(nameof(CanSave));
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

        /// <summary>
        /// Requires a type and rejects the save when all three levels are the same instances as the
        /// originals. A change reason is needed unless SkipChangeReason is set. Example: changing
        /// only the subtype, with a reason chosen, returns true.
        /// </summary>
        public override bool CanSave
        {
            get
            {
                if (NewType == null) return false;
                if (ReferenceEquals(NewType, OriginalType) && ReferenceEquals(NewSubType, OriginalSubType) &&
                    ReferenceEquals(NewSubSubType, OriginalSubSubType)) return false;
                if (SelectedChangeReason == null && !SkipChangeReason) return false;

                return true;
            }
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            _editTypePropertiesPackage = parameters.As<EditTypePropertiesPackage>();
            SkipChangeReason = _editTypePropertiesPackage.SkipChangeReason;
            PropertyName = _editTypePropertiesPackage.PropertyName;

            AllTypes.AddRange(_editTypePropertiesPackage.AllTypes.SortByRankIEnumerable());
            RaisePropertyChanged(nameof(AvailableTypes));

            // Order matters: each New* setter clears the levels below it, so NewType must come
            // before NewSubType, and NewSubType before NewSubSubType, or the package's lower
            // values would be wiped.
            OriginalType = _editTypePropertiesPackage.OriginalType;
            NewType = _editTypePropertiesPackage.NewType;
            OriginalSubType = _editTypePropertiesPackage.OriginalSubType;
            NewSubType = _editTypePropertiesPackage.NewSubType;
            OriginalSubSubType = _editTypePropertiesPackage.OriginalSubSubType;
            NewSubSubType = _editTypePropertiesPackage.NewSubSubType;
            CanCarryEdit = _editTypePropertiesPackage.CanCarryEdit;

            ChangeReasons.Clear();
            // Reasons come from the package here, not from the database.
            ChangeReasons.AddRange(_editTypePropertiesPackage.ChangeReasons.SortByRankIEnumerable());
            SelectedChangeReason = _editTypePropertiesPackage.SelectedChangeReason;
            // Raised once everything is loaded, so CanSave reflects the final combination of
            // values.
            RaisePropertyChanged(nameof(CanSave));
        }

        protected override void ExecuteCancelCommand()
        {
            // Only Result changes, so the package's New* fields keep the values it arrived with.
            _editTypePropertiesPackage.Result = EditResult.Cancel;
            Close(_editTypePropertiesPackage);
        }

        protected override void ExecuteSaveCommand()
        {
            _editTypePropertiesPackage.Result = EditResult.Save;
            _editTypePropertiesPackage.NewType = NewType;
            _editTypePropertiesPackage.NewSubType = NewSubType;
            _editTypePropertiesPackage.NewSubSubType = NewSubSubType;
            _editTypePropertiesPackage.SelectedChangeReason = SelectedChangeReason;
            _editTypePropertiesPackage.CarryEdit = CarryToNext;

            Close(_editTypePropertiesPackage);
        }

        public EditTypePropertiesDialogViewModel()
        {
            // SaveCommand comes from the base class and is re-evaluated here whenever
            // SelectedChangeReason changes.
            SaveCommand = SaveCommand.ObservesProperty(() => SelectedChangeReason);
        }
    }
}
