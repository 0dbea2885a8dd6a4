/*
 * Runs a Prism dialog that collects confined-space entry details: a permit number, fire watch and
 * time keeper names, and a signature for each. It works on a ConfinedSpaceDialogPackage that the
 * caller passes in, and shows that package's ConfinedSpace code as the title and its notice as the
 * message. The Done command stays disabled until every field the ConfinedSpace flags as required
 * has a value. Done writes all six values back into the same package and closes with it. Cancel,
 * or opening without a package, closes with null parameters.
 */
using System;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.NavigationParameters;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    class ConfinedSpaceDialogViewModel :BindableBase, IDialogAware
    {
        /// <summary>
        /// Set only in OnDialogOpened; ExecuteDoneCommand writes into and returns this same
        /// instance, so Done relies on a package having been received.
        /// </summary>
        private ConfinedSpaceDialogPackage _package;
        private string _permitNumber;
        private byte[] _permitSignature;
        private string _fireWatch;
        private byte[] _fireWatchSignature;
        private string _timeKeeper;
        private byte[] _timeKeeperSignature;
        private ConfinedSpace _confinedSpace;
        /// <summary>
        /// Raised with null for cancel or a missing package, and with a parameter set holding the
        /// filled package on Done.
        /// </summary>
        public event Action<IDialogParameters> RequestClose;

        public ConfinedSpace ConfinedSpace
        {
            get => _confinedSpace;
            protected set => SetProperty(ref _confinedSpace, value);
        }

        /// <summary>
        /// Derived from ConfinedSpace, so setting ConfinedSpace does not notify it; OnDialogOpened
        /// raises Title and Message by name after assigning.
        /// </summary>
        public string Title => ConfinedSpace?.Code;

        public string Message => ConfinedSpace?.Notice;

        public string PermitNumber
        {
            get => _permitNumber;
            // Each of the six input setters only stores the value and re-queries DoneCommand,
            // because CheckDoneEnabled reads these fields and nothing else tells the command they
            // changed.
            set
            {
                _permitNumber = value;
                DoneCommand.RaiseCanExecuteChanged();
            }
        }

        public byte[] PermitSignature
        {
            get => _permitSignature;
            set
            {
                _permitSignature = value;
                DoneCommand.RaiseCanExecuteChanged();
            }
        }

        public string FireWatch
        {
            get => _fireWatch;
            set
            {
                _fireWatch = value;
                DoneCommand.RaiseCanExecuteChanged();
            }
        }

        public byte[] FireWatchSignature
        {
            get => _fireWatchSignature;
            set
            {
                _fireWatchSignature = value;
                DoneCommand.RaiseCanExecuteChanged();
            }
        }

        public string TimeKeeper
        {
            get => _timeKeeper;
            set
            {
                _timeKeeper = value;
                DoneCommand.RaiseCanExecuteChanged();
            }
        }

        public byte[] TimeKeeperSignature
        {
            get => _timeKeeperSignature;
            set
            {
                _timeKeeperSignature = value;
                DoneCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand DoneCommand { get; }
        public DelegateCommand CancelCommand { get; }

        public ConfinedSpaceDialogViewModel()
        {
            CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(null));
            DoneCommand = new DelegateCommand(ExecuteDoneCommand, CheckDoneEnabled);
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
            // Without the package key the dialog closes at once and returns before GetValue,
            // leaving _package null.
            if (!parameters.ContainsKey(ConfinedSpaceDialogPackage.Key))
            {
                RequestClose?.Invoke(null);
                return;
            }
            _package = parameters.GetValue<ConfinedSpaceDialogPackage>(ConfinedSpaceDialogPackage.Key);
            ConfinedSpace = _package.ConfinedSpace;
            // A new ConfinedSpace brings new required flags, so the command state is re-checked.
            DoneCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged("Title");
            RaisePropertyChanged("Message");
        }

        private void ExecuteDoneCommand()
        {
            _package.PermitNumber = PermitNumber;
            _package.PermitSignature = PermitSignature;
            _package.FireWatch = FireWatch;
            _package.FireWatchSignature = FireWatchSignature;
            _package.TimeKeeper = TimeKeeper;
            _package.TimeKeeperSignature = TimeKeeperSignature;
            // The package goes back under the same key it arrived with, now carrying the entered
            // values.
            RequestClose?.Invoke(new DialogParameters{{ConfinedSpaceDialogPackage.Key, _package}});
        }

        /// <summary>
        /// Disabled until a ConfinedSpace is loaded. Required names must contain a non-whitespace
        /// character, so "  " fails. Required signatures only need to be non-null, so an empty
        /// array passes. For example, with only FireWatchRequired set, FireWatch "Ann" enables Done
        /// even when every other field is null.
        /// </summary>
        private bool CheckDoneEnabled()
        {
            if(ConfinedSpace==null)
                return false;
            if (ConfinedSpace.FireWatchRequired && string.IsNullOrWhiteSpace(FireWatch))
                return false;
            if (ConfinedSpace.PermitNumberRequired && string.IsNullOrWhiteSpace(PermitNumber))
                return false;
            if (ConfinedSpace.TimeKeeperRequired && string.IsNullOrWhiteSpace(TimeKeeper))
                return false;
            if (ConfinedSpace.FireWatchSignatureRequired && FireWatchSignature == null)
                return false;
            if (ConfinedSpace.PermitSignatureRequired && PermitSignature == null)
                return false;
            if (ConfinedSpace.TimeKeeperSignatureRequired && TimeKeeperSignature == null)
                return false;
            return true;
        }
    }
}
