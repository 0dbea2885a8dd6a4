/*
 * Reports a component found in the field without a tag, recorded against the component the menu
 * was opened from as a reference. After confirmation, PerformAction builds an UnknownComponent
 * holding the reporter, the time and, when the settings allow, the averaged GPS fix and a photo.
 * It then shows one updatable dialog. The shared steps ask for the number of components and then
 * for a location relative to the reference tag. Either answer to that last step ends in AllDone,
 * which inserts the record and shows a saved message.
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
    public class UnknownComponentController : IComponentMenuItemController
    {
        private readonly IDialogService _dialogService;
        private readonly Services.Interfaces.IPictureService _pictureService;
        private readonly Services.Interfaces.ILocationService _locationService;
        private readonly FreedomContext _freedomContext;
        private readonly Cyvotro.Common.IO.IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;

        public bool IsEnabled => _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "Enabled");
        public int Priority => 7;
        public string MenuLabel => Resources.AppResources.UnknownComponent;


        /// <summary>
        /// Section name for the Enabled, StoreGPS and TakePhoto settings read by this controller.
        /// </summary>
        private const string SettingLabel = "MOC - Unknown Component";


        public UnknownComponentController(IDialogService dialogService,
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



        public void PerformAction(IComponent referenceComponent)
        {
            _dialogService.ShowOkCancel(MenuLabel, Resources.AppResources.YouAreAboutToReportUntaggedComponent, async result =>
            {
                // Any result other than Ok returns before anything is built; DateReported is the
                // UTC time of confirmation, not of saving.
                if (result != DialogResult.Ok) return;

                //Create our to be stored it we find a line
                var unknownComponent = new Data.Models.Moc.UnknownComponent
                {
                    Id = Guid.NewGuid(),
                    DateReported = DateTime.UtcNow,
                    ReportedById = _freedomContext.CurrentTech.Id,
                    ReferenceComponentId = referenceComponent.ComponentId,
                };


                //Add the gps if we have it
                if (_locationService.HasLocationFix && _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "StoreGPS"))
                {
                    // Taken from the averaged location and cast to decimal; without a fix, or with
                    // StoreGPS off, these fields keep their defaults.
                    unknownComponent.Latitude = (decimal)_locationService.AverageLocation.Latitude;
                    unknownComponent.Longitude = (decimal)_locationService.AverageLocation.Longitude;
                    unknownComponent.GpsAltitude = (decimal)_locationService.AverageLocation.Altitude;
                    unknownComponent.GpsAccuracy = (decimal)_locationService.AverageLocation.Accuracy;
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
                // Set before the dialog is first shown.
                dialog.IsPositiveButtonEnabled = true;


                //Called when the picture and location and number components have been addressed
                Action finishAction = () =>
                {
                    // The dialog is shown first, and the count prompt then replaces its content.
                    _dialogService.ShowUpdatableDialog(dialog);

                    FieldEventSharedSteps.PromptForNumberOfComponents(dialog, number =>
                    {
                        // The count is stored before the reference location step, which is reached
                        // only after a number has been given.
                        unknownComponent.NumberOfComponents = number;
                        dialog.IsTextEntryVisible = false;
                        dialog.IsChoiceListVisible = false;

                        // Both commands lead to AllDone. The first also copies the typed text into
                        // ReferenceLocation; the second saves the record with ReferenceLocation
                        // never assigned.
                        FieldEventSharedSteps.ReferenceLocation(dialog,
                            referenceComponent.Tag,
                            new DelegateCommand(() =>
                                {
                                    unknownComponent.ReferenceLocation = dialog.TextEntry;
                                    AllDone(dialog, unknownComponent);
                                }),
                            new DelegateCommand(() =>
                                {
                                    AllDone(dialog, unknownComponent);
                                }));
                    });
                };



                // The photo step is awaited before finishAction, so the dialog opens only after
                // the picture prompt has finished.
                if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "TakePhoto"))
                {
                    //there's a setting that says we should take pictures
                    //Determine if we took the pic
                    var picture = await FieldEventSharedSteps.PromptForPicture(_dialogService, _locationService, _pictureService);
                    var pictureBytes = picture;

                    // A null result leaves the record without a photo and skips the backup.
                    // Otherwise the bytes go to UnknownCompImages/<record id>.jpg in the external
                    // backup location on a task that is not awaited.
                    if (pictureBytes != null)
                    {
                        //Set the photo
                        unknownComponent.Photo = pictureBytes;

                        //backup the picture
                        Task.Run(() => _fileManager.BackupAllBytes(pictureBytes,
                            Path.Combine("UnknownCompImages", $"{unknownComponent.Id}.jpg"),
                            Cyvotro.Common.IO.BackupFileLocations.External)).DontWait();
                    }
                }

                finishAction();
            });
        }

        /// <summary>
        /// Inserts the record on a background task, then shows the saved message with a button that
        /// runs the dialog's close command, and hides Cancel.
        /// </summary>
        private void AllDone(UpdatableDialogPackage dialog, Data.Models.Moc.UnknownComponent unknownComponent)
        {
            Task.Run(async () =>
            {
                await _databaseProvider.GetMobileDatabase().UnknownComponents.InsertAsync(unknownComponent);

                dialog.SetForMessage(Resources.AppResources.AllDataHasBeenSaved, dialog.CloseCommand, Resources.AppResources.Ok, null, null, null, null, true, true);
                dialog.IsCancelButtonVisible = false;
            });
        }
    }
}
