/*
 * Reports a tag on a component as suspect VOC. After the user confirms, PerformAction builds a
 * SuspectTag and adds the averaged GPS fix and a photo when the settings allow. It then opens one
 * updatable dialog, which the shared field-event steps take through the location description and
 * the component count. AllDone is the only place the tag is inserted, after which the dialog is
 * turned into a saved message.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using Prism.Services.Dialogs;
using Cyvotro.Common.Extensions.Task;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    public class SuspectTagController : IComponentMenuItemController
    {
        private readonly IDialogService _dialogService;
        private readonly Services.Interfaces.IPictureService _pictureService;
        private readonly Services.Interfaces.ILocationService _locationService;
        private readonly FreedomContext _freedomContext;
        private readonly Cyvotro.Common.IO.IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;

        /// <summary>
        /// Section name shared by each setting this controller reads: Enabled, StoreGPS and
        /// TakePhoto.
        /// </summary>
        private const string SettingLabel = "MOC - Suspect Tags";


        public bool IsEnabled => _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "Enabled");
        public int Priority => 5;
        public string MenuLabel => $"{Resources.AppResources.SuspectNonn} VOC";




        public SuspectTagController(IDialogService dialogService,
                         Services.Interfaces.IPictureService pictureService,
                         Services.Interfaces.ILocationService locationService,
                         FreedomContext freedomContext,
                         Cyvotro.Common.IO.IFileManager fileManager,
                         IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _pictureService = pictureService;
            _locationService = locationService;
            _freedomContext = freedomContext;
            _fileManager = fileManager;
            _databaseProvider = databaseProvider;
        }



        public void PerformAction(IComponent component)
        {
            _dialogService.ShowOkCancel(MenuLabel, Resources.AppResources.YouAreAboutToRreportATagAsVOC, async result =>
            {
                // Any result other than Ok returns before anything is built; DateReported records
                // the UTC time of confirmation, not the time of saving.
                if (result != DialogResult.Ok) return;

                //Create our yet to be storred suspect tag
                var suspect = new Data.Models.Moc.SuspectTag
                {
                    Id = Guid.NewGuid(),
                    ComponentId = component.ComponentId,
                    DateReported = DateTime.UtcNow,
                    ReportedById = _freedomContext.CurrentTech.Id,
                    Component = component,
                };


                //Add the gps if we have it
                if (_locationService.HasLocationFix && _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "StoreGPS"))
                {
                    // Values come from the service's averaged location and are cast to decimal;
                    // without a fix, or with StoreGPS off, the four fields keep their defaults.
                    suspect.Latitude = (decimal)_locationService.AverageLocation.Latitude;
                    suspect.Longitude = (decimal)_locationService.AverageLocation.Longitude;
                    suspect.GpsAltitude = (decimal)_locationService.AverageLocation.Altitude;
                    suspect.GpsAccuracy = (decimal)_locationService.AverageLocation.Accuracy;
                }

                //Setup the dialog we will update throughout this process
                var dialog = new UpdatableDialogPackage
                {
                    Title = MenuLabel,
                    IsCancelButtonVisible = true,
                };
                // Cancel only closes the dialog.
                dialog.CancelCommand = new DelegateCommand(() =>
                {
                    dialog.Close();
                });

                //Called when the picture and location and number components have been addressed
                Action finishAction = () =>
                {
                    // This local function is the continuation handed to VerifyLocationDescription:
                    // it asks for the component count, stores it, hides the entry controls and
                    // calls AllDone.
                    void action() => FieldEventSharedSteps.PromptForNumberOfComponents(dialog,
                        number =>
                        {
                            suspect.NumberOfComponents = number;
                            dialog.IsTextEntryVisible = false;
                            dialog.IsChoiceListVisible = false;
                            AllDone(dialog, suspect);
                        });

                    // The dialog is shown before the shared steps start changing its content.
                    _dialogService.ShowUpdatableDialog(dialog);
                    FieldEventSharedSteps.VerifyLocationDescription(dialog, component, action, _freedomContext, _databaseProvider);
                };

                // The photo step is awaited before finishAction, so the dialog opens only after
                // the picture prompt has finished.
                if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "TakePhoto"))
                {
                    //there's a setting that says we should take pictures
                    //Determine if we took the pic
                    var picture = await FieldEventSharedSteps.PromptForPicture(_dialogService, _locationService, _pictureService);
                    var pictureBytes = picture;

                    // A null result means no picture, so the tag is saved without a photo and
                    // nothing is backed up. Otherwise the bytes are also written to
                    // SuspectTagImages/<tag id>.jpg in the external backup location by a
                    // background task that is not awaited.
                    if (pictureBytes != null)
                    {
                        //Set the photo
                        suspect.Photo = pictureBytes;

                        //backup the picture
                        Task.Run(() => _fileManager.BackupAllBytes(pictureBytes,
                            Path.Combine("SuspectTagImages", $"{suspect.Id}.jpg"),
                            Cyvotro.Common.IO.BackupFileLocations.External)).DontWait();
                    }
                }

                finishAction();
            });
        }

        /// <summary>
        /// Inserts the tag on a background task, then replaces the dialog content with the saved
        /// message, whose button runs the dialog's close command. Cancel is then hidden so the
        /// finished flow offers only that button.
        /// </summary>
        private void AllDone(UpdatableDialogPackage dialog, Data.Models.Moc.SuspectTag suspect)
        {
            Task.Run(async () =>
            {
                await _databaseProvider.GetMobileDatabase().SuspectTags.InsertAsync(suspect);

                dialog.SetForMessage(Resources.AppResources.AllDataHasBeenSaved, dialog.CloseCommand, Resources.AppResources.Ok, null, null, null, null, true, true);
                dialog.IsCancelButtonVisible = false;
            });
        }
    }
}
