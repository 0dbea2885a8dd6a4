/*
 * Before a tour that includes camera streams, asks the user to confirm the state of the camera
 * sensitivity check. The wording depends on whether the latest recorded check exists and is from
 * today. If no component uses a stream whose DetectorTypeName is "Camera", it returns true without
 * prompting. A positive answer shows a follow-up note and returns true. Any other answer returns
 * false.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.BeforeNavigateToTour
{
    internal class OgiCameraAndSensitivityCheckController : IBeforeNavigateToTourController
    {
        private readonly IDialogService _dialogService;
        private readonly IDatabaseProvider _databaseProvider;

        public string Name => nameof(OgiCameraAndSensitivityCheckController);

        public decimal Priority => 50m;

        public OgiCameraAndSensitivityCheckController(
            IDialogService dialogService,
            IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _databaseProvider = databaseProvider;
        }

        public async Task<bool> PerformAction(List<Data.Models.ComponentHeader> components)
        {
            var allStreams = await _databaseProvider.GetMobileDatabase().Streams.GetAllAsync();
            // This is a deferred query, so the Where filter is re-run for each component that Any
            // examines below.
            var cameraStreamIds = allStreams.Where(s => s.DetectorTypeName == "Camera").Select(s => s.Id);
            if (components.Any(c => cameraStreamIds.Contains(c.StreamId)))
            {
                var sensitivityCheck = await _databaseProvider.GetMobileDatabase().OgiSensitivityChecks.GetLastAsync();
                // These default texts apply when there is no check, or when the latest check is
                // not from today.
                var explainationText = AppResources.YouDoNotHaveSensitivityChecks;
                var noText = AppResources.OopsLetMeTakeCareOfThat;
                if (sensitivityCheck != null && sensitivityCheck.IsFromToday())
                {
                    explainationText = string.Format(AppResources.ASensitivityCheckForCameraHasBeenReorded, sensitivityCheck.CameraSerial);
                    noText = AppResources.OopsWrongCameraLetMeTakeCare;
                }

                // Only DialogResult.Positive continues. Every other result stops the tour.
                var dialogResult = await _dialogService.ShowPositiveNegativeAsync(AppResources.AreYouSure, explainationText, AppResources.IUnderstandLetsGetStarted, noText);

                if (dialogResult == Extensions.DialogResult.Positive)
                {
                    await _dialogService.ShowOkAsync(AppResources.TakeNoteE, AppResources.PleaseTakeNoteMessage);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
    }
}
