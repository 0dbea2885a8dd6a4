/*
 * Shows location-unit safety notices before a tour, at most once per calendar day per notice, when
 * the "Safety - LUnit Notice" setting is enabled. It looks up one notice per distinct location
 * unit among the components. It skips notices that are absent or were already displayed today. It
 * joins the remaining notices into a single OK dialog and then saves a display time on each. Every
 * path returns true, so this controller never blocks navigation.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.BeforeNavigateToTour
{
    internal class LunitSafetyNoticeController : IBeforeNavigateToTourController
    {
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;

        public string Name => nameof(LunitSafetyNoticeController);

        public decimal Priority => 10m;

        public LunitSafetyNoticeController(
            IDialogService dialogService,
            IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
        }

        public async Task<bool> PerformAction(List<Data.Models.ComponentHeader> components)
        {
            var safetyNoticeSetting = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>("Safety - LUnit Notice", "Enabled");
            if (!safetyNoticeSetting)
            {
                return true;
            }

            // Distinct ids avoid repeated lookups: components in units 4, 4 and 7 query only units
            // 4 and 7.
            var distinctLunitIds = components.Select(c => c.LocationUnit.Id).Distinct();
            var notices = new List<Data.Models.LUnitSafetyNotice>();
            foreach (var lunitId in distinctLunitIds)
            {
                var notice = await _databaseProvider.GetMobileDatabase().LunitSafetyNotices.GetAsync(lunitId);
                if (notice != null)
                {
                    if (notice.LastDisplayed.HasValue)
                    {
                        // Only the local calendar date is compared. A notice last shown yesterday
                        // at 23:59 is shown again today.
                        if (notice.LastDisplayed.Value.Date == DateTime.Today)
                        {
                            continue;
                        }
                    }

                    notices.Add(notice);
                }
            }

            if (!notices.Any())
            {
                return true;
            }

            // A blank line separates consecutive notices.
            var noticeText = string.Join("\n\n", notices.Select(n => n.SafetyNotice));

            await _dialogService.ShowOkAsync(AppResources.LUnitSafetyNotice, noticeText);

            // Notices are stamped only after the dialog returns, so a notice is marked as seen
            // only once it has been displayed.
            foreach (var notice in notices)
            {
                notice.LastDisplayed = DateTime.Now;
                await _databaseProvider.GetMobileDatabase().LunitSafetyNotices.InsertOrUpdateAsync(notice);
            }

            return true;
        }
    }
}
