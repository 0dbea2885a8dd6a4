/*
 * Backs the page that creates or edits a data connection. BuildConnection turns the form fields
 * into a fresh Connection, which both Test and Save use. GetDatabases then makes that connection
 * current just long enough to ask its service for database names, and afterwards restores the
 * previous one. Save also checks that the name is unique, matches the returned names against the
 * local database copies, stores the connection and switches to it. A Microsoft sign-in result
 * replaces the typed user name and password when the connection is built, and IsBusy keeps Test
 * and Save from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Navigation;

namespace CyvoTro.Freedom.ViewModels
{
    /// <summary>
    /// Creates a data connection, or edits the one passed under the "Connection" parameter. Save
    /// lists the service's databases, stores the connection with them, makes it the default and
    /// current one and opens the home page.
    /// </summary>
    public class ConnectionConfigurationPageViewModel : ViewModelBase
    {
        private readonly IConnectionManager _connectionManager;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly IAuthService _authService;
        private readonly IChateauWebApiClient _client;
        /// <summary>
        /// The connection passed in for editing, or null for a new one; BuildConnection copies its
        /// ids, local databases and selected database so that an edit keeps them.
        /// </summary>
        private Connection _connection;
        private string _userName;
        private string _password;
        private string _connectionName;
        private string _freedomServiceUrl;
        private string _message;
        private bool _chateauCloud;
        private bool _passwordVisible;
        private bool _isBusy;
        private bool _isMsalBusy;
        /// <summary>
        /// Set by sign-in, or rebuilt from a stored token in Initialize; non-null means
        /// BuildConnection uses its user name and token instead of the typed credentials.
        /// </summary>
        private MsalAuthenticationResult _microsoftAuthenticationResult;

        public ConnectionConfigurationPageViewModel(INavigationService navigationService, ILoggingService loggingService,
            IConnectionManager connectionManager, IDatabaseProvider databaseProvider, IAuthService authService,
            IChateauWebApiClient client) : base(navigationService, loggingService)
        {
            _connectionManager = connectionManager;
            _databaseProvider = databaseProvider;
            _authService = authService;
            _client = client;
            ShowPasswordCommand = new DelegateCommand(() => PasswordVisible = !PasswordVisible);
            MsalSignInCommand = new DelegateCommand(async () => await MsalSignIn());
            MsalSignOutCommand = new DelegateCommand(async () => await MsalSignOut());
            // Test and Save can execute only while IsBusy is false; ObservesProperty re-queries
            // that condition each time IsBusy changes, so both buttons are disabled during a
            // database listing or a save.
            TestCommand = new DelegateCommand(async () => await Test(), () => !IsBusy).ObservesProperty(() => IsBusy);
            SaveCommand = new DelegateCommand(async () => await Save(), () => !IsBusy).ObservesProperty(() => IsBusy);
        }

        public string UserName
        {
            get => _userName;
            set => SetProperty(ref _userName, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public bool PasswordVisible
        {
            get => _passwordVisible;
            set => SetProperty(ref _passwordVisible, value);
        }

        public string ConnectionName
        {
            get => _connectionName;
            set => SetProperty(ref _connectionName, value);
        }

        /// <summary>
        /// When set, the connection uses the cloud service and the typed URL is not used.
        /// </summary>
        public bool ChateauCloud
        {
            get => _chateauCloud;
            set => SetProperty(ref _chateauCloud, value);
        }

        public string FreedomServiceUrl
        {
            get => _freedomServiceUrl;
            set => SetProperty(ref _freedomServiceUrl, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public bool IsMsalBusy
        {
            get => _isMsalBusy;
            set => SetProperty(ref _isMsalBusy, value);
        }

        public MsalAuthenticationResult MicrosoftAuthenticationResult
        {
            get => _microsoftAuthenticationResult;
            set
            {
                SetProperty(ref _microsoftAuthenticationResult, value);
                // SignedInWithMicrosoft has no setter of its own, so its change is announced here
                // whenever the result is replaced.
                RaisePropertyChanged(nameof(SignedInWithMicrosoft));
            }
        }

        public bool SignedInWithMicrosoft => MicrosoftAuthenticationResult != null;

        public ICommand ShowPasswordCommand { get; }
        public ICommand MsalSignInCommand { get; }
        public ICommand MsalSignOutCommand { get; }
        public ICommand TestCommand { get; }
        public ICommand SaveCommand { get; }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            // A null parameter collection or a missing Connection entry leaves every field empty,
            // which is the new-connection case.
            _connection = parameters?.GetValue<Connection>("Connection");
            if (_connection == null)
            {
                return;
            }

            ConnectionName = _connection.Name;
            // Cloud mode is inferred by comparing the stored URL with the cloud constant; any
            // other URL shows as a typed service URL.
            ChateauCloud = _connection.FreedomUrl == Constants.ChateauCloudFreedomServiceUrl;
            FreedomServiceUrl = _connection.FreedomUrl;
            UserName = _connection.Credentials?.UserName;
            Password = _connection.Credentials?.Password;
            // A stored token means the connection signs in with Microsoft as the stored user.
            if (!string.IsNullOrWhiteSpace(_connection.Credentials?.MsalToken))
            {
                // A missing expiration becomes default(DateTime), because Expires is not nullable.
                MicrosoftAuthenticationResult = new MsalAuthenticationResult
                {
                    Username = _connection.Credentials.UserName,
                    AccessToken = _connection.Credentials.MsalToken,
                    Expires = _connection.Credentials.MsalTokenExpiration ?? default(DateTime)
                };
            }
        }

        private async Task MsalSignIn()
        {
            IsMsalBusy = true;
            try
            {
                MicrosoftAuthenticationResult = await _authService.SignInAsync();
                // A null result means sign-in did not complete; SignedInWithMicrosoft then stays
                // false, so the typed user name is required again.
                if (MicrosoftAuthenticationResult == null)
                {
                    Message = AppResources.AuthorizationFailed;
                }
            }
            finally
            {
                // Reset in finally so that the busy indicator clears even if the call throws.
                IsMsalBusy = false;
            }
        }

        private async Task MsalSignOut()
        {
            IsMsalBusy = true;
            try
            {
                await _authService.SignOutAsync();
                // Cleared only after SignOutAsync returns; if that call throws, the previous
                // result stays and the connection still counts as signed in.
                MicrosoftAuthenticationResult = null;
            }
            finally
            {
                IsMsalBusy = false;
            }
        }

        /// <summary>
        /// Only reports the database names found; nothing is stored and the edited connection is
        /// not changed.
        /// </summary>
        private async Task Test()
        {
            var connection = BuildConnection();
            if (connection == null)
            {
                return;
            }

            var databases = await GetDatabases(connection);
            if (databases != null)
            {
                // Example: the names Main and Archive produce the Database text followed by ":
                // Main, Archive".
                Message = AppResources.Database + ": " + string.Join(", ", databases);
            }
        }

        private async Task Save()
        {
            var connection = BuildConnection();
            if (connection == null)
            {
                return;
            }

            // The name is unique among connections (the table replaces a row of the same name).
            if (_connectionManager.GetConnectionSettings().Any(c => c.Id != connection.Id && string.Equals(c.Name, connection.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Message = AppResources.Error + ": " + AppResources.ConnectionName;
                return;
            }

            // The duplicate check comes first, so a name clash is reported without contacting the
            // service. A null list means GetDatabases has already set an error message.
            var databases = await GetDatabases(connection);
            if (databases == null)
            {
                return;
            }

            // An empty list would leave no database to select, so the save stops here.
            if (!databases.Any())
            {
                Message = AppResources.SelectADatabase;
                return;
            }

            // Known databases keep their local copy and check-out; new ones get a path of their own.
            var localDatabases = databases.Select(name => connection.LocalDatabases.FirstOrDefault(d => d.Name == name) ?? new LocalDatabase
            {
                Id = Guid.NewGuid(),
                ConnectionId = connection.Id,
                Name = name,
                Path = _connectionManager.GetLocalDatabasePath(connection.Name, name)
            }).ToList();
            // Example: the connection has stored copies A and B, and the service returns B and C.
            // B is reused as stored, C gets a new id and a path from GetLocalDatabasePath, and A
            // is dropped. Names must match exactly, including case. If the previously selected
            // copy was A, the selection falls back to the first in the list, here B; First cannot
            // fail because the list is non-empty.
            connection.SelectedDatabase = localDatabases.FirstOrDefault(d => d.Id == connection.SelectedDatabase?.Id) ?? localDatabases.First();
            connection.LocalDatabases = localDatabases;

            // IsBusy is raised again because GetDatabases cleared it in its finally block.
            IsBusy = true;
            try
            {
                // Written whole, so the credentials of an edited connection are stored too.
                _databaseProvider.GetConnectionDatabase().Connections.InsertOrUpdate(connection);
                // The connection is saved before it is made default and current. A failure in any
                // of the three steps is logged and shown, and ends the save without navigating.
                _connectionManager.SetDefaultConnection(connection);
                await _connectionManager.SetCurrentConnection(connection, true);
            }
            catch (Exception e)
            {
                Log.Error("Problem saving the connection", e);
                Message = e.Message;
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // The absolute path replaces the navigation stack with the menu and home pages.
            await Navigate("/MenuPage/NavigationPage/HomePage");
        }

        /// <summary>
        /// The connection as the fields describe it (a copy of the edited one, if any), or null
        /// with a message when a required field is empty.
        /// </summary>
        private Connection BuildConnection()
        {
            // Example: cloud mode with a blank name uses the cloud connection name. A blank name
            // without cloud mode trims to empty and fails the check below.
            var name = string.IsNullOrWhiteSpace(ConnectionName) && ChateauCloud ? Constants.ChateauCloudConnectionName : ConnectionName?.Trim();
            var url = ChateauCloud ? Constants.ChateauCloudFreedomServiceUrl : FreedomServiceUrl?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                Message = string.Format(AppResources.NameIsARequiredField, AppResources.ConnectionName);
                return null;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                Message = string.Format(AppResources.NameIsARequiredField, AppResources.FreedomServiceURL);
                return null;
            }

            // A user name is needed only without Microsoft sign-in; the password may be empty in
            // either case.
            if (!SignedInWithMicrosoft && string.IsNullOrWhiteSpace(UserName))
            {
                Message = string.Format(AppResources.NameIsARequiredField, AppResources.UserName);
                return null;
            }

            // Editing reuses the stored id, and the duplicate-name check in Save skips that id, so
            // a connection never clashes with itself.
            var id = _connection?.Id ?? Guid.NewGuid();
            // ToList gives the new connection its own list, holding the same LocalDatabase
            // objects, so Save can replace it without touching the edited connection's list. With
            // Microsoft sign-in the password is dropped and the user name comes from the sign-in
            // result; otherwise the token fields are null. IsDefault is always true.
            return new Connection
            {
                Id = id,
                Name = name,
                FreedomUrl = url,
                IsDefault = true,
                LocalDatabases = _connection?.LocalDatabases?.ToList() ?? new List<LocalDatabase>(),
                SelectedDatabase = _connection?.SelectedDatabase,
                Credentials = new ConnectionCredentials
                {
                    Id = _connection?.Credentials?.Id ?? Guid.NewGuid(),
                    ConnectionId = id,
                    UserName = SignedInWithMicrosoft ? MicrosoftAuthenticationResult.Username : UserName.Trim(),
                    Password = SignedInWithMicrosoft ? null : Password,
                    MsalToken = MicrosoftAuthenticationResult?.AccessToken,
                    MsalTokenExpiration = MicrosoftAuthenticationResult?.Expires.UtcDateTime
                }
            };
        }

        /// <summary>
        /// Asks the connection's service for its database names. The client calls the current
        /// connection's service, so the connection is current for the call and the previous one
        /// is restored after it. Null, with a message, when the service refuses or is not reached.
        /// </summary>
        private async Task<List<string>> GetDatabases(Connection connection)
        {
            // Setting IsBusy disables Test and Save until the finally block clears it, so two
            // listings cannot overlap.
            IsBusy = true;
            Message = AppResources.Loading3Dot;
            var previous = _connectionManager.CurrentConnectionSetting;
            try
            {
                await _connectionManager.SetCurrentConnection(connection, false);
                var (status, databases) = await _client.TryGetDatabasesAsync(connection.Credentials);
                // A successful status with a null list counts as a failure and falls through to
                // the message below.
                if (status == ChateauApiConnectionStatus.Successful && databases != null)
                {
                    Message = null;
                    return databases.Select(d => d.Name).ToList();
                }

                // Only invalid credentials get the authorization message; every other status reads
                // as a connection failure.
                Message = status == ChateauApiConnectionStatus.InvalidCredentials ? AppResources.AuthorizationFailed : AppResources.ConnectionFailed;
            }
            catch (Exception e)
            {
                Log.Error("Problem listing the databases of " + connection.FreedomUrl, e);
                Message = AppResources.ConnectionFailed;
            }
            finally
            {
                await _connectionManager.SetCurrentConnection(previous, false);
                IsBusy = false;
            }

            return null;
        }
    }
}
