using CyvoTro.Freedom.NavigationParameters;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    /// <summary>
    /// Edits the TextEntryDialogPackage passed in and returns that same instance with Text
    /// replaced.
    /// </summary>
    public class TextEntryDialogViewModel : BindableBase, IDialogAware
    {
        public event Action<IDialogParameters> RequestClose;

        private CyvoTro.Freedom.NavigationParameters.TextEntryDialogPackage _package;
        private string _text;
        private string _title;
        private string _placeholder;
        private string _message;
        private bool _allowEmptyText;
        private bool _isNumeric;

        /// <summary>
        /// The dialog title.
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// The dialog message. This can be used as dialog instructions.
        /// </summary>
        public string Message
        {
            get => _message;
            set
            {
                SetProperty(ref _message, value);
                RaisePropertyChanged(nameof(ShowMessage));
            }
        }

        /// <summary>
        /// Read only property to indicate whether the message string is set. This is a convenience bound property.
        /// </summary>
        public bool ShowMessage => !string.IsNullOrEmpty(Message);

        /// <summary>
        /// The text in the text box.
        /// </summary>
        public string Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        /// <summary>
        /// The text in the empty text box.
        /// </summary>
        public string Placeholder
        {
            get => _placeholder;
            set => SetProperty(ref _placeholder, value);
        }

        /// <summary>
        /// Limits keyboard input to numeric characters.
        /// </summary>
        public bool IsNumeric
        {
            get => _isNumeric;
            set => SetProperty(ref _isNumeric, value);
        }

        /// <summary>
        /// Cancels this dialog.
        /// </summary>
        public DelegateCommand CancelCommand { get; }

        /// <summary>
        /// Command called when this dialog is closing.
        /// </summary>
        public DelegateCommand OkCommand { get; }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // With no package the dialog closes at once with null parameters, and OkCommand is
            // never usable.
            if(!parameters.ContainsKey(CyvoTro.Freedom.NavigationParameters.TextEntryDialogPackage.Key))
            {
                RequestClose?.Invoke(null);
                return;
            }

            _package = parameters.GetValue<CyvoTro.Freedom.NavigationParameters.TextEntryDialogPackage>(CyvoTro.Freedom.NavigationParameters.TextEntryDialogPackage.Key);

            Title = _package.Title;
            Text = _package.Text;
            Placeholder = _package.Placeholder;
            // Must be set before RaiseCanExecuteChanged below. The OK check reads this field, and
            // the field is not an observed property.
            _allowEmptyText = _package.AllowEmptyText;
            Message = _package.Message;
            IsNumeric = _package.IsNumeric;
            OkCommand.RaiseCanExecuteChanged();
        }

        public TextEntryDialogViewModel()
        {
            CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(null));
            OkCommand = new DelegateCommand(() =>
            {
                // Writes into the caller's package object, which is then returned under the same
                // key.
                _package.Text = Text;

                RequestClose?.Invoke(new DialogParameters() { { CyvoTro.Freedom.NavigationParameters.TextEntryDialogPackage.Key, _package } });
            },
                    () => !string.IsNullOrEmpty(Text) ||
                          _allowEmptyText)
                .ObservesProperty(() => Text);
        }
    }
}
