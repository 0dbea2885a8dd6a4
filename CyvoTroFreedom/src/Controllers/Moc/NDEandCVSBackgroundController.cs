/*
 * Runs before a tour is opened and shows a single notice when the "NDE and CVS Background" setting
 * is enabled and any component in the tour is flagged Nde or Cvs. PerformAction returns true on
 * every path, so navigation continues whether or not the notice was shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.Moc
{
    class NDEandCVSBackgroundController : IBeforeNavigateToTourController
    {
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;
        private const string SettingLabel = "NDE and CVS Background";

        public NDEandCVSBackgroundController(IDialogService dialogService, IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
        }

        public string Name => nameof(NDEandCVSBackgroundController);
        public decimal Priority => 75;

        /// <summary>
        /// The result is always true; the dialog only informs the user and never blocks navigation.
        /// </summary>
        public async Task<bool> PerformAction(List<ComponentHeader> components)
        {
            if (!await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "Enabled"))
            {
                return true;
            }

            // A single notice is shown no matter how many components are flagged.
            if (components.Any(c => c.Nde || c.Cvs))
            {
                await _dialogService.ShowSimpleDialogAsync(AppResources.NdeCvsBackground,
                    AppResources.ThereAreNdeOrCvsComponentsInYourTour, AppResources.Confirm);
            }
            return true;
        }
    }
}
