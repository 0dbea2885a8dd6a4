/*
 * Drives the sync page through three actions. It refreshes the technician list from the web API,
 * first signing in to Microsoft silently or interactively when a token is stored. It makes the
 * connection's local database list match the server's list. It starts a sync whose direction
 * depends on whether the selected database is checked out. Each refresh guards itself with a busy
 * flag that also disables its command, while Sync uses a flag protected by a lock. Before an
 * upload, Sync may ask for a work-performed type and a technician signoff, storing both in the
 * mobile database, and then hands the direction and technician to a progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Implementation;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;
using Xamarin.Essentials;

using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.Util;

namespace CyvoTro.Freedom.ViewModels
{
    internal class SyncPageViewModel : TechDatabaseSelectionViewModel
    {
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        private readonly IConnectionManager _connectionManager;
        private readonly IToastService _toastService;
        /// <summary>
        /// Used only to open the download page when a major or minor update must be installed
        /// before syncing down.
        /// </summary>
        private readonly UpdateService _updateService = new UpdateService();
        private readonly IChateauWebApiClient _client;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly IAuthService _authService;
        /// <summary>
        /// Called after failed or null server responses to show a connection dialog.
        /// </summary>
        private readonly CheckCyvoTroConnection _checkCyvoTroConnection = new CheckCyvoTroConnection();

        /// <summary>
        /// SyncDirection returns one of these two strings, and Sync compares against them by value.
        /// </summary>
        private static readonly string SyncDirectionUp = "Up";
        private static readonly string SyncDirectionDown = "Down";
        
        private bool _techsRefreshing;

        public bool TechsRefreshing
        {
            get => _techsRefreshing;
            set => SetProperty(ref _techsRefreshing, value);
        }

        private bool _databasesRefreshing;

        public bool DatabasesRefreshing
        {
            get => _databasesRefreshing;
            set => SetProperty(ref _databasesRefreshing, value);
        }
        
        /// <summary>
        /// Up when the current connection's selected database is checked out, otherwise Down,
        /// including when no database is selected. It is computed on every read, so the sync dialog
        /// callback raises its change notification to make bindings read it again.
        /// </summary>
        public string SyncDirection => _connectionManager.CurrentConnectionSetting.SelectedDatabase?.CheckedOut == true ? SyncDirectionUp : SyncDirectionDown;

        public ICommand RefreshTechsCommand { get; }
        
        public ICommand RefreshDatabasesCommand { get; }
        
        public ICommand SyncCommand { get; }
        
        /// <summary>
        /// Together with _isSyncing, this lets only one Sync call at a time get past the version
        /// check. Any other call returns at once until the flag is cleared in Sync's finally block.
        /// </summary>
        private readonly object _syncLock = new object();
        private bool _isSyncing;

        public SyncPageViewModel(IDialogService dialogService,
            FreedomContext freedomContext,
            IConnectionManager connectionManager,
            IToastService toastService,
            IChateauWebApiClient client,
            INavigationService navigationService,
            ILoggingService loggingService,
            IDatabaseProvider databaseProvider,
            IAuthService authService,
            IEventAggregator eventAggregator) : base(navigationService, loggingService, dialogService, databaseProvider, freedomContext, connectionManager, eventAggregator)
        {
            _dialogService = dialogService;
            _freedomContext = freedomContext;
            _connectionManager = connectionManager;
            _toastService = toastService;
            _client = client;
            _databaseProvider = databaseProvider;
            _authService = authService;

            // CanExecute is re-evaluated whenever TechsRefreshing changes, so the command is
            // disabled while a refresh runs.
            RefreshTechsCommand = new DelegateCommand(RefreshTechnicians, () => !TechsRefreshing)
                .ObservesProperty(() => TechsRefreshing);
            // Works the same way as the technician command, using DatabasesRefreshing.
            RefreshDatabasesCommand = new DelegateCommand(RefreshDatabases, () => !DatabasesRefreshing)
                .ObservesProperty(() => DatabasesRefreshing);
            // Sync is only enabled with a technician selected. Sync also checks this itself before
            // doing any work.
            SyncCommand = new DelegateCommand(Sync, () => SelectedTech != null)
                .ObservesProperty(() => SelectedTech);
        }

        /// <summary>
        /// Declared async void because it is a command handler. Failures inside the try are
        /// reported through dialogs, and the finally block always clears the busy flag.
        /// </summary>
        private async void RefreshTechnicians()
        {
            // Guards re-entry even when the command is executed directly, as OnNavigatedTo does.
            if (TechsRefreshing)
            {
                return;
            }

            TechsRefreshing = true;

            try
            {
                // Stored technicians are cleared before anything is fetched. If sign-in is
                // cancelled or the fetch fails, the local table stays empty.
                await _databaseProvider.GetMobileDatabase().Technicians.DeleteAllAsync();

                // A stored MSAL token marks this connection as using Microsoft sign-in. A silent
                // sign-in is tried first, and an interactive one follows only if the user agrees.
                if (!string.IsNullOrWhiteSpace(_connectionManager.CurrentConnectionSetting.Credentials.MsalToken))
                {
                    var authResult = await _authService.SignSilentInAsync();
                    if (authResult == null)
                    {
                        var choice = await _dialogService.ShowOkCancelAsync(AppResources.SignInToMicrosoftTitle,
                            AppResources.SignInToMicrosoftMessage);

                        if (choice == DialogResult.Cancel)
                        {
                            // Cancelling leaves without fetching users. The finally block still
                            // resets TechsRefreshing.
                            return;
                        }

                        authResult = await _authService.SignInAsync();
                    }

                    if (authResult != null)
                    {
                        // The new access token and its expiry, converted to UTC, are written to
                        // the current connection setting and saved.
                        _connectionManager.CurrentConnectionSetting.Credentials.MsalToken = authResult.AccessToken;
                        _connectionManager.CurrentConnectionSetting.Credentials.MsalTokenExpiration = authResult.Expires.UtcDateTime;
                        _connectionManager.SaveConnectionSetting(_connectionManager.CurrentConnectionSetting);
                    }
                    else
                    {
                        //MSAL is enabled, but failed to sign in, don't try to continue using the old sign in method
                        return;
                    }
                }

                // A null result is treated below as a connection problem, not as an empty list.
                var chateauUsers = await _client.GetUsersAsync();

                if (chateauUsers != null)
                {
                    await _databaseProvider.GetMobileDatabase().Technicians.InsertAllAsync(chateauUsers);

                    Technicians = await _databaseProvider.GetMobileDatabase().Technicians.GetAllAsync();
                    // Keeps the current technician selected if it is in the new list. Otherwise
                    // the first technician is selected, or null when the list is empty.
                    var selectedTech = Technicians.FirstOrDefault(t => t.Id == _freedomContext.CurrentTech?.Id);
                    SelectedTech = selectedTech ?? Technicians.FirstOrDefault();

                    _toastService.Toast(AppResources.TechniciansUpdateComplete);
                }
                else
                {
                    _checkCyvoTroConnection.CheckInternetConnection(_dialogService);
                }
            }
            catch (ChateauUnauthorizedException)
            {
                _dialogService.ShowOk(AppResources.AuthorizationFailed, AppResources.AuthorizationFailedMesssage);
            }
            catch
            {
                _checkCyvoTroConnection.CheckInternetConnection(_dialogService);
            }
            finally
            {
                TechsRefreshing = false;
            }
        }

        private async void RefreshDatabases()
        {
            if (DatabasesRefreshing)
            {
                return;
            }

            DatabasesRefreshing = true;

            try
            {
                var (error, dbs) = await _client.TryGetDatabasesAsync(_connectionManager.CurrentConnectionSetting.Credentials);

                // A null database list from the server gives null names and is handled as a
                // connection failure. An empty list is a valid answer that clears every local
                // entry.
                var dbNames = dbs?.Select(db => db.Name).ToList();

                var setting = _connectionManager.CurrentConnectionSetting;

                if (dbNames == null)
                {
                    _checkCyvoTroConnection.CheckInternetConnection(_dialogService);
                    return;
                }

                if (dbNames.Any())
                {
                    // Adds a local entry for each server database not yet known, with a new id and
                    // a path built from the connection name and database name.
                    foreach (var database in dbNames)
                    {
                        if (!setting.LocalDatabases.Any(d => d.Name == database))
                        {
                            setting.LocalDatabases.Add(new LocalDatabase
                            {
                                ConnectionId = setting.Id,
                                Id = Guid.NewGuid(),
                                Name = database,
                                Path = _connectionManager.GetLocalDatabasePath(setting.Name, database)
                            });
                        }
                    }

                    // Iterates over a copy so entries can be removed from the live collection.
                    // Local entries the server no longer lists are dropped. For example, local {A,
                    // B} with server {B, C} first becomes {A, B, C}, then {B, C}.
                    foreach (var localDb in setting.LocalDatabases.ToList())
                    {
                        if (!dbNames.Contains(localDb.Name))
                        {
                            setting.LocalDatabases.Remove(localDb);
                        }
                    }

                    // If the selected database was removed, the first remaining one becomes
                    // selected. If no local databases remain, the selection is cleared.
                    if (!setting.LocalDatabases.Contains(setting.SelectedDatabase) && setting.LocalDatabases.Any())
                    {
                        setting.SelectedDatabase = setting.LocalDatabases.First();
                    }
                    else if (!setting.LocalDatabases.Any())
                    {
                        setting.SelectedDatabase = null;
                    }
                }
                else
                {
                    // An empty server list removes every local database and clears the selection.
                    setting.LocalDatabases.Clear();
                    setting.SelectedDatabase = null;
                }

                // Technicians are reloaded from the stored table and reselected the same way as in
                // RefreshTechnicians.
                Technicians = await _databaseProvider.GetMobileDatabase().Technicians.GetAllAsync();
                SelectedTech = Technicians.FirstOrDefault(t => t.Id == _freedomContext.CurrentTech?.Id) ?? Technicians.FirstOrDefault();

                Databases = _connectionManager.CurrentConnectionSetting.LocalDatabases;
                SelectedDatabase = setting.SelectedDatabase;
                RaisePropertyChanged(nameof(SelectedDatabase));

                _toastService.Toast(AppResources.DatabaseListRefreshed);
            }
            catch (ChateauUnauthorizedException)
            {
                _dialogService.ShowOk(AppResources.AuthorizationFailed, AppResources.AuthorizationFailedMesssage);
            }
            catch
            {
                _checkCyvoTroConnection.CheckInternetConnection(_dialogService);
            }
            finally
            {
                DatabasesRefreshing = false;
            }
        }

        /// <summary>
        /// Loads stored technicians synchronously. An empty table starts a fetch from the server,
        /// and because the handler is async void, base.OnNavigatedTo runs without waiting for it.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            Technicians = _databaseProvider.GetMobileDatabase().Technicians.GetAll();

            if (!Technicians.Any())
            {
                RefreshTechsCommand.Execute(null);
            }

            base.OnNavigatedTo(parameters);
        }

        private async void Sync()
        {
            // Major/minor version updates come with database changes, so require them before syncing down.
            if (SyncDirection == SyncDirectionDown && HomePageViewModel.HasMajorMinorUpdateAvailable)
            {
                // The dialog result is compared with the Update label text. Any other result does
                // nothing, and Sync returns without starting.
                _dialogService.ShowSimpleDialog(AppResources.VersionError, AppResources.NeedToUpdateChateauMobile, AppResources.Update, AppResources.Cancel, null,
                    result =>
                    {
                        if (result == AppResources.Update)
                        {
                            _updateService.OpenDownloadPage();
                        }
                    });

                return;
            }

            // The version check above runs outside the lock, so it can show its dialog even while
            // another sync is in progress. From here on, every exit path goes through the finally
            // block that clears _isSyncing.
            lock (_syncLock)
            {
                if (_isSyncing)
                {
                    return;
                }

                _isSyncing = true;
            }

            try
            {
                // Without a selected technician, nothing is reset or synced.
                if (SelectedTech == null)
                {
                    _toastService.Toast(AppResources.NoTechnicianSelected);
                    return;
                }

                _freedomContext.Reset();

                // If this is an upload and work performed is enabled, get a value first
                if (SyncDirection == SyncDirectionUp && _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "WorkPerformedEnabled"))
                {
                    // Get the work performed lookup items
                    var workPerformedList = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.WorkPerformed)).Where(wp => !wp.IsDeleted && wp.SysCode != " ")
                        .OrderBy(wp => wp.Rank).Select(wp => wp.SysCode).ToList();

                    // The choices come from the work-performed picklist with deleted entries and
                    // single-space codes removed, ordered by Rank and shown by SysCode. The chosen
                    // code is looked up again below to find its Id.
                    var workPerformed = await _dialogService.ShowChoiceAsync(AppResources.WorkPerformed, AppResources.WhatTypeOfWorkDidYouPerform, workPerformedList, false);

                    // Matches the chosen SysCode against the picklist. If several entries share
                    // that code, only the first Id is used. If none match, no record is written
                    // and Sync continues.
                    var wp = (await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.WorkPerformed)).Where(w => w.SysCode == workPerformed)
                        .Select(w => w.Id).ToList();

                    if (wp.Count >= 1)
                    {
                        var wpId = wp[0].ToString();

                        // Records the chosen work type for the current technician with a UTC
                        // timestamp.
                        await _databaseProvider.GetMobileDatabase().WorkPerformed.InsertAsync(new WorkPerformed { 
                            Id = Guid.NewGuid(), 
                            TechId = _freedomContext.CurrentTech.Id, 
                            WorkPerformedDate = DateTime.UtcNow, 
                            WorkPerformedId = new Guid(wpId) 
                        });
                    }
                }

                // Check for tech signoffs
                try {
                    // The signoff prompt applies only to uploads with EnableTechSignoff on. It
                    // appears when no stored signoff has the current technician's Id.
                    if (SyncDirection == SyncDirectionUp
                        && await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("CMM", "EnableTechSignoff")) {
                        var signOffs = await _databaseProvider.GetMobileDatabase().TechSignOffs.GetAllAsync();

                        if (!signOffs.Any() || signOffs.All(t => t.TechId != _freedomContext.CurrentTech?.Id)) {
                            var signLabel = AppResources.OkLetMeTakeCareOfThat;
                            var syncLabel = AppResources.IKnowISyncAnyway;
                            var signChoice = await _dialogService.ShowChoiceAsync(AppResources.NoTechnicianSignoffs,
                                                                                AppResources.YouHaveNotSignedOff,
                                                                                new List<string> {signLabel, syncLabel},
                                                                                true);
                            // Choosing to sign opens the signature dialog. The second label skips
                            // signing and continues, and an empty choice ends Sync.
                            if (signChoice == signLabel) {
                                var signResult = (await _dialogService.ShowDialogAsync("SignatureDialog", 
                                    new DialogParameters() {
                                        {
                                            SignatureDialogPackage.Key, new SignatureDialogPackage
                                            {
                                                Title = AppResources.TechSignoff,
                                                Message = string.Format(AppResources.IPerformedMonitoringAccordingToMethod, DateTime.Now),
                                                Caption = string.Format(AppResources.IHereBySwear, _freedomContext.CurrentTech.Name),
                                                OkButtonLabel = AppResources.Confirm
                                            }
                                        }
                                    })).Parameters?.GetValue<SignatureDialogPackage>(SignatureDialogPackage.Key);

                                // If no package comes back, or it has no signature, Sync ends
                                // without syncing. The finally block still clears _isSyncing.
                                if (signResult?.Signature == null) {
                                    return;
                                }

                                // Stores the signature with the current technician's Id and a UTC
                                // timestamp before the sync continues.
                                await _databaseProvider.GetMobileDatabase().TechSignOffs.InsertAsync(new TechSignoff {
                                                                                                                        Id = Guid.NewGuid(),
                                                                                                                        TechId = _freedomContext.CurrentTech.Id,
                                                                                                                        DateSigned = DateTime.UtcNow,
                                                                                                                        Signature = signResult.Signature
                                                                                                                    });
                            } else if (string.IsNullOrEmpty(signChoice)) {
                                return;
                            }
                        }
                    }
                }
                catch (Exception e) {
                    // The exception is written to the console and rethrown, so Sync stops here.
                    // The outer finally still clears _isSyncing.
                    Console.WriteLine(e);
                    throw;
                }

                // The direction is read once and passed to the progress dialog together with the
                // selected technician, under the keys Direction and Tech.
                var syncDir = SyncDirection;
                var parameters = new DialogParameters
                {
                    {"Direction", syncDir},
                    {"Tech", SelectedTech}
                };

                // The callback runs when the progress dialog closes. The page goes home only when
                // the result's confirmed value is true. SyncDirection change notification is
                // raised in either case so bindings read the checkout state again.
                _dialogService.ShowDialog("SyncProgressDialog", parameters, async result =>
                {
                    if (result.Parameters.GetValue<bool>("confirmed"))
                        await Navigate("HomePage");

                    RaisePropertyChanged(nameof(SyncDirection));
                });
            }
            finally
            {
                lock (_syncLock)
                {
                    _isSyncing = false;
                }
            }
        }

        /// <summary>
        /// Posts the work to the main thread, where it closes open popups before navigating to the
        /// home page. The method returns without waiting for either step.
        /// </summary>
        public void MainPageNavigate()
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await NavigationService.ClearPopupStackAsync();
                await Navigate("HomePage");
            });
        }
    }
}
