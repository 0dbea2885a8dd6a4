/*
 * Edits a single smart flag property value, either as free text or from a list of choices. It is
 * set up by a SmartFlagPropertyEditDialogPackage passed under its Key, and opening seeds TextEntry
 * with the package's current entry. Typing narrows the choices on offer. Picking a non-blank
 * choice closes the dialog at once with that choice, while OK closes it with the typed text. Both
 * paths write Entry and CarryEdit onto the package received on open and return it under the same
 * key, while Cancel or a missing package closes with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class SmartFlagPropertyEditDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Recomputed by CheckOkEnabled on every TextEntry change. OkCommand has no can-execute
        /// predicate, so the view learns whether OK is enabled only through this flag.
        /// </summary>
        private bool _isOkEnabled;
        private string _textEntry;
        private string _selectedChoice;
        private bool _isEditableChoice;
        private bool _isNumeric;
        private string _message;
        private string _title;
        /// <summary>
        /// Starts as an empty list, but OnDialogOpened replaces it with the package's list, which
        /// may be null.
        /// </summary>
        private List<string> _choices = new List<string>();
        /// <summary>
        /// Defaults to carrying the edit forward unless the user clears it.
        /// </summary>
        private bool _carryToNext = true;
        private bool _canCarryEdit = true;
        private SmartFlagPropertyEditDialogPackage _package;

        public event Action<IDialogParameters> RequestClose;

        public SmartFlagPropertyEditDialogViewModel()
        {

            CancelCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(null);
            });

            OkCommand = new DelegateCommand(ExecuteOkCommand);
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Message
        {
            get => _message;
            set
            {
                SetProperty(ref _message, value);
                RaisePropertyChanged(nameof(HasMessage));
            }
        }

        public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
        public string TextEntry
        {
            get => _textEntry;
            set
            {
                SetProperty(ref _textEntry, value);
                // The check depends on Choices, IsEditableChoice and SelectedChoice as they are
                // right now. Changing any of those later does not re-run it.
                CheckOkEnabled();
                // The filtered list depends on the text, so a change is raised for it with every
                // keystroke.
                RaisePropertyChanged(nameof(AvailableChoices));
            }
        }
        public List<string> Choices
        {
            get => _choices;
            set
            {
                SetProperty(ref _choices, value);
                RaisePropertyChanged(nameof(AvailableChoices));
                RaisePropertyChanged(nameof(IsChoice));
            }
        }

        /// <summary>
        /// Rebuilt by Filter on every read rather than cached.
        /// </summary>
        public List<string> AvailableChoices => Filter(TextEntry, Choices);

        public string SelectedChoice
        {
            get => _selectedChoice;
            set
            {
                SetProperty(ref _selectedChoice, value);
                // Selecting a non-blank choice commits it immediately; setting null or blank only
                // stores it.
                if (!string.IsNullOrWhiteSpace(SelectedChoice))
                {
                    _package.Entry = SelectedChoice;
                    _package.CarryEdit = CarryToNext;
                    var dialogParameters = new DialogParameters();
                    dialogParameters.Add(SmartFlagPropertyEditDialogPackage.Key, _package);
                    RequestClose?.Invoke(dialogParameters);
                }
            }
        }

        public bool IsChoice => Choices != null && Choices.Any();
        public bool IsNumeric
        {
            get => _isNumeric;
            set => SetProperty(ref _isNumeric, value);
        }
        public bool CarryToNext
        {
            get => _carryToNext;
            set => SetProperty(ref _carryToNext, value);
        }

        public bool IsOkEnabled
        {
            get => _isOkEnabled;
            set => SetProperty(ref _isOkEnabled, value);
        }

        public bool IsEditableChoice
        {
            get => _isEditableChoice;
            set => SetProperty(ref _isEditableChoice, value);
        }

        public bool CanCarryEdit
        {
            get => _canCarryEdit;
            set => SetProperty(ref _canCarryEdit, value);
        }

        public DelegateCommand CancelCommand { get; }
        public DelegateCommand OkCommand { get; }

        /// <summary>
        /// A blank filter returns the list unchanged, which may be null. Otherwise items that start
        /// with the text come first, then items that only contain it, each group in list order. For
        /// example, "ab" over [cab, abc, xyz, abd] gives [abc, abd, cab].
        /// </summary>
        private List<string> Filter(string f, List<string> c)
        {
            if (string.IsNullOrWhiteSpace(f))
            {
                return c;
            }

            if (c == null)
            {
                return null;
            }

            List<string> ret = new List<string>();
            // StartsWith(string) compares under the current culture and Contains compares
            // ordinally; both are case-sensitive.
            ret.AddRange(c.Where(s => s.StartsWith(f)));
            ret.AddRange(c.Where(s => s.Contains(f) && !ret.Contains(s)));
            return ret;
        }

        private void CheckOkEnabled()
        {
            // Free-text mode applies when there are no choices or the choices are editable, and
            // any non-blank text is then enough. Otherwise the text must equal SelectedChoice
            // exactly.
            if (Choices == null || !Choices.Any() || IsEditableChoice)
            {
                IsOkEnabled = !string.IsNullOrWhiteSpace(TextEntry);
            }
            else
            {
                IsOkEnabled = !string.IsNullOrWhiteSpace(TextEntry) && TextEntry == SelectedChoice;
            }
        }

        private void ExecuteOkCommand()
        {
            // Relies on OnDialogOpened having stored a package; the same package is filled in and
            // returned.
            _package.Entry = TextEntry;
            _package.CarryEdit = CarryToNext;
            var dialogParameters = new DialogParameters();
            dialogParameters.Add(SmartFlagPropertyEditDialogPackage.Key, _package);
            RequestClose?.Invoke(dialogParameters);
        }
        #region IDialogAware Boilerplate

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.TryGetValue(SmartFlagPropertyEditDialogPackage.Key, out SmartFlagPropertyEditDialogPackage package))
            {
                _package = package;
                Title = _package.Title;
                Message = _package.Message;
                // Choices and IsEditableChoice are assigned before TextEntry, because setting
                // TextEntry runs CheckOkEnabled, which reads them.
                Choices = _package.Choices;
                IsNumeric = _package.IsNumeric;
                CanCarryEdit = _package.CanCarryEdit;
                IsEditableChoice = _package.IsEditableChoice;
                TextEntry = _package.Entry;
            }
            else
            {
                // Without a package there is nothing to edit or return, so the dialog closes with
                // null.
                RequestClose?.Invoke(null);
            }

        }
        #endregion
    }
}
