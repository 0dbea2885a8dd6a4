/*
 * Dialog for entering a range of tags, from a first to a last tag, on a flag. Editing either end
 * recounts the range through TagSequenceGenerator and refreshes SaveEnabled. Save returns both
 * ends and the count, and Cancel closes with null.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using CyvoTro.Freedom.Util;
using CyvoTro.Freedom.Resources;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    internal class TagSequenceDialogViewModel : BindableBase, IDialogAware
    {
        public event Action<IDialogParameters> RequestClose;

        private string _firstTag;
        private string _lastTag;
        private int _totalTags;
        private string _title;

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string FirstTag
        {
            get => _firstTag;
            set
            {
                SetProperty(ref _firstTag, value);
                // The count is recomputed on every edit, using whatever the other end holds at
                // that moment.
                SetTotal(FirstTag, LastTag);
                RaisePropertyChanged(nameof(SaveEnabled));
            }
        }

        public string LastTag
        {
            get => _lastTag;
            set 
            {
                SetProperty(ref _lastTag, value);
                SetTotal(FirstTag, LastTag);
                RaisePropertyChanged(nameof(SaveEnabled));
            }
        }

        public int TotalTags
        {
            get => _totalTags;
            set => SetProperty(ref _totalTags, value);
        }

        /// <summary>
        /// Both ends must contain non-whitespace text.
        /// </summary>
        public bool SaveEnabled => !(string.IsNullOrWhiteSpace(FirstTag) || string.IsNullOrWhiteSpace(LastTag));

        private void SetTotal(string first, string second)
        {
            var list = TagSequenceGenerator.Generate(first, second);
            TotalTags = list.Count;
        }

        public DelegateCommand CancelCommand { get; }

        public DelegateCommand SaveCommand { get; }

        public TagSequenceDialogViewModel()
        {
            CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(null));
            // When LastTag is blank the range collapses to a single tag, with FirstTag sent as
            // both ends.
            SaveCommand = new DelegateCommand(() => 
            {
                var p = new DialogParameters();
                p.Add("FirstTag", FirstTag);
                if(!string.IsNullOrWhiteSpace(LastTag))
                {
                    p.Add("LastTag", LastTag);
                }
                else
                {
                    p.Add("LastTag", FirstTag);
                }
                p.Add("TotalTags", TotalTags);
                RequestClose?.Invoke(p);
            });
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Without parameters or a "FlagName" value the dialog keeps its defaults, including an
            // unset title.
            if (parameters == null) return;
            if (!parameters.TryGetValue("FlagName", out string flagName)) return;

            // An existing TagSequence means editing. Its ends are loaded through the setters,
            // which recount, and TotalTags is then overwritten with the stored count.
            if(parameters.TryGetValue("TagSequence", out CyvoTro.Freedom.Data.Models.Flag.TagSequence tagSequence))
            {
                Title = $"{AppResources.EditTagSequenceOnFlag} {flagName}";
                FirstTag = tagSequence.FirstTag;
                LastTag = tagSequence.LastTag;
                TotalTags = tagSequence.TotalTags;
            }
            else
            {
                // When no sequence is passed, a new one is being added.
                Title = $"{AppResources.AddTagSequenceToFlag} {flagName}";
            }
        }
    }
}
