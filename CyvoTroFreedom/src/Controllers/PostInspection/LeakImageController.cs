/*
 * When the M21 inspection is flagged as a leak, repeatedly offers to photograph it. Each picture
 * taken is inserted as a new LeakImage row linked to the inspection and component, then its bytes
 * are backed up to a file in the background without waiting. The state itself is returned
 * unchanged.
 */
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Task;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Prism.Services.Dialogs;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using System;
using System.IO;

namespace CyvoTro.Freedom.Controllers.PostInspection
{
    public class LeakImageController : IPostInspectionController
    {
        private readonly ILoggingService _loggingService;
        private readonly IPictureService _pictureService;
        private readonly IDialogService _dialogService;
        private readonly IFileManager _fileManager;
        private readonly IDatabaseProvider _databaseProvider;

        public LeakImageController(ILoggingService loggingService, IPictureService pictureService, IDialogService dialogService, IFileManager fileManager, IDatabaseProvider databaseProvider)
        {
            _loggingService = loggingService;
            _pictureService = pictureService;
            _dialogService = dialogService;
            _fileManager = fileManager;
            _databaseProvider = databaseProvider;
        }

        public string Name => nameof(LeakImageController);
        public decimal Priority => 20;

        public async Task<PostInspectionState> HandleInspection(PostInspectionState state)
        {
            // A missing inspection and a null IsLeak both skip pictures; only IsLeak true
            // continues.
            if (state.M21Inspection?.IsLeak == null || state.M21Inspection.IsLeak.Value == false)
            {
                return state;
            }

            try
            {
                var takeMorePictures = DialogResult.No;
                do
                {
                    // The first prompt asks for a picture; after a Yes, later prompts ask for
                    // another. Any No ends the loop.
                    var message = takeMorePictures == DialogResult.No ? AppResources.WouldYouLikeToTakeAPicture : AppResources.WouldYouLikeToTakeAnotherPicture;

                    takeMorePictures = await _dialogService.ShowYesNoAsync(AppResources.TakeLeakPicture,message);
                    if (takeMorePictures == DialogResult.Yes)
                    {
                        // The title combines the component tag and the current local time through
                        // the LeakOnTag format.
                        var fileTitle = string.Format(AppResources.LeakOnTag,state.M21Inspection.Component.Tag,DateTime.Now);

                        var pictureBytes = await _pictureService.TakePicture(fileTitle, 1000);
                        // When no bytes come back nothing is saved, and since the answer was Yes
                        // the prompt repeats.
                        if (pictureBytes != null)
                        {
                            // Awaited, so the row exists before the next prompt; a failed insert
                            // ends the loop through the catch.
                            await Task.Run(async () =>
                            {
                                await _databaseProvider.GetMobileDatabase().LeakImages.InsertAsync(new LeakImage
                                {
                                    Id = Guid.NewGuid(),
                                    InspectionId = state.M21Inspection.Id,
                                    ComponentId = state.M21Inspection.ComponentId,
                                    IsNew = true,
                                    DateAdded = DateTime.UtcNow,
                                    Image = pictureBytes
                                });
                            });

                            // Not awaited (DontWait); the target is
                            // InspectionImages/ComponentId.jpg, the same path for every picture of
                            // that component.
                            Task.Run(() =>
                            {
                                _fileManager.BackupAllBytes(pictureBytes, Path.Combine(@"InspectionImages", $"{state.M21Inspection.ComponentId}.jpg"));
                            }).DontWait();
                        }
                    }
                } while (takeMorePictures == DialogResult.Yes);

                return state;
            }
            catch (Exception ex)
            {
                // Logged; pictures inserted before the failure stay saved.
                _loggingService.Error(ex);
            }
            
            return state;
        }
    }
}
