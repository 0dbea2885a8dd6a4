/*
 * Shows a unit's safety notice in an OK dialog as a pre-inspection step, at most once per calendar
 * day and only while the "Safety - LUnit Notice" setting is enabled. PerformAction reads the
 * setting, looks up the cached notice for the component's unit, skips it if it was already
 * displayed today, and otherwise awaits the dialog before stamping LastDisplayed and saving. That
 * saved stamp is what makes later calls on the same day skip the notice. Every path returns true,
 * so this step never holds back the inspection.
 */
using System;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Repositories;
using CyvoTro.Freedom.Data.Repositories.Safety;
using CyvoTro.Freedom.Extensions;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.PreInspection
{
    internal class LocationUnitSafetyNoticeController : IPreInspectionController
    {
        private readonly SimpleSettingsRepository _simpleSettingsRepository;
        private readonly IDialogService _dialogService;
        private readonly LUnitSafetyNoticeRepository _lUnitSafetyNoticeRepository;

        public string Name => "LocationUnitSafetyNoticeController";
        public decimal Priority { get; } = 15;

        public LocationUnitSafetyNoticeController(SimpleSettingsRepository simpleSettingsRepository, IDialogService dialogService, LUnitSafetyNoticeRepository lUnitSafetyNoticeRepository)
        {
            _simpleSettingsRepository = simpleSettingsRepository;
            _dialogService = dialogService;
            _lUnitSafetyNoticeRepository = lUnitSafetyNoticeRepository;
        }

        public async Task<bool> PerformAction(IComponent component, ComponentInspection m21Inspection, AVOInspection avoInspection)
        {
            var enabled = _simpleSettingsRepository.GetSettingValue<bool>("Safety - LUnit Notice", "Enabled");
            if (!enabled)
            {
                return true;
            }
            
            var notice = _lUnitSafetyNoticeRepository.GetFromCache(component.UnitId);
            if (notice == null)
            {
                return true;
            }

            if (notice.LastDisplayed.HasValue)
            {
                // Compares dates only, not times, so a notice shown at 23:59 yesterday is shown
                // again at 00:01 today.
                if (notice.LastDisplayed.Value.Date == DateTime.Today)
                {
                    return true;
                }
            }

            await _dialogService.ShowOkAsync("LUnit Safety Notice", notice.SafetyNotice);

            // Runs only after the dialog call completes, so if ShowOkAsync throws, the notice is
            // not stamped and appears again on the next call.
            notice.LastDisplayed = DateTime.Now;
            _lUnitSafetyNoticeRepository.Save(notice);

            return true;
        }
    }
}
