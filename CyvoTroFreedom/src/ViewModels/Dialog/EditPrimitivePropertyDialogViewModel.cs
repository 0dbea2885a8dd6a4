/*
 * Edits a property whose value is typed as text, with integer and decimal checks. An
 * EditPrimitivePropertyPackage received on open supplies the original and current value, the value
 * type, change reasons and option flags. Each change to NewValue re-runs Verify, and any message
 * there blocks saving. Save needs a changed value, no verification message, and a change reason
 * unless skipping is allowed. Save, Cancel and the location-editor command all record their
 * outcome in the same package and close with it.
 */
using Cyvotro.Common.Ldar.LocationDescription;
using Cyvotro.Common.Extensions.Enumerable;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class EditPrimitivePropertyDialogViewModel:AbstractEditPropertyDialogViewModel
    {
        private string _newValue;
        private string _originalValue;
        private EditPrimitivePropertyPackage _editPrimitivePropertyPackage;
        private string _verification;
        private bool _canCarryEdit;
        private bool _carryToNext;
        private bool _showLocationDescriptionEditorButton;
        private bool _showLocationDescriptionEditorWarning;

        /// <summary>
        /// string.Equals is ordinal and treats null and "" as different, so clearing a null
        /// original counts as a change and "5 " differs from "5".
        /// </summary>
        public override bool CanSave => !string.Equals(NewValue,OriginalValue) && string.IsNullOrEmpty(Verification) && (SkipChangeReason||SelectedChangeReason!=null);
        public DelegateCommand EditInLocEditorCommand { get; private set; }

        public string Verification
        {
            get => _verification;
            protected set => SetProperty(ref _verification, value);
        }

        public string OriginalValue
        {
            get => _originalValue;
            protected set => SetProperty(ref _originalValue, value);
        }

        public string NewValue
        {
            get => _newValue;
            set
            {
                SetProperty(ref _newValue, value);
                // Verify reads the package's type, so OnDialogOpened stores the package before
                // assigning NewValue.
                Verify();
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

        public bool ShowLocationDescriptionEditorButton
        {
            get => _showLocationDescriptionEditorButton;
            set => SetProperty(ref _showLocationDescriptionEditorButton, value);
        }

        public bool ShowLocationDescriptionEditorWarning
        {
            get => _showLocationDescriptionEditorWarning;
            set => SetProperty(ref _showLocationDescriptionEditorWarning, value);
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            _editPrimitivePropertyPackage = parameters.As<EditPrimitivePropertyPackage>();
            PropertyName = _editPrimitivePropertyPackage.PropertyName;
            OriginalValue = _editPrimitivePropertyPackage.OriginalValue;
            NewValue = _editPrimitivePropertyPackage.NewValue;
            SkipChangeReason = _editPrimitivePropertyPackage.SkipChangeReason;
            ChangeReasons.Clear();
            ChangeReasons.AddRange(_editPrimitivePropertyPackage.ChangeReasons.SortByRankIEnumerable());
            SelectedChangeReason = _editPrimitivePropertyPackage.SelectedChangeReason;
            CanCarryEdit = _editPrimitivePropertyPackage.CanCarryEdit;
            ShowLocationDescriptionEditorButton = _editPrimitivePropertyPackage.ShowLocationDescriptionEditorButton;
            // The warning is shown only when the editor button is offered and the current value
            // does not parse as a location description.
            ShowLocationDescriptionEditorWarning = ShowLocationDescriptionEditorButton && !LocationDescriptionParser.TryParse(NewValue, out _);
        }
        public EditPrimitivePropertyDialogViewModel()
        {
            // SaveCommand comes from the base class. This adds re-evaluation whenever NewValue
            // or its Verification changes.
            SaveCommand = SaveCommand.ObservesProperty(()=>NewValue).ObservesProperty(()=>Verification);
            EditInLocEditorCommand = new DelegateCommand(ExecuteEditInLocEditorCommand);
        }

        /// <summary>
        /// Closes as a cancel with DoEditInLocEditor set, leaving the caller to open the location
        /// description editor instead of saving.
        /// </summary>
        protected void ExecuteEditInLocEditorCommand()
        {
            _editPrimitivePropertyPackage.Result = EditResult.Cancel;
            _editPrimitivePropertyPackage.DoEditInLocEditor = true;
            Close(_editPrimitivePropertyPackage);
        }

        
        protected override void ExecuteCancelCommand()
        {
            _editPrimitivePropertyPackage.Result = EditResult.Cancel;
            Close(_editPrimitivePropertyPackage);
        }

        protected override void ExecuteSaveCommand()
        {
            _editPrimitivePropertyPackage.Result = EditResult.Save;
            _editPrimitivePropertyPackage.NewValue = NewValue;
            _editPrimitivePropertyPackage.SelectedChangeReason = SelectedChangeReason;
            _editPrimitivePropertyPackage.CarryEdit = CarryToNext;
            Close(_editPrimitivePropertyPackage);
        }

        /// <summary>
        /// Empty or null text is always accepted, and types other than Integer and Decimal get no
        /// check. Parsing uses the current culture's number rules. Under Integer, "12.5" yields
        /// "'12.5' is not a valid Integer".
        /// </summary>
        protected void Verify()
        {
            string verification = null;
            switch (_editPrimitivePropertyPackage.EditPrimitiveType)
            {
                case EditPrimitiveType.Integer:
                    if (!string.IsNullOrEmpty(NewValue) && !int.TryParse(NewValue, out _))
                        verification = "'"+NewValue+"' is not a valid Integer";
                    break;
                case EditPrimitiveType.Decimal:
                    if (!string.IsNullOrEmpty(NewValue) && !decimal.TryParse(NewValue, out _))
                        verification = "'" + NewValue + "' is not a valid Decimal";
                    break;
            }

            // Setting Verification notifies SaveCommand, which observes it, so Save is disabled or
            // re-enabled straight away.
            Verification = verification;
        }
    }
}
