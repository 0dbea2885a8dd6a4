/*
 * Base view model that checks the app is ready before it navigates. Navigate reads the requirement
 * flags and runs CheckTech first, then CheckDatabase. Each check shows an OK dialog when its
 * condition is not met. If a check fails, navigation stops, so when both are missing the user sees
 * only the technician prompt.
 */
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Navigation;
using Prism.Services.Dialogs;
using System;
using System.Threading.Tasks;
using CyvoTro.Freedom.NavigationParameters;

namespace CyvoTro.Freedom.ViewModels.Core
{
    internal abstract class NavCheckViewModel : ViewModelBase
    {
        private readonly IDialogService _dialogService;
        private readonly FreedomContext _freedomContext;
        protected readonly IConnectionManager ConnectionManager;

        protected NavCheckViewModel(INavigationService navigationService, ILoggingService loggingService, IDialogService dialogService, FreedomContext freedomContext, IConnectionManager connectionManager) : base(navigationService, loggingService)
        {
            _dialogService = dialogService;
            _freedomContext = freedomContext;
            ConnectionManager = connectionManager;
        }

        /// <summary>
        /// Returns true when the check fails, which means the caller should abort. The check fails
        /// unless the current connection setting has a selected database whose CheckedOut is true,
        /// so a missing setting or database counts as not ready.
        /// </summary>
        protected async Task<bool> CheckDatabase(string failureMessage)
        {
            if (ConnectionManager.CurrentConnectionSetting?.SelectedDatabase?.CheckedOut != true)
            {
                await _dialogService.ShowOkAsync(AppResources.SelectADatabase, failureMessage);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same contract as CheckDatabase: true means no technician is set on the shared context,
        /// after the user has dismissed the prompt.
        /// </summary>
        protected async Task<bool> CheckTech(string failureMessage)
        {
            if (_freedomContext.CurrentTech == null)
            {
                await _dialogService.ShowOkAsync(AppResources.SelectATechnician, failureMessage);
                return true;
            }

            return false;
        }

        protected async Task Navigate(string path, NavigationRequirements requirements, string failureMessageAction = null,
            Prism.Navigation.NavigationParameters parameters = null)
        {
            if (requirements.HasFlag(NavigationRequirements.Tech))
            {
                // With an action such as a verb phrase, the message becomes the formatted "before
                // ..." variant; with null, the generic message is used.
                var techFailureMessage = failureMessageAction == null ? AppResources.YouMustSelectATechnician : string.Format(AppResources.YouMustSelectATechnicianBefore, failureMessageAction);
                if (await CheckTech(techFailureMessage))
                {
                    return;
                }
            }

            if (requirements.HasFlag(NavigationRequirements.Database))
            {
                var dbFailureMessage = failureMessageAction == null ? AppResources.YouMustSelectAndSyncDownADatabase : string.Format(AppResources.YouMustSelectAndSyncDownADatabaseBeforeYouCan, failureMessageAction);
                if (await CheckDatabase(dbFailureMessage))
                {
                    return;
                }
            }

            // Reached only when every requested check passed or none was requested.
            await base.Navigate(path, parameters);
        }
    }
}
