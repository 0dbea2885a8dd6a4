/*
 * Drives the home screen. Its commands navigate to sync, tours and search, capture a technician
 * sign-off signature, and show version strings read from the mobile database settings. Each
 * navigation to the page does the following in order: loads the app version, checks for an update,
 * runs the base navigation logic and tries to add index constraints to the connection database. It
 * then recomputes whether sign-off is enabled, logs versions in the background, and finally stores
 * whether a major or minor update exists in a static field. Sign-off availability is also
 * recomputed whenever the technician changes.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels.Core;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels
{
    internal class HomePageViewModel : TechDatabaseSelectionViewModel
    {
        private readonly IVersionService _versionService;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        private bool _isTechSignoffEnabled;

        public bool IsTechSignoffEnabled
        {
            get => _isTechSignoffEnabled;
            set => SetProperty(ref _isTechSignoffEnabled, value);
        }

        public ICommand SyncCommand { get; }
        public ICommand ToursCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand TechSignoffCommand { get; }
        public ICommand ShowVersionsCommand { get; }

        public string? Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        public HomePageViewModel(INavigationService navigationService, ILoggingService loggingService, IDialogService dialogService, FreedomContext freedomContext, IConnectionManager connectionManager, IVersionService versionService,  IEventAggregator eventAggregator, IDatabaseProvider databaseProvider, IEnumerable<IInstantiateOnStart> instantiateOnStarts) : base(navigationService, loggingService, dialogService, databaseProvider, freedomContext, connectionManager, eventAggregator)
        {
            _versionService = versionService;
            _databaseProvider = databaseProvider;
            _dialogService = dialogService;
            _freedomContext = freedomContext;
            // The logging service is assigned to a static member, so it is shared by all dialog
            // extension calls, and the most recently constructed view model sets it.
            DialogExtensions.LoggingService = loggingService;
#pragma warning disable CS4014
            // DelegateCommand takes a plain action, so the async lambda runs without being awaited
            // and the command returns once navigation starts.
            SyncCommand = new DelegateCommand(async () => await Navigate("SyncPage"));
#pragma warning restore CS4014
            ToursCommand = new DelegateCommand(ExecuteToursCommand);
            SearchCommand = new DelegateCommand(ExecuteSearchCommand);
            TechSignoffCommand = new DelegateCommand(ExecuteTechSignoffCommand);
#pragma warning disable CS4014
            ShowVersionsCommand = new DelegateCommand(async () => await ExecuteShowVersionsCommand());
#pragma warning restore CS4014
        }

        protected override async Task OnNavigatedToAsync(INavigationParameters parameters)
        {
            Version = await _versionService.GetVersionAsync();
            // A new update service is created on every navigation and kept in a field so the later
            // major/minor check reuses it.
            _updateService = new UpdateService(_dialogService);
            // The static flag is set only after an update is actually found. Until then every
            // navigation checks again; afterwards no instance in the process shows the alert
            // again.
            if (!_hasGivenUpdateAlert)
            {
                // The check is awaited, so the rest of the navigation waits for it to finish.
                await Task.Run(async () =>
                {
                    if (await _updateService.CheckForUpdate())
                    {
                        _hasGivenUpdateAlert = true;
                        _dialogService.ShowSimpleDialog(AppResources.NewVersion, AppResources.UsingOutdatedVersion, AppResources.Update, AppResources.Cancel, null,
                            result =>
                            {
                                // The download page opens only when the user picks the Update
                                // button; any other choice just dismisses the dialog.
                                if (result == AppResources.Update)
                                {
                                    _updateService.OpenDownloadPage();
                                }
                            });
                    }
                });
            }
            await base.OnNavigatedToAsync(parameters);
            // The patch runs after the base navigation logic, and its failure path reruns that
            // logic itself.
            await ApplyMasterDatabasePatch();
            UpdateIsTechSignoffEnabled();
            // The version log is built in the background and not awaited. Failures are caught
            // inside, so they only produce an error log entry. Example: app version 2.1 and a
            // setting with PrimaryName "Schema", SecondaryName "Version", Value 7 give the header
            // line, then "Freedom: 2.1", then "Schema: 7".
            Task.Run(async () =>
            {
                try
                {
                    var versions = "-----Versions----\nFreedom: " + Version;
                    var dbVersions = (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetAllAsync()).Where(s => string.Equals(s.SecondaryName, "version", StringComparison.InvariantCultureIgnoreCase));
                    foreach (var dbVersion in dbVersions)
                    {
                        versions += "\n" + dbVersion.PrimaryName + ": " + dbVersion.Value;
                    }
                    Log.Info(versions);
                }
                catch (Exception e)
                {
                    Log.Error("Problem showing versions: " + e.Message, e);
                }


            }).DontWait();
            // This static field keeps its default false until the first navigation reaches this
            // line.
            HasMajorMinorUpdateAvailable = await _updateService.CheckForUpdate(onlyMajorMinor: true);
        }

        /// <summary>
        /// A false result from adding the index constraints triggers the recovery steps, followed
        /// by exactly one retry. If the retry also fails, the user sees a dialog and navigation
        /// carries on normally.
        /// </summary>
        private async Task ApplyMasterDatabasePatch()
        {
            var result = await _databaseProvider.GetConnectionDatabase().Connections.AddIndexConstraintsAsync();
            if (!result)
            {
                // fix any duplicate connection
                await _databaseProvider.GetConnectionDatabase().Connections.CleanUpDuplicates();
                // reload connections
                await ConnectionManager.ReloadConnections();
                // refresh view model view
                await base.OnNavigatedToAsync(null);
                // try again
                result = await _databaseProvider.GetConnectionDatabase().Connections.AddIndexConstraintsAsync();
                if (!result)
                {
                    await _dialogService.ShowOkAsync("Error applying patch", "Don't worry. Your data is safe but we ran into issue applying a patch. Please check in so we can attempt to apply the patch again. You can check out immediately after if you want. Thank you for your patience while we work to exterminate a particularly pesky bug.");
                }
            }
        }

        /// <summary>
        /// As an async void handler, this method must catch its own exceptions so a failed
        /// navigation is logged instead of escaping the command.
        /// </summary>
        private async void ExecuteSearchCommand()
        {
            try
            {
                Log.Info("User selected Search from the home screen");
                await Navigate("SearchPage", NavigationRequirements.Tech, "search");
            }
            catch (Exception e)
            {
                Log.Error("Problem searching: " + e.Message, e);
            }
        }

        private async void ExecuteTechSignoffCommand()
        {
            try
            {
                Log.Info("User selected Tech Signoff from the home screen");
                // A true result from either check ends the sign-off before the signature dialog
                // opens.
                if (await CheckTech(AppResources.PleaseSelectATechBeforeSigning)) return;
                if (await CheckDatabase(AppResources.YouMustCheckOutADatabaseBeforeSignOff)) return;
                // The dialog message uses today's local date, and the caption uses the current
                // technician's name.
                var dialogResult = await _dialogService.ShowDialogAsync("SignatureDialog", new DialogParameters
                {
                    {
                        SignatureDialogPackage.Key, new SignatureDialogPackage
                        {
                            Title = AppResources.TechSignoff,
                            Message = string.Format(AppResources.SignOffWhatIDidToday, DateTime.Now.Date),
                            Caption = string.Format(AppResources.ISoDoSwear2, _freedomContext.CurrentTech.Name),
                            OkButtonLabel = AppResources.Confirm
                        }
                    }
                });
                var package = dialogResult.Parameters?.GetValue<SignatureDialogPackage>(SignatureDialogPackage.Key);
                // Nothing is saved if the dialog returns no parameters, no package or no
                // signature.
                if (package?.Signature == null) return;
                // Each sign-off gets a fresh id and is stamped with the UTC signing time for the
                // current technician.
                await _databaseProvider.GetMobileDatabase().TechSignOffs.InsertAsync(
                    new TechSignoff
                    {
                        Id = Guid.NewGuid(),
                        TechId = _freedomContext.CurrentTech.Id,
                        DateSigned = DateTime.UtcNow,
                        Signature = package.Signature
                    });
            }
            catch (Exception e)
            {
                Log.Error("Problem executing tech signoff: " + e.Message, e);
            }
        }

        /// <summary>
        /// Builds the same version list as the background log, without the header line, and shows
        /// it in an OK dialog. Errors are only logged.
        /// </summary>
        private async Task ExecuteShowVersionsCommand()
        {
            try
            {
                Log.Info("User selected show Versions from the home screen");
                var versions = "Freedom: " + Version;
                var dbVersions = (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetAllAsync()).Where(s => string.Equals(s.SecondaryName, "version", StringComparison.InvariantCultureIgnoreCase));
                foreach (var dbVersion in dbVersions)
                {
                    versions += "\n" + dbVersion.PrimaryName + ": " + dbVersion.Value;
                }

                _dialogService.ShowOk("Versions", versions);
            }
            catch (Exception e)
            {
                Log.Error("Problem showing versions: " + e.Message, e);
            }
        }

        private async void ExecuteToursCommand()
        {
            try
            {
                Log.Info("User selected Tours from the home screen");
                await Navigate("TourSelectionPage", NavigationRequirements.Tech, "view tours");
            }
            catch (Exception e)
            {
                Log.Error("Problem navigating to tour selection page: " + e.Message, e);
            }
        }

        private void UpdateIsTechSignoffEnabled()
        {
            // Sign-off needs a checked-out database and a selected technician. A missing
            // connection setting or selected database counts as not checked out.
            if (ConnectionManager.CurrentConnectionSetting?.SelectedDatabase?.CheckedOut == true && _freedomContext.CurrentTech != null)
            {
                // The final say comes from the boolean setting "EnableTechSignoff" under "CMM" in
                // the mobile database.
                IsTechSignoffEnabled = _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>("CMM", "EnableTechSignoff");
            }
            else
            {
                IsTechSignoffEnabled = false;
            }
        }

        /// <summary>
        /// Keeps the sign-off button state in step with the technician selection between
        /// navigations.
        /// </summary>
        protected override void TechnicianChanged()
        {
            UpdateIsTechSignoffEnabled();
        }

        /// <summary>
        /// Both flags are static, so they persist across page instances for the life of the
        /// process.
        /// </summary>
        private static Boolean _hasGivenUpdateAlert;
        public static Boolean HasMajorMinorUpdateAvailable;
        /// <summary>
        /// Null until the first navigation assigns it in OnNavigatedToAsync, which is where every
        /// use of it happens.
        /// </summary>
        private UpdateService? _updateService;
        private string? _version;
    }
}
