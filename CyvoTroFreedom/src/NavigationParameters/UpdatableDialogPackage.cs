/*
 * Holds the bindable state for one updatable dialog: texts, button labels, visibility and enabled
 * flags, commands, choices, text entry and a signature, all raising change notifications through
 * Prism's SetProperty. The SetFor methods switch the package between a message, choice list,
 * signature or text-entry layout by resetting flags and then filling values; SetForSignature and
 * SetForTextEntry build on SetForMessage. The setters for TextEntry, Signature and SelectedChoice
 * update related state as they go: they filter Choices from AllChoices, enable the positive
 * button, or run ChoiceSelectedCommand. Close and the default CancelCommand only run CloseCommand,
 * which is never assigned inside this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;


namespace CyvoTro.Freedom.NavigationParameters
{
    public class UpdatableDialogPackage : BindableBase
    {
        private string _title;
    
        /// <summary>
        /// The key under which the package is stored in dialog parameters.
        /// </summary>
        public static string Key => "UpdatableDialogPackage";

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private string _messageTop;

        public string MessageTop
        {
            get => _messageTop;
            set => SetProperty(ref _messageTop, value);
        }

        private string _messageBottom;

        public string MessageBottom
        {
            get => _messageBottom;
            set
            {
                SetProperty(ref _messageBottom, value);
                // IsMessageBottomVisible is computed from MessageBottom, so it must be raised here
                // too, or a bound view would not learn that the bottom message appeared or
                // vanished.
                RaisePropertyChanged(nameof(IsMessageBottomVisible));
            }
        }

        /// <summary>
        /// Blank or whitespace-only text counts as absent.
        /// </summary>
        public bool IsMessageBottomVisible => !string.IsNullOrWhiteSpace(MessageBottom);

        private string _positiveButtonText;

        public string PositiveButtonText
        {
            get => _positiveButtonText;
            set => SetProperty(ref _positiveButtonText, value);
        }

        private bool _isPositiveButtonEnabled;

        public bool IsPositiveButtonEnabled
        {
            get => _isPositiveButtonEnabled;
            set => SetProperty(ref _isPositiveButtonEnabled, value);
        }

        /// <summary>
        /// Both button visibility flags start true, while their enabled flags start false.
        /// </summary>
        private bool _isPositiveButtonVisible = true;

        public bool IsPositiveButtonVisible
        {
            get => _isPositiveButtonVisible;
            set => SetProperty(ref _isPositiveButtonVisible, value);
        }

        private string _negativeButtonText;

        public string NegativeButtonText
        {
            get => _negativeButtonText;
            set => SetProperty(ref _negativeButtonText, value);
        }

        private bool _isNegativeButtonEnabled;

        public bool IsNegativeButtonEnabled
        {
            get => _isNegativeButtonEnabled;
            set => SetProperty(ref _isNegativeButtonEnabled, value);
        }

        private bool _isNegativeButtonVisible = true;

        public bool IsNegativeButtonVisible
        {
            get => _isNegativeButtonVisible;
            set => SetProperty(ref _isNegativeButtonVisible, value);
        }

        private DelegateCommand _positiveCommand;

        private DelegateCommand _negativeCommand;

        private bool _isSignatureVisible;

        private bool _isCancelButtonVisible;

        private DelegateCommand _cancelCommand;

        private bool _isTextEntryVisible;

        private string _textEntry;

        private bool _isChoiceListVisible;
        
        private string _selectedChoice;

        private byte[] _signature;

        private bool _isChoicePickerVisible;

        private bool _verticalButtonList;

        private IList<string> _choices;

        private IList<string> _allChoices;

        public UpdatableDialogPackage()
        {
            // Cancel defaults to Close, which has an effect only once CloseCommand is assigned.
            CancelCommand = new DelegateCommand(() => { Close(); });
        }

        public bool IsCancelButtonVisible
        {
            get => _isCancelButtonVisible;
            set => SetProperty(ref _isCancelButtonVisible, value);
        }

        /// <summary>
        /// Sets the label, enabled state and visibility of each button whose text is non-empty and
        /// hides the other, which keeps its old text. It then sums the visible label lengths,
        /// adding 6 for a visible Cancel button. Above 25 the buttons go vertical: "Save changes"
        /// (12) plus "Discard changes" (15) give 27, so VerticalButtonList becomes true, while "Ok"
        /// plus "Cancel" give 8.
        /// </summary>
        public void SetButtons(string positiveText, string negativeText, bool positiveEnabled = true,
            bool negativeEnabled = true)
        {
            // ok,cancel - 8 chars
            var totalLength = 0;
            if (!string.IsNullOrEmpty(positiveText))
            {
                PositiveButtonText = positiveText;
                IsPositiveButtonEnabled = positiveEnabled;
                IsPositiveButtonVisible = true;
                totalLength += positiveText.Length;
            }
            else
                IsPositiveButtonVisible = false;
            if (!string.IsNullOrEmpty(negativeText))
            {
                NegativeButtonText = negativeText;
                IsNegativeButtonVisible = true;
                IsNegativeButtonEnabled = negativeEnabled;
                totalLength += negativeText.Length;
            }
            else
                IsNegativeButtonVisible = false;
            if (IsCancelButtonVisible)
                totalLength += "Cancel".Length;
            VerticalButtonList = totalLength > 25;
        }

        public bool IsSignatureVisible
        {
            get => _isSignatureVisible;
            set => SetProperty(ref _isSignatureVisible, value);
        }

        public byte[] Signature
        {
            get => _signature;
            set
            {
                SetProperty(ref _signature, value);
                // With EnablePositiveOnSignature, the positive button is enabled only for a
                // non-empty signature. With EnablePositiveOnTextEntryAndSignature, non-blank
                // TextEntry is also required, but any non-null signature counts, even an empty
                // array. That second check runs last, so with both flags on it decides the result.
                if (EnablePositiveOnSignature && _signature != null && _signature.Any())
                    IsPositiveButtonEnabled = true;
                else if (EnablePositiveOnSignature && (_signature == null || !_signature.Any()))
                    IsPositiveButtonEnabled = false;
                if (EnablePositiveOnTextEntryAndSignature && !string.IsNullOrWhiteSpace(_textEntry) && Signature != null)
                    IsPositiveButtonEnabled = true;
                else if (EnablePositiveOnTextEntryAndSignature &&
                         (string.IsNullOrWhiteSpace(_textEntry) || Signature == null))
                    IsPositiveButtonEnabled = false;
            }
        }

        public string TextEntry
        {
            get => _textEntry;
            set
            {
                SetProperty(ref _textEntry, value);
                if (TieTextEntryAndChoices)
                {
                    // With TieTextEntryAndChoices on, Choices is rebuilt from AllChoices, keeping
                    // the entries that start with the text, ignoring case; empty text keeps all of
                    // them. For example, "ab" keeps "Abc" and drops "Cab". AllChoices must be
                    // non-null here, because ToList enumerates it.
                    var filteredChoices = from c in AllChoices
                        where string.IsNullOrEmpty(value) ||
                              c.ToLowerInvariant().StartsWith(value.ToLowerInvariant())
                        select c;
                    Choices = filteredChoices.ToList();
                }

                // The positive-button rules mirror the Signature setter; the text-and-signature
                // rule runs last and wins when both flags are on.
                if (EnablePositiveOnTextEntry && !string.IsNullOrWhiteSpace(_textEntry))
                    IsPositiveButtonEnabled = true;
                else if (EnablePositiveOnTextEntry && string.IsNullOrWhiteSpace(_textEntry))
                    IsPositiveButtonEnabled = false;
                if (EnablePositiveOnTextEntryAndSignature && !string.IsNullOrWhiteSpace(_textEntry) && Signature != null)
                    IsPositiveButtonEnabled = true;
                else if (EnablePositiveOnTextEntryAndSignature &&
                         (string.IsNullOrWhiteSpace(_textEntry) || Signature == null))
                    IsPositiveButtonEnabled = false;
            }
        }

        public bool IsTextEntryVisible
        {
            get => _isTextEntryVisible;
            set => SetProperty(ref _isTextEntryVisible, value);
        }

        public bool TieTextEntryAndChoices { get; set; }
        public bool EnablePositiveOnTextEntry { get; set; }
        public bool EnablePositiveOnTextEntryAndSignature { get; set; }
        public bool EnablePositiveOnSignature { get; set; }

        /// <summary>
        /// True only while SetChoices runs; during that time SelectedChoice skips
        /// ChoiceSelectedCommand.
        /// </summary>
        private bool IsSetting { get; set; }

        public IList<string> AllChoices
        {
            get => _allChoices;
            set => SetProperty(ref _allChoices, value);
        }

        public IList<string> Choices
        {
            get => _choices;
            set => SetProperty(ref _choices, value);
        }

        public string SelectedChoice
        {
            get => _selectedChoice;
            set
            {
                SetProperty(ref _selectedChoice, value);
                // Outside SetChoices, a non-null ChoiceSelectedCommand runs with the new value.
                // Otherwise, when text entry is tied to choices, the selection is copied into
                // TextEntry, which refilters the list. When a command runs, the text is not
                // updated.
                if (!IsSetting && ChoiceSelectedCommand != null)
                    ChoiceSelectedCommand.Execute(SelectedChoice);
                else if (TieTextEntryAndChoices)
                    TextEntry = SelectedChoice;
            }
        }

        public bool IsChoiceListVisible
        {
            get => _isChoiceListVisible;
            set
            {
                SetProperty(ref _isChoiceListVisible, value);
                // Turning the list on turns the picker off, and the picker does the reverse, so at
                // most one is shown. The nested call sets the other flag to false, which does not
                // recurse further.
                if (value)
                    IsChoicePickerVisible = false;
                RaisePropertyChanged(nameof(IsAnyChoiceVisible));
            }

        }

        public bool IsChoicePickerVisible
        {
            get => _isChoicePickerVisible;
            set
            {
                SetProperty(ref _isChoicePickerVisible, value);
                if (value)
                    IsChoiceListVisible = false;
                RaisePropertyChanged(nameof(IsAnyChoiceVisible));
            }
        }

        public bool IsAnyChoiceVisible
        {
            get
            {
                // True only when the list or the picker is shown and Choices has at least one
                // item.
                if ((IsChoicePickerVisible || IsChoiceListVisible) && Choices != null)
                    return Choices.Any();
                else
                    return false;
            }
        }

        public bool VerticalButtonList
        {
            get => _verticalButtonList;
            set => SetProperty(ref _verticalButtonList, value);
        }

        public DelegateCommand PositiveCommand
        {
            get => _positiveCommand;
            set => SetProperty(ref _positiveCommand, value);
        }

        public DelegateCommand NegativeCommand
        {
            get => _negativeCommand;
            set => SetProperty(ref _negativeCommand, value);
        }

        public DelegateCommand CancelCommand
        {
            get => _cancelCommand;
            set => SetProperty(ref _cancelCommand, value);
        }

        public DelegateCommand<string> ChoiceSelectedCommand { get; set; }

        public void SetChoices(IEnumerable<string> choices)
        {
            try
            {
                // IsSetting is held for the whole operation and cleared in finally, even if
                // filling throws.
                IsSetting = true;
                try
                {
                    // Clears both lists while the list view is hidden, then restores its old
                    // visibility. Exceptions raised while clearing are caught and ignored, and
                    // filling still runs.
                    var oldListVisible = IsChoiceListVisible;
                    IsChoiceListVisible = false;
                    AllChoices = null;
                    Choices = null;
                    IsChoiceListVisible = oldListVisible;
                }
                catch (Exception)
                {
                }

                // AllChoices and Choices get separate copies, so filtering Choices later leaves
                // AllChoices whole. A null or empty input leaves both lists null.
                if (choices != null && choices.Any())
                {
                    AllChoices = choices.ToList();
                    Choices = choices.ToList();
                }
            }
            finally
            {
                IsSetting = false;
            }
        }

        public void Close()
        {
            CloseCommand?.Execute();
        }

        public DelegateCommand CloseCommand { get; set; }

        public void SetForMessage(string messageTop,
            DelegateCommand positiveCommand, string positiveButtonText,
            DelegateCommand negativeCommand = null, string negativeButtonText = null,
            string messageBottom = null,
            string title = null,
            bool positiveEnabled = true,
            bool negativeEnabled = true)
        {
            // ok,cancel - 8 chars
            var totalLength = 0;

            // Hides the choice list, the picker, the signature and text entry, and turns off the
            // text-entry rule, so settings from an earlier layout do not carry over.
            IsChoiceListVisible = false;
            IsChoicePickerVisible = false;
            IsSignatureVisible = false;
            IsTextEntryVisible = false;
            EnablePositiveOnTextEntry = false;

            PositiveCommand = positiveCommand;
            PositiveButtonText = positiveButtonText;
            IsPositiveButtonEnabled = positiveEnabled;
            IsPositiveButtonVisible = true;
            // positiveButtonText must be non-null, because its Length is read.
            totalLength += PositiveButtonText.Length;

            // The negative button appears only with both a command and a non-empty label;
            // otherwise its text is cleared.
            if (negativeCommand != null && !string.IsNullOrEmpty(negativeButtonText))
            {
                NegativeCommand = negativeCommand;
                NegativeButtonText = negativeButtonText;
                IsNegativeButtonEnabled = negativeEnabled;
                IsNegativeButtonVisible = true;
                totalLength += NegativeButtonText.Length;
            }
            else
            {
                NegativeButtonText = null;
                IsNegativeButtonVisible = false;
            }

            if (IsCancelButtonVisible)
                totalLength += "Cancel".Length;

            // Same 25-character rule as SetButtons.
            VerticalButtonList = totalLength > 25;

            // An existing Title is kept when the new title is null or empty.
            if (!string.IsNullOrEmpty(title))
                Title = title;

            MessageTop = messageTop;
            MessageBottom = messageBottom;
        }

        public void SetForChoice(string messageTop,
            IEnumerable<string> choices,
            DelegateCommand<string> choiceSelectedCommand,
            string selected = null,
            bool showFilter = false,
            string title = null)
        {
            IsChoicePickerVisible = false;
            IsSignatureVisible = false;
            IsPositiveButtonVisible = false;
            IsNegativeButtonVisible = false;
            // TextEntry is set while TieTextEntryAndChoices still holds its earlier value; only
            // afterwards does the tie follow showFilter. SetChoices then replaces Choices with the
            // full list, so the new list starts unfiltered even when selected is given.
            TextEntry = selected;
            IsTextEntryVisible = showFilter;
            TieTextEntryAndChoices = showFilter;
            
            SetChoices(choices);
            IsChoiceListVisible = true;

            // Assigned after SetChoices, so while the lists are reset the previous command, if
            // any, is still in place and IsSetting keeps it from running.
            ChoiceSelectedCommand = choiceSelectedCommand;
            MessageTop = messageTop;
            // With showFilter, a filter hint is shown below the list; otherwise the bottom message
            // is cleared.
            MessageBottom = showFilter ? Resources.AppResources.EnterTextToFilterTheList : null;
            if (!string.IsNullOrEmpty(title))
                Title = title;
        }

        public void SetForSignature(string messageTop,
            DelegateCommand positiveCommand, string positiveButtonText = "Ok",
            DelegateCommand negativeCommand = null, string negativeButtonText = null,
            string messageBottom = null, string title = null,
            bool positiveEnabled = false,
            bool negativeEnabled = true)
        {
            // The positive label passed on is AppResources.Ok, not positiveButtonText, and
            // positiveEnabled defaults to false. EnablePositiveOnSignature is not set here.
            SetForMessage(messageTop, positiveCommand, Resources.AppResources.Ok, negativeCommand, negativeButtonText, messageBottom, title, positiveEnabled,
                negativeEnabled);
            IsSignatureVisible = true;
        }

        public void SetForTextEntry(string messageTop,
            DelegateCommand positiveCommand, string positiveButtonText,
            DelegateCommand negativeCommand = null, string negativeButtonText = null,
            string messageBottom = null, string title = null,
            bool positiveEnabled = false,
            bool negativeEnabled = true,
            bool enablePositiveOnTextEntry = true,
            string initialText = null)
        {
            SetForMessage(messageTop, positiveCommand, positiveButtonText, negativeCommand, negativeButtonText, messageBottom, title, positiveEnabled,
                negativeEnabled);
            // SetForMessage has just cleared EnablePositiveOnTextEntry, so the initial text is
            // assigned before the rule is switched back on and does not by itself enable the
            // button. The positive button starts with positiveEnabled, which is false by default.
            TextEntry = initialText;
            IsTextEntryVisible = true;
            EnablePositiveOnTextEntry = enablePositiveOnTextEntry;
        }
    }
}
