/*
 * Backs the list of saved connections. Rows are rebuilt from the connection manager each time the
 * page appears, and tapping a row makes it the only checked one. Delete, Connect and Edit all act
 * on the checked row through GetChosen, which shows a prompt when no row is checked. Edit hands
 * the connection to the configuration page under the "Connection" key. Deleting the current
 * connection either reloads the connections or sends the user to create a new one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.ViewModels
{
    /// <summary>
    /// The saved connections: the checked one (or the tapped one) is deleted, connected to or
    /// edited; New opens an empty connection page.
    /// </summary>
    public class ConnectionListPageViewModel : ViewModelBase
    {
        private readonly IConnectionManager _connectionManager;
        private readonly IDialogService _dialogService;
        private List<ConnectionListItemViewModel> _connections;
        private ConnectionListItemViewModel _selectedConnection;

        public ConnectionListPageViewModel(INavigationService navigationService, ILoggingService loggingService,
            IConnectionManager connectionManager, IDialogService dialogService) : base(navigationService, loggingService)
        {
            _connectionManager = connectionManager;
            _dialogService = dialogService;
            DeleteCommand = new DelegateCommand(async () => await Delete());
            ConnectCommand = new DelegateCommand(async () => await Connect());
            EditCommand = new DelegateCommand(async () => await Edit());
            NewCommand = new DelegateCommand(async () => await Navigate("ConnectionConfigurationPage"));
        }

        public List<ConnectionListItemViewModel> Connections
        {
            get => _connections;
            set => SetProperty(ref _connections, value);
        }

        /// <summary>
        /// Tapping a row checks it and unchecks the others.
        /// </summary>
        public ConnectionListItemViewModel SelectedConnection
        {
            get => _selectedConnection;
            set
            {
                SetProperty(ref _selectedConnection, value);
                // A null list is treated as empty, so selecting before the list loads only stores
                // the value.
                foreach (var item in Connections ?? new List<ConnectionListItemViewModel>())
                {
                    item.IsSelected = item == value;
                }
            }
        }

        public ICommand DeleteCommand { get; }
        public ICommand ConnectCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand NewCommand { get; }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Rebuilt on every visit, so edits and additions made on the configuration page show
            // on return.
            Connections = _connectionManager.GetConnectionSettings().Select(c => new ConnectionListItemViewModel(c)).ToList();
            base.OnNavigatedTo(parameters);
        }

        private async Task<ConnectionListItemViewModel> GetChosen()
        {
            // Reads the IsSelected flags rather than SelectedConnection, so it returns whichever
            // row is checked, or null after a prompt when none is.
            var chosen = Connections?.FirstOrDefault(c => c.IsSelected);
            if (chosen == null)
            {
                await _dialogService.ShowOkAsync(AppResources.DataConnections, AppResources.SelectARowFirst);
            }

            return chosen;
        }

        private async Task Delete()
        {
            var chosen = await GetChosen();
            // Short-circuits: with no row chosen no confirmation is shown, and any answer other
            // than Yes cancels.
            if (chosen == null || await _dialogService.ShowYesNoAsync(AppResources.ConfirmDelete, AppResources.AreYouReallySureYouWantToDelete + " " + chosen.Name) != DialogResult.Yes)
            {
                return;
            }

            _connectionManager.DeleteConnection(chosen.Connection);
            // A new list is assigned instead of removing in place, so the property change is
            // raised and the bound view refreshes.
            Connections = Connections.Where(c => c != chosen).ToList();
            // Without the deleted one, the default connection becomes current; with no valid one left
            // (the menu reads its open database) a connection is made first, as on a first start.
            if (_connectionManager.CurrentConnectionSetting?.Id == chosen.Connection.Id)
            {
                // The != true test also catches a missing default connection, where the value is
                // null.
                if (_connectionManager.GetDefaultConnectionSetting()?.IsValid != true)
                {
                    await Navigate("/ConnectionConfigurationPage");
                    return;
                }

                await _connectionManager.ReloadConnections();
            }
        }

        private async Task Connect()
        {
            var chosen = await GetChosen();
            if (chosen == null)
            {
                return;
            }

            // A connection without a database to open is completed on its page first.
            if (!chosen.Connection.IsValid)
            {
                // Edit runs GetChosen again and finds the same checked row, so it opens that
                // connection's page.
                await Edit();
                return;
            }

            // The connection is made default before it becomes current, and the absolute path then
            // resets navigation to the home page.
            _connectionManager.SetDefaultConnection(chosen.Connection);
            await _connectionManager.SetCurrentConnection(chosen.Connection, true);
            await Navigate("/MenuPage/NavigationPage/HomePage");
        }

        private async Task Edit()
        {
            var chosen = await GetChosen();
            if (chosen == null)
            {
                return;
            }

            // The key matches what ConnectionConfigurationPageViewModel.Initialize reads, which
            // puts that page into edit mode.
            await Navigate("ConnectionConfigurationPage", new Prism.Navigation.NavigationParameters { { "Connection", chosen.Connection } });
        }

        public void MainPageNavigate()
        {
            // Navigation is marshalled to the main thread, and open popups are cleared before
            // HomePage is navigated to, in that order.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await NavigationService.ClearPopupStackAsync();
                await Navigate("HomePage");
            });
        }
    }
}
