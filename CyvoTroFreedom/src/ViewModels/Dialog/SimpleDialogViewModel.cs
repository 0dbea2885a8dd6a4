/*
 * A general-purpose dialog with a title, a message and up to three buttons, all set from the
 * dialog parameters each time it opens. A button is visible only when its label is not blank.
 * Pressing a button closes the dialog and returns that button's current label under
 * "SelectedButton". The caller therefore tells the choices apart by their text, so two buttons
 * with the same label cannot be distinguished.
 */
using CyvoTro.Freedom.Extensions;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class SimpleDialogViewModel : BindableBase, IDialogAware
    {
        public event Action<IDialogParameters> RequestClose;

        /// <summary>
        /// Placeholder text that is shown only if an opening leaves the title or message unset.
        /// </summary>
        private string _title = "This is an un-initialized title";
        private string _message = "This is an un-initialized message";
        /// <summary>
        /// Only the first button has a default label. OnDialogOpened overwrites it, so it hides if
        /// the parameters give no non-blank label.
        /// </summary>
        private string _choiceOneLabel = "Close";
        private string _choiceTwoLabel;
        private string _choiceThreeLabel;

        public SimpleDialogViewModel()
        {
            ChoiceOneCommand = new DelegateCommand(() =>
            {
                DialogParameters parameters = new DialogParameters();
                // The label is read when the button is pressed, so it reflects whatever text was
                // last set.
                parameters.Add("SelectedButton", ChoiceOneLabel);
                RequestClose?.Invoke(parameters);
            });

            ChoiceTwoCommand = new DelegateCommand(() =>
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("SelectedButton", ChoiceTwoLabel);
                RequestClose?.Invoke(parameters);
            });

            ChoiceThreeCommand = new DelegateCommand(() =>
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("SelectedButton", ChoiceThreeLabel);
                RequestClose?.Invoke(parameters);
            });
        }

        public DelegateCommand ChoiceOneCommand { get; }
        public DelegateCommand ChoiceTwoCommand { get; }
        public DelegateCommand ChoiceThreeCommand { get; }
        public string ChoiceOneLabel
        {
            get => _choiceOneLabel;
            set
            {
                SetProperty(ref _choiceOneLabel, value);
                // ChoiceOneVisible is computed from the label, so its change is raised together
                // with the label's.
                RaisePropertyChanged(nameof(ChoiceOneVisible));
            }
        }
        public bool ChoiceOneVisible => !string.IsNullOrWhiteSpace(ChoiceOneLabel);
        public string ChoiceTwoLabel
        {
            get => _choiceTwoLabel;
            set
            {
                SetProperty(ref _choiceTwoLabel, value);
                RaisePropertyChanged(nameof(ChoiceTwoVisible));
            }
        }
        public bool ChoiceTwoVisible => !string.IsNullOrWhiteSpace(ChoiceTwoLabel);

        public string ChoiceThreeLabel
        {
            get => _choiceThreeLabel;
            set
            {
                SetProperty(ref _choiceThreeLabel, value);
                RaisePropertyChanged(nameof(ChoiceThreeVisible));
            }
        }
        public bool ChoiceThreeVisible => !string.IsNullOrWhiteSpace(ChoiceThreeLabel);

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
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
            // All five properties are reassigned on every opening, so nothing from an earlier
            // opening is kept unless the parameters supply it again.
            ChoiceOneLabel = parameters.GetSafeValue<string>("ChoiceOneLabel");
            ChoiceTwoLabel = parameters.GetSafeValue<string>("ChoiceTwoLabel");
            ChoiceThreeLabel = parameters.GetSafeValue<string>("ChoiceThreeLabel");
            Title = parameters.GetSafeValue<string>("Title");
            Message = parameters.GetSafeValue<string>("Message");
        }

        #endregion
    }
}
