/*
 * Adds an AVO field event after an inspection. It runs only when an AVO inspection exists, did not
 * pass, and the "MOC - AVO" Enabled setting is on; it then builds a MocAvo record, optionally
 * attaches and backs up a photo, and saves the record. The ReportTo setting decides whether the
 * record is saved straight away or first goes through CheckImmediateReports. That call gets a text
 * summary from PrepareSummary and two callbacks, one saving with a reporting name and signature
 * and one without. The incoming state is returned unchanged in every case.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Cyvotro.Common;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.IO;
using CyvoTro.Freedom.Controllers.PostInspection;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    public class FieldEventAvoController : IPostInspectionController
    {
        private readonly IDialogService _dialogService;
        private readonly IPictureService _pictureService;
        private readonly ILocationService _locationService;
        private readonly IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;
        private const string SettingLabel = "MOC - AVO";

        public string Name => "FieldEventAvoController";
        public decimal Priority => 1.0M;
        

        public FieldEventAvoController(IDialogService dialogService, IPictureService pictureService,
            ILocationService locationService, IFileManager fileManager, IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _pictureService = pictureService;
            _locationService = locationService;
            _fileManager = fileManager;
            _databaseProvider = databaseProvider;
        }

        public async Task<PostInspectionState> HandleInspection(PostInspectionState state)
        {
            // When there is no AVO inspection or it passed, the short-circuit skips the settings
            // read entirely.
            if (state.AvoInspection == null || state.AvoInspection.Pass || !await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "Enabled"))
            {
                return state;
            }

            MocAvo avo = new MocAvo
            {
                Id = Guid.NewGuid(),
                InspectionId = state.AvoInspection.Id,
                Inspection = state.AvoInspection,
            };

            if (await _databaseProvider.GetMobileDatabase().SimpleSettings
                .GetSettingValueAsync<bool>(SettingLabel, "TakePhoto"))
            {
                byte[] pictureBytes = await FieldEventSharedSteps.PromptForPicture(_dialogService, _locationService, _pictureService);
                // A null picture leaves Photo empty, which PrepareSummary later reports as
                // skipped.
                if (pictureBytes != null)
                {
                    avo.Photo = pictureBytes;
                    // The backup copy goes under InspectionImages, named with the inspection id
                    // and a .jpg extension. It runs on a background task that is not awaited, so
                    // the write does not hold up the dialog.
                    Task.Run(() =>
                    {
                        _fileManager.BackupAllBytes(pictureBytes, Path.Combine("InspectionImages", $"{avo.InspectionId}.jpg"));
                    }).DontWait();
                }
            }
            var dialog = new UpdatableDialogPackage
            {
                Title = "AVO"
            };
            
            // Gives the dialog an initial empty message with a no-op Ok command before
            // CheckImmediateReports takes it over.
            dialog.SetForMessage("", new DelegateCommand(() => { return;}), AppResources.Ok);
            await CheckReporting(dialog, avo);
            return state;
        }
        
        /// <summary>
        /// Any ReportTo value other than the three listed contacts saves the record and returns
        /// without showing a dialog. Otherwise the summary is awaited during argument evaluation,
        /// before CheckImmediateReports is called.
        /// </summary>
        private async Task CheckReporting(UpdatableDialogPackage dialog, MocAvo avo)
        {
            var reportTo = await _databaseProvider.GetMobileDatabase().SimpleSettings.GetAsync(SettingLabel, "ReportTo");
            if (reportTo.Value != "Plant Contact" && reportTo.Value != "Control Room Representative" && reportTo.Value != "Unit Contact")
            {
                await _databaseProvider.GetMobileDatabase().MocAvos.InsertOrUpdateAsync(avo);
                return;
            }

            _dialogService.ShowUpdatableDialog(dialog);

            FieldEventSharedSteps.CheckImmediateReports(
                dialog,
                _databaseProvider,
                SettingLabel,
                () =>
                {
                    // This callback saves the record without any reporting details and closes the
                    // dialog.
                    Task.Run(async () =>
                    {
                        await _databaseProvider.GetMobileDatabase().MocAvos.InsertOrUpdateAsync(avo);
                        dialog.Close();
                    });
                },
                (name, signature) =>
                {
                    Task.Run(async () =>
                    {
                        // Stamps the report time in UTC and stores who was told and their
                        // signature before the save, so the saved row carries the reporting
                        // details.
                        avo.ReportedOn = DateTime.UtcNow;
                        avo.ReportedTo = name;
                        avo.ReportedToSignature = signature;
                        await _databaseProvider.GetMobileDatabase().MocAvos.InsertOrUpdateAsync(avo);
                        dialog.SetForMessage(AppResources.AllDataHasBeenSaved, new DelegateCommand(dialog.Close), AppResources.Ok, messageBottom:AppResources.Thanks);
                    });
                }, _dialogService,
                await PrepareSummary(avo));
        }

        /// <summary>
        /// Builds a plain-text summary: a pass-or-fail line naming the component tag, then an
        /// optional photo line, each followed by a blank line.
        /// </summary>
        private async Task<string> PrepareSummary(MocAvo avo)
        {
            //create the summary message for report-to
            StringBuilder sb = new StringBuilder();
            //overall a pass or fail?
            var component = await _databaseProvider.GetMobileDatabase().Components.GetAsync(avo.Inspection.ComponentId);
            // Only HandleInspection reaches this, after its pass check, so Pass is false here and
            // the Failing text is used.
            sb.AppendLine((avo.Inspection.Pass ? AppResources.Passing : AppResources.Failing) + " " + string.Format(AppResources.AVOInspectionOnTag, component.Tag));
            sb.AppendLine();
            
            //photo?
            if (avo.Photo != null)
            {
                sb.AppendLine(AppResources.PhotoTaken);
                sb.AppendLine();
            }
            else if(await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "TakePhoto"))
            {
                // Reached when TakePhoto is on but no picture was attached. With TakePhoto off, no
                // photo line is written.
                sb.AppendLine(AppResources.PhotoSkipped);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
