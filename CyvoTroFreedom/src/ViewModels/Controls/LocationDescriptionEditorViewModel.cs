using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.ViewModels.Dialog;
using Cyvotro.Common.Services;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Controls
{
    /// <summary>
    /// The location description editor as a control: the editor dialog's state and commands,
    /// with the REN lists, the Done/Cancel commands and the text given by the hosting view
    /// instead of by dialog parameters.
    /// </summary>
    internal class LocationDescriptionEditorViewModel : LocationDescriptionEditorDialogViewModel
    {
        private ICommand _newRenPassThroughCommand;
        private ICommand _newSubRenPassThroughCommand;

        public LocationDescriptionEditorViewModel(IDialogService dialogService, IDatabaseProvider databaseProvider, ILoggingService loggingService)
            : base(dialogService, databaseProvider, loggingService)
        {
        }

        /// <summary>
        /// The hosting view's command for a new REN, as bound to the control.
        /// </summary>
        public ICommand NewRenPassThroughCommand
        {
            get => _newRenPassThroughCommand;
            set => SetProperty(ref _newRenPassThroughCommand, value);
        }

        /// <summary>
        /// The hosting view's command for a new SubREN, as bound to the control.
        /// </summary>
        public ICommand NewSubRenPassThroughCommand
        {
            get => _newSubRenPassThroughCommand;
            set => SetProperty(ref _newSubRenPassThroughCommand, value);
        }
    }
}
