/*
 * Shows a list of string choices and closes as soon as one is picked. Setting SelectedChoice
 * writes the value into the package received on open and returns that package under its key.
 * Cancel, or opening without a package, closes with null parameters. Title and Message each raise
 * a change for their derived Show flag so the view can hide empty text.
 */
using System;
using System.Collections.ObjectModel;
using Cyvotro.Common.Extensions.Enumerable;
using CyvoTro.Freedom.NavigationParameters;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public class ChoiceDialogViewModel : BindableBase, IDialogAware
    {
        private ChoiceDialogPackage _package;

        public event Action<IDialogParameters> RequestClose;

        public string SelectedChoice
        {
            // Always reads as null, so the setter acts only as a trigger that closes the dialog.
            get => null;
            set
            {
                // A null value, such as a cleared selection, is ignored and the dialog stays open.
                if (value == null)
                {
                    return;
                }

                var dp = new DialogParameters();
                // This relies on _package set in OnDialogOpened, so a choice is only meaningful
                // after the dialog has opened with a package.
                _package.SelectedChoice = value;
                dp.Add(ChoiceDialogPackage.Key, _package);
                RequestClose?.Invoke(dp);
            }
        }

        public bool ShowTitle => !string.IsNullOrEmpty(Title);

        string _title;
        public string Title
        {
            get => _title;
            set
            {
                SetProperty(ref _title, value);
                // ShowTitle is derived and has no setter of its own, so its change is raised here
                // by hand.
                RaisePropertyChanged(nameof(ShowTitle));
            }
        }

        public bool ShowMessage => !string.IsNullOrEmpty(Message);
        string _message;
        public string Message
        {
            get => _message;
            set
            {
                SetProperty(ref _message, value);
                RaisePropertyChanged(nameof(ShowMessage));
            }
        }
        bool _canCancel;
        public bool CanCancel
        {
            get => _canCancel;
            set => SetProperty(ref _canCancel, value);
        }
        public ObservableCollection<string> Choices { get; } = new ObservableCollection<string>();

        public DelegateCommand CancelCommand { get; }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (!parameters.ContainsKey(ChoiceDialogPackage.Key))
            {
                // A missing package closes the dialog with null parameters, the same result as
                // Cancel.
                RequestClose?.Invoke(null);
                return;
            }
            var package = parameters.GetValue<ChoiceDialogPackage>(ChoiceDialogPackage.Key);
            Title = package.Title;
            Message = package.Message;
            // AddRange appends to the existing collection instead of replacing it.
            Choices.AddRange(package.Choices);
            CanCancel = package.CanCancel;
            _package = package;
        }

        public ChoiceDialogViewModel()
        {
            CancelCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(null);
            });
        }
    }
}
