/*
 * Builds and serves the app's main side menu: a fixed set of entries, then any enabled conditional
 * entries sorted by priority, then a Sync entry, each bound to a command. The menu list is rebuilt
 * when constructed and again on each database-context-changed or sync-down-complete event, so
 * conditional entries are re-filtered every time. Selecting an item in the bound list runs its
 * command through SelectedMenuItem. Most commands are async void handlers that check prerequisites
 * (tech, checked-out database, connected device) and then navigate or write to the mobile
 * database. Adding a component from scratch is the longest path: pick an active-why and a Lunit,
 * create and tag the component, link it to the new-component tour, then open its details page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Controllers.ConditionalMenuItems;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.DateTime;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.ViewModels.Core
{
    internal class MenuPageViewModel : NavCheckViewModel
    {
        private readonly IDialogService _dialogService;
        private readonly IToastService _toastService;
        private readonly FreedomContext _freedomContext;
        private readonly IDeviceManagerService _deviceManagerService;
        /// <summary>
        /// Replaced wholesale by MakeMenu rather than edited in place, so the setter sees a new
        /// reference and raises a change notification.
        /// </summary>
        private List<MenuItem> _menuItems;
        private readonly IConnectionManager _connectionManager;
        private readonly IBackupService _backupService;
        /// <summary>
        /// Injected as a collection; each rebuild re-reads IsEnabled and Priority, so items can
        /// appear or disappear between rebuilds.
        /// </summary>
        private readonly IEnumerable<IConditionalMenuItem> _conditionalMenuItems;
        private readonly IDatabaseProvider _databaseProvider;
        private readonly ComponentFactory _componentFactory;
        private readonly ILocationService _locationService;

        public List<MenuItem> MenuItems
        {
            get => _menuItems;
            set => SetProperty(ref _menuItems, value);
        }

        /// <summary>
        /// The getter always returns null, so choosing the same entry twice still reaches the
        /// setter and runs its command again.
        /// </summary>
        public MenuItem SelectedMenuItem
        {
            get => null;
            set
            {
                // Raising the notification makes bindings read the getter again, which returns
                // null instead of keeping the chosen item.
                RaisePropertyChanged();
                // A null item or an item with no command does nothing.
                value?.Command?.Execute();
            }
        }

        /// <summary>
        /// Iterator method: nothing runs until it is enumerated, and each enumeration creates fresh
        /// MenuItem objects and reads the resource strings and conditional items again.
        /// </summary>
        public IEnumerable<MenuItem> CreateMenuItems()
        {
            // Navigation entries start the navigation and return at once via DontWait; their
            // outcome is not awaited by the command.
            yield return new MenuItem
            {
                Title = AppResources.Home,
                Command = new DelegateCommand(() => Navigate("NavigationPage/HomePage").DontWait()),
                Icon = "house.png"
            };
            yield return new MenuItem
            {
                Title = AppResources.DataConnections,
                Command = new DelegateCommand(() => Navigate("NavigationPage/ConnectionListPage").DontWait()),
                Icon = "database.png"
            };
            yield return new MenuItem
            {
                Title = AppResources.CalibratePhx21Or42,
                Command = new DelegateCommand(Calibrate),
                Icon = "target64w.png"
            };
            yield return new MenuItem
            {
                Title = AppResources.OGI_SensitivityCheck,
                Command = new DelegateCommand(SensitivityCheck),
                Icon = "videocamera.png"
            };
            yield return new MenuItem
            {
                Title = AppResources.OGICameraBetteryChange,
                Command = new DelegateCommand(OgiCameraBatteryChange),
                Icon = "battery.png"
            };
            yield return new MenuItem
            {
                Title = AppResources.SearchByTag,
                Command = new DelegateCommand(SearchByTag),
                Icon = "loupe64w.png"
            };

            yield return new MenuItem
            {
                Title = AppResources.AddNewComponentFromScratch,
                Command = new DelegateCommand(ExecuteAddCommand),
                Icon = "add.png"
            };
            yield return new MenuItem
            {
                Title = AppResources.Settings,
                Command = new DelegateCommand(() => Navigate("NavigationPage/SettingsPage").DontWait()),
                Icon = "settings64w.png"
            };
            // Requires a non-empty resource string because index 0 is read; only the first
            // character is upper-cased and the rest is kept, so "backup to SD card" becomes
            // "Backup to SD card".
            var backuptext = AppResources.BackupToSDCard;
            backuptext = char.ToUpper(backuptext[0]) + backuptext.Substring(1, backuptext.Length - 1);
            yield return new MenuItem
            {
                Title = backuptext,
                Command = new DelegateCommand(BackupToSdCard),
                Icon = "save64w.png"
            };
            yield return new MenuItem
            {
                Title = AppResources.SmartFlags,
                Command = new DelegateCommand(SmartFlags),
                Icon = "flags64w.png"
            };
            // Only items whose IsEnabled is true at build time are included, ordered by ascending
            // Priority; with OrderBy, equal priorities keep their injection order. They always sit
            // between SmartFlags and Sync.
            foreach (var conditionalMenuItem in _conditionalMenuItems.Where(c => c.IsEnabled).OrderBy(c => c.Priority))
            {
                yield return new MenuItem
                {
                    Title = conditionalMenuItem.Name,
                    Command = new DelegateCommand(async () => await conditionalMenuItem.PerformAction()),
                    Icon = conditionalMenuItem.Icon
                };
            }

            // Lower-cases the whole word first, then upper-cases only the first letter, so "SYNC"
            // becomes "Sync"; the resource must be non-empty.
            var text = AppResources.Sync.ToLower();
            text = char.ToUpper(text[0]) + text.Substring(1, text.Length - 1);
            yield return new MenuItem
            {
                Title = text,
                Command = new DelegateCommand(() => Navigate("NavigationPage/SyncPage").DontWait()),
                Icon = "sync64w.png"
            };
        }

        /// <summary>
        /// The base class receives navigation, logging, dialog, context and connection services;
        /// the rest are kept here for the menu actions.
        /// </summary>
        public MenuPageViewModel(INavigationService navigationService, ILoggingService loggingService,
            IDialogService dialogService, IToastService toastService, FreedomContext freedomContext,
            IDeviceManagerService deviceManagerService, IConnectionManager connectionManager,
            IBackupService backupService, IEnumerable<IConditionalMenuItem> conditionalMenuItems,
            ComponentFactory componentFactory, ILocationService locationService, IEventAggregator eventAggregator, IDatabaseProvider databaseProvider) : base(
            navigationService, loggingService, dialogService, freedomContext, connectionManager)
        {
            _dialogService = dialogService;
            _toastService = toastService;
            _freedomContext = freedomContext;
            _deviceManagerService = deviceManagerService;
            _connectionManager = connectionManager;
            _backupService = backupService;
            _conditionalMenuItems = conditionalMenuItems;
            _componentFactory = componentFactory;
            _locationService = locationService;
            _databaseProvider = databaseProvider;
            Title = "Freedom";
            // Builds the initial menu before the subscriptions are made, so a menu exists even if
            // neither event fires.
            MakeMenu();
            // A database switch or a finished sync can change which conditional items are enabled,
            // so the whole list is rebuilt; the event payload is ignored.
            eventAggregator.GetEvent<DatabaseContextChangedEvent>().Subscribe(connection => { MakeMenu(); });
            eventAggregator.GetEvent<SyncDownCompleteEvent>().Subscribe(() => { MakeMenu(); });
        }

        private void MakeMenu()
        {
            // Materialises the iterator into a new list, running CreateMenuItems fully once per
            // call.
            MenuItems = new List<MenuItem>(CreateMenuItems());
        }

        private async void NavigateToPlant()
        {
            try
            {
                Log.Info("User selected Plants from the main menu");
                await Navigate("NavigationPage/PlantsPage", NavigationRequirements.Tech, "view plants");
            }
            catch (Exception ex)
            {
                Log.Error($"Problem naving to Plants: {ex.Message}", ex);
            }
        }

        private async void NavigateToLandmark()
        {
            try
            {
                Log.Info("User selected Landmarks from the main menu");
                await Navigate("NavigationPage/LandmarksPage", NavigationRequirements.Tech, "view landmarks");
            }
            catch (Exception ex)
            {
                Log.Error($"Problem naving to landmarks: {ex.Message}", ex);
            }
        }


        /// <summary>
        /// Like the other handlers here this is async void, so every failure is caught and logged
        /// inside; an exception escaping an async void method would not reach any caller.
        /// </summary>
        private async void SmartFlags()
        {
            try
            {
                Log.Info("User selected SmartFlags from the main menu");
                // A true result from CheckDatabase ends the action; only false continues.
                if (await CheckDatabase(AppResources.YouMustCheckOutADatabaseForFlagOperations) == false)
                {
                    // The flag list opens only if the mobile database defines a component property
                    // named exactly "Flag" (case-sensitive comparison); otherwise an explanatory
                    // dialog is shown.
                    var properties = await _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAllAsync();
                    if (properties.Any(d => d.Name == "Flag"))
                    {
                        await Navigate("NavigationPage/FlagListPage", NavigationRequirements.Tech, "perform flag operations");
                    }
                    else
                    {
                        _dialogService.ShowOk(AppResources.TheresAProblem, AppResources.FlagMustBeAFreedomComponent);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Problem naving to smart flags: {ex.Message}", ex);
            }
        }

        private async void BackupToSdCard()
        {
            try
            {
                Log.Info("User selected Backup to SD card from the main menu");
                // No backup runs unless the database check returns false.
                if (await CheckDatabase(AppResources.YouMustCheckOutADatabaseBeforeYouBackUp))
                {
                    return;
                }

                await _backupService.ManualBackupAsync();
                var message = AppResources.BackupComplete;
                // Inserts a space into that run-together token when the localized message contains
                // it; any other text is shown unchanged.
                if (message.Contains("seguridadCompletar"))
                {
                    message = message.Replace("seguridadCompletar", "seguridad Completar");
                }  
                _toastService.Toast(message);
            }
            catch (Exception ex)
            {
                Log.Error($"Problem backing up to SD: {ex.Message}", ex);
            }
        }

        private async void OgiCameraBatteryChange()
        {
            try
            {
                Log.Info("User selected OGICameraBatteryChange from the main menu");
                // Three layers of checks run in order: the shared tech check, the shared database
                // check, then direct checks on context and connection; any failing one ends the
                // handler without writing.
                if (await CheckTech(AppResources.YouMustSelectATechToPerformABatteryChange))
                {
                    return;
                }

                if (await CheckDatabase(AppResources.YouMustCheckDatabaseForBatteryChange))
                {
                    return;
                }

                if (_freedomContext.CurrentTech == null)
                {
                    _dialogService.ShowOk(AppResources.SelectTech, AppResources.YouMustSelectATechToPerformABatteryChange);
                    return;
                }

                // A connection whose SelectedDatabase is null passes this test, because
                // null?.CheckedOut compares null to false and yields false; only an explicit
                // CheckedOut of false, or no connection setting at all, stops here.
                if (_connectionManager.CurrentConnectionSetting == null || _connectionManager.CurrentConnectionSetting.SelectedDatabase?.CheckedOut == false)
                {
                    _toastService.Toast(AppResources.YouMustSelectATechToPerformABatteryChange);
                    return;
                }

                // A battery change is stored as an OgiSensitivityCheck row for the current tech,
                // with TechName set to the battery-change resource text and a UTC timestamp and
                // new Id.
                var check = new OgiSensitivityCheck
                {
                    Timestamp = DateTime.UtcNow,
                    Id = Guid.NewGuid(),
                    TechId = _freedomContext.CurrentTech.Id,
                    TechName = AppResources.BatteryChange
                };
                await _databaseProvider.GetMobileDatabase().OgiSensitivityChecks.InsertOrUpdateAsync(check);

                _toastService.Toast(AppResources.BatteryChangeRecorded);
            }
            catch (Exception ex)
            {
                Log.Error($"Problem performing ogi battery change: {ex.Message}", ex);
            }
        }

        private async void SearchByTag()
        {
            try
            {
                Log.Info("User selected SearchByTag from the main menu");
                await Navigate("NavigationPage/SearchPage", NavigationRequirements.Tech, "search");
            }
            catch (Exception ex)
            {
                Log.Error($"Problem searching: {ex.Message}", ex);
            }
        }

        private async void Calibrate()
        {
            try
            {
                Log.Info("User selected Calibrate from the main menu");
                // Both a null device collection and an empty one show the not-connected dialog.
                if (_deviceManagerService.ConnectedDevices == null ||
                    _deviceManagerService.ConnectedDevices.Any() == false)
                {
                    _dialogService.ShowOk(AppResources.NotConnected, AppResources.YouMustBeConnectedToCalibrate);
                    return;
                }

                // Only the first connected device is examined, and it is treated as an
                // IPhxDeviceService whose IsRunning must be true.
                if ((_deviceManagerService.ConnectedDevices.First() as IPhxDeviceService).IsRunning == false)
                {
                    _dialogService.ShowOk(AppResources.NotIgnited, AppResources.YourAnalyzerMustBeIgnitedToCalibrate);
                    return;
                }

                var result =
                    await _dialogService.ShowYesNoAsync(AppResources.WarningE,
                        AppResources.ByContinuingWipeCalibration);
                // Any answer other than Yes leaves calibration untouched; on Yes the popup stack
                // is cleared before the calibration page is opened.
                if (result == DialogResult.Yes)
                {
                    await NavigationService.ClearPopupStackAsync();
                    await Navigate("NavigationPage/CalibratePhxPage");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Problem calibrating: {ex.Message}", ex);
            }
        }

        private async void SensitivityCheck()
        {
            try
            {
                Log.Info("User selected SensitivityCheck from the main menu");
                await Navigate("NavigationPage/SensitivityCheckPage", NavigationRequirements.Tech,
                    "perform an OGI Sensitivity Check");
            }
            catch (Exception ex)
            {
                Log.Error($"Problem performing sensitivity check: {ex.Message}", ex);
            }
        }

        private async void ExecuteAddCommand()
        {
            try
            {
                Log.Info("AddFromScratch selected from the main menu");
                /* Create a new component */
                if (_freedomContext.CurrentTech == null ||
                    (_freedomContext.CurrentTech.IsApprover == false && _freedomContext.CurrentTech.IsSuggester == false))
                {
                    _dialogService.ShowOk(AppResources.NotAuthorized,
                        AppResources.YouMustBeASuggesterOrApproverToAddnewComponents);
                    return;
                }

                var database = _databaseProvider.GetMobileDatabase();
                var picklistOptions = await database.Lookups.GetAllAsync(KnownPicklist.ActiveWhy);
                // Entries with a blank DisplayValue or the literal "<None>" are excluded, but the
                // dialog lists their Description, not their DisplayValue.
                var options = picklistOptions.Where(l => string.IsNullOrWhiteSpace(l.DisplayValue) == false && l.DisplayValue != "<None>")
                    .Select(l => l.Description).ToList();
                // HACK: Android prob #2598 - Just start the dialog in an async thread - It seems to be OK on iPad, but will sometimes be stupid on android phones.  It works everywhere
                await Task.Delay(500);
                var result =
                    await _dialogService.ShowChoiceAsync(AppResources.SelectAnActiveWhy,
                        AppResources.SelectAReasonWhy, options);
                // A blank or null choice is treated as cancel and nothing is created.
                if (string.IsNullOrWhiteSpace(result))
                {
                    return;
                }

                // The picklist is read again and the first entry whose Description equals the
                // chosen text is used; duplicate descriptions resolve to the first, and no match
                // throws, which the catch block reports.
                picklistOptions = await database.Lookups.GetAllAsync(KnownPicklist.ActiveWhy);
                var selectedActiveWhy = picklistOptions.First(l => l.Description == result);

                //component units
                await Task.Delay(500);
                picklistOptions = await database.Lookups.GetAllAsync(KnownPicklist.LUnit);
                // Lunit options also exclude deleted entries, and here the DisplayValue itself is
                // shown and later matched.
                var options2 = picklistOptions.Where(l =>
                        string.IsNullOrWhiteSpace(l.DisplayValue) == false && l.IsDeleted == false && l.DisplayValue != "<None>")
                    .Select(l => l.DisplayValue).ToList();
                // HACK: Android prob #2598 - Just start the dialog in an async thread - It seems to be OK on iPad, but will sometimes be stupid on android phones.  It works everywhere
                await Task.Delay(500);
                result = await _dialogService.ShowChoiceAsync(AppResources.SelectALunit,
                    AppResources.SelectALunitForTheNew, options2);
                if (string.IsNullOrWhiteSpace(result))
                {
                    return;
                }

                picklistOptions = await database.Lookups.GetAllAsync(KnownPicklist.LUnit);
                // Only the Id is kept; it is written to the LocationUnit property as a string.
                var Lunit = picklistOptions.First(l => l.DisplayValue == result).Id;
                //Profiles
                var lookups =
                    await database
                        .Lookups.GetAllAsync(KnownPicklist.Profile);
                // The new component's profile is the first Profile lookup whose SysCode is "Act";
                // if none exists, First throws and the error dialog is shown.
                var newProfile = lookups.First(l => l.SysCode == "Act");
                //Create all the necessary inspection for the current program and the proper month
                var component =
                    _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);
                if (component == null)
                {
                    return;
                }
                component.IsNew = true;

                component.ComponentProperties[@"ComponentProfile"].Value =
                    newProfile.Id.ToString();

                component.ComponentProperties[@"LocationUnit"].Value =
                    Lunit.ToString();

                // Defaults used when location is disabled or there is no last fix.
                var latitude = "0.00000000";
                var longitude = "0.00000000";
                if (_locationService.IsEnabled && _locationService.LastLocation != null)
                {
                    // Invariant culture keeps a dot as decimal separator, so a latitude of 51.5 is
                    // stored as "51.5" even under a culture that writes "51,5".
                    latitude = Convert.ToDecimal(_locationService.LastLocation.Latitude).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    longitude = Convert.ToDecimal(_locationService.LastLocation.Longitude).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                component.ComponentProperties[@"Latitude"].Value = latitude;
                component.ComponentProperties[@"Longitude"].Value = longitude;
                // These three properties are added only if the factory did not supply them, each
                // with a new PropertyId and the component's Id, so the indexer writes below find
                // an entry.
                if (!component.ComponentProperties.ContainsKey(@"ProfileChangeReasonId"))
                {
                    component.ComponentProperties.Add(@"ProfileChangeReasonId", new ComponentProperty
                    {
                        PropertyId = Guid.NewGuid(),
                        Id = component.ComponentId,
                        Name = @"ProfileChangeReasonId",
                        Type = @"Guid"
                    });
                }

                if (!component.ComponentProperties.ContainsKey(@"ComponentProfileChangeEffectiveDate"))
                {
                    component.ComponentProperties.Add(@"ComponentProfileChangeEffectiveDate", new ComponentProperty
                    {
                        PropertyId = Guid.NewGuid(),
                        Id = component.ComponentId,
                        Name = @"ComponentProfileChangeEffectiveDate",
                        Type = @"DateTime"
                    });
                }

                if (!component.ComponentProperties.ContainsKey(@"ComponentProfileStartDate"))
                {
                    component.ComponentProperties.Add(@"ComponentProfileStartDate", new ComponentProperty
                    {
                        PropertyId = Guid.NewGuid(),
                        Id = component.ComponentId,
                        Name = @"ComponentProfileStartDate",
                        Type = @"DateTime"
                    });
                }

                // Both dates are set to the current UTC time, formatted by ToDateTimeString.
                component.ComponentProperties[@"ComponentProfileChangeEffectiveDate"].Value = DateTime.UtcNow.ToDateTimeString();
                component.ComponentProperties[@"ComponentProfileStartDate"].Value = DateTime.UtcNow.ToDateTimeString();

                // Value and OriginalValue are set to the same reason Id, so both start equal.
                component.ComponentProperties[@"ProfileChangeReasonId"].Value = selectedActiveWhy.Id.ToString();
                component.ComponentProperties[@"ProfileChangeReasonId"].OriginalValue =
                    selectedActiveWhy.Id.ToString();

                //Now Tag the brand new guy
                var newTag = component.ComponentProperties[@"Tag"].Value;

                // One exact, case-insensitive criterion on the Tag property; its Value is filled
                // in by the loop.
                var criteria = new[] { new SearchCriteria { CaseInsensitive = true, MatchType = MatchType.Exact, Property = @"Tag" } };
                // Appends "x" at least once, then repeats while any component in the
                // AllToursMobile scope with that tag has the same LocationUnit. Example: factory
                // tag "T1" tries "T1x"; if another component in the same unit is tagged "t1x", it
                // tries "T1xx". A null starting tag becomes "x".
                do
                {
                    newTag += "x";
                    criteria[0].Value = newTag;
                } while ((await database.Components.SearchAsync(SearchScopes.AllToursMobile, criteria)).Any(m => m.GetGuidProperty("LocationUnit") == component.GetGuidProperty("LocationUnit")));

                // The final tag is written to both Value and OriginalValue.
                component.ComponentProperties[@"Tag"].Value = newTag;
                component.ComponentProperties[@"Tag"].OriginalValue = newTag;
                //Done
                await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(component);
                // The component is saved first, then linked to the tour returned by
                // GetNewComponentTourAsync through a new ComponentTourMap row.
                var newComponentTour = await _databaseProvider.GetMobileDatabase().Tours.GetNewComponentTourAsync();
                var map = new ComponentTourMap
                {
                    TourId = newComponentTour.Id,
                    ComponentId = component.ComponentId,
                    Id = Guid.NewGuid()
                };

                await _databaseProvider.GetMobileDatabase().Tours.InsertAllAsync(new List<ComponentTourMap> { map });

                // Runs after the map is saved, using the same component and tour Ids.
                await _databaseProvider.GetMobileDatabase().InspectionWhys.AddNewInspectionWhyAsync(component.ComponentId, newComponentTour.Id);

                var navigationParameters = new Prism.Navigation.NavigationParameters();
                // The package holds just this one component and tour, with the component marked as
                // current.
                var package = new ComponentTourPackage
                {
                    CurrentComponentId = component.ComponentId,
                    ComponentIds = new List<Guid> { component.ComponentId },
                    TourIds = new List<Guid> { newComponentTour.Id }
                };
                navigationParameters.Add(ComponentTourPackage.Key, package);
                navigationParameters.Add("BrandNewComponent", true);
                navigationParameters.Add("StartedFromMainPage", true);

                // The same parameters go to this view model's own OnNavigatedTo before the page
                // navigation starts.
                OnNavigatedTo(navigationParameters);
                // The leading slash makes this an absolute Prism navigation, which replaces the
                // navigation stack instead of pushing onto it.
                await Navigate("/ComponentDetailsPage", navigationParameters);
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, a failure here is both logged and shown to the user,
                // without waiting for the dialog.
                Log.Error(ex);
                _dialogService.ShowUnexpectedException(ex).DontWait();
            }
        }
    }
}
