/*
 * Base view model for a dialog that edits one property together with a change reason. Subclasses
 * supply CanSave, the open logic and the save and cancel actions, and set PropertyName, which also
 * drives the title. SaveCommand is enabled only while CanSave is true, and CanSave is re-checked
 * each time SelectedChangeReason is assigned. Subclasses end the dialog by calling Close, which
 * raises RequestClose for the dialog host.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    public abstract class AbstractEditPropertyDialogViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Read by SaveCommand as its can-execute test, and re-read each time a change notification
        /// for CanSave is raised.
        /// </summary>
        public abstract bool CanSave { get; }
        
        private ILookupItem _selectedChangeReason;
        private string _propertyName;
        private bool _skipChangeReason;

        public abstract void OnDialogOpened(IDialogParameters parameters);

        public ObservableCollection<ILookupItem> ChangeReasons { get; } = new ObservableCollection<ILookupItem>();

        public string Title => $"{AppResources.Edit} {PropertyName}";

        public string PropertyName
        {
            get => _propertyName;

            protected set
            {
                SetProperty(ref _propertyName, value);
                // Title is computed from PropertyName, so it needs its own notification or a bound
                // title would keep the old name.
                RaisePropertyChanged(nameof(Title));
            }
        }

        public ILookupItem SelectedChangeReason
        {
            get => _selectedChangeReason;
            set
            {
                SetProperty(ref _selectedChangeReason, value);
                // This is raised on every assignment, even when SetProperty found the same value,
                // so subclasses can base CanSave on the chosen reason.
                RaisePropertyChanged(nameof(CanSave));
            }
            
        }

        public bool SkipChangeReason
        {
            get => _skipChangeReason;
            set => SetProperty(ref _skipChangeReason, value);
        }

        public event Action<IDialogParameters> RequestClose;

        public DelegateCommand SaveCommand { get; protected set; }

        public DelegateCommand CancelCommand { get; protected set; }

        public AbstractEditPropertyDialogViewModel()
        {
            // ObservesProperty makes the command re-query CanSave whenever a PropertyChanged for
            // CanSave is raised on this object.
            SaveCommand = new DelegateCommand(ExecuteSaveCommand, () => CanSave)
                          .ObservesProperty(() => CanSave);
            CancelCommand = new DelegateCommand(ExecuteCancelCommand);
        }

        protected abstract void ExecuteCancelCommand();
        protected abstract void ExecuteSaveCommand();

        protected virtual void Close(IDialogParameters parameters)
        {
            // With no subscriber attached, Close does nothing.
            RequestClose?.Invoke(parameters);
        }

        /// <summary>
        /// Closing is never vetoed.
        /// </summary>
        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }
    }
}
