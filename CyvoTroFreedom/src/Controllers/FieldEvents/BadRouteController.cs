/*
 * Handles the bad-route menu action for a component. After the user confirms, it builds a BadRoute
 * record, adds averaged GPS values and a photo when the settings allow, and then drives one
 * updatable dialog through a chain of callbacks. The chain runs the location-description check,
 * then the component count, then an optional ReferenceEquipmentNumber (ren) review, and ends in
 * AllDone, which saves the record. The same BadRoute object and dialog pass through every step, so
 * each step adds to one record and reuses one window. Every switch is read from the "MOC - Bad
 * Routes" settings group.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Moc;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Util;
using Prism.Commands;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    public class BadRouteController : IComponentMenuItemController
    {
        private readonly IDialogService _dialogService;
        private readonly IPictureService _pictureService;
        private readonly ILocationService _locationService;
        private readonly FreedomContext _freedomContext;
        private readonly IDatabaseProvider _databaseProvider;

        /// <summary>
        /// Queried on each access rather than stored in a field, so the menu follows the current
        /// "Enabled" value of the settings group.
        /// </summary>
        public bool IsEnabled => _databaseProvider.GetMobileDatabase().SimpleSettings
            .GetSettingValue<bool>(SettingLabel, "Enabled");

        public int Priority => 5;

        public string MenuLabel
        {
            get
            {
                // The resource text is replaced with a fuller label only when it is exactly "bad"
                // or "malo". Any other text is returned unchanged.
                string label = AppResources.RouteBadRoute;
                if (label == "bad") label = "Bad Route";
                if (label == "malo") label = "Mala Ruta";
                return label;
            }
        }
        /// <summary>
        /// Settings group for every setting this controller reads: Enabled, StoreGPS, TakePhoto and
        /// ConfirmRen.
        /// </summary>
        private const string SettingLabel = "MOC - Bad Routes";

        public BadRouteController(IDialogService dialogService, IPictureService pictureService,
            ILocationService locationService, FreedomContext freedomContext, IDatabaseProvider databaseProvider)
        {
            _dialogService = dialogService;
            _pictureService = pictureService;
            _locationService = locationService;
            _freedomContext = freedomContext;
            _databaseProvider = databaseProvider;
        }
        
        /// <summary>
        /// Because this is async void, the caller cannot await it or observe its exceptions, and
        /// the rest of the flow continues through dialog callbacks after it returns. Nothing is
        /// created or saved if the user does not answer Ok to the first prompt.
        /// </summary>
        public async void PerformAction(IComponent component)
        {
            if (await _dialogService.ShowOkCancelAsync(MenuLabel, AppResources.YouAreAboutToReportTagsOutOfSequence) != DialogResult.Ok) return;

            // Id, UTC timestamp and reporter are fixed here. Location, photo and component count
            // are added by later steps before AllDone stores the record.
            BadRoute route = new BadRoute
            {
                Id = Guid.NewGuid(),
                ComponentId = component.ComponentId,
                DateReported = DateTime.UtcNow,
                ReportedById = _freedomContext.CurrentTech.Id,
                Component = component
            };

            //handle gps
            bool storeLocation = _locationService.HasLocationFix;
            // Location is stored only when a fix exists and StoreGPS is true. Without a fix, the
            // settings read is skipped.
            if (storeLocation) storeLocation = await _databaseProvider.GetMobileDatabase().SimpleSettings
                .GetSettingValueAsync<bool>(SettingLabel, "StoreGPS");

            if (storeLocation)
            {
                // Takes the service's averaged reading and casts each value to nullable decimal
                // for the record.
                route.Latitude = (decimal?)_locationService.AverageLocation.Latitude;
                route.Longitude = (decimal?)_locationService.AverageLocation.Longitude;
                route.GpsAltitude = (decimal?)_locationService.AverageLocation.Altitude;
                route.GpsAccuracy = (decimal?)_locationService.AverageLocation.Accuracy;
            }

            UpdatableDialogPackage dialog = new UpdatableDialogPackage
            {
                Title = MenuLabel,
                IsCancelButtonVisible = true
            };

            // The photo is taken before the updatable dialog appears, so it is already on the
            // record when the later steps run.
            if (await _databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValueAsync<bool>(SettingLabel, "TakePhoto"))
            {
                route.Photo = await FieldEventSharedSteps.PromptForPicture(_dialogService, _locationService, _pictureService);
            }

            _dialogService.ShowUpdatableDialog(dialog);
            // Each step receives the next one as a callback: the location check continues into the
            // component count prompt, and that count is stored before the ren step starts.
            FieldEventSharedSteps.VerifyLocationDescription(dialog, component, () =>
            {
                FieldEventSharedSteps.PromptForNumberOfComponents(dialog, number =>
                {
                    route.NumberOfComponents = number;

                    // Hides the input controls left by the count prompt, so the following message
                    // screens start without them.
                    dialog.IsTextEntryVisible = false;
                    dialog.IsChoiceListVisible = false;

                    // Read synchronously inside the callback. When ConfirmRen is false, no ren
                    // question is asked and the record is saved directly.
                    if (_databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(SettingLabel, "ConfirmRen"))
                    {
                        CheckRen(dialog, route);
                    }
                    else
                    {
                        AllDone(dialog, route);
                    }

                });
            }, _freedomContext, _databaseProvider);
        }

        /// <summary>
        /// Finds the component's current ren display text and then picks the next screen: confirm
        /// it, offer to assign one, or save. For example, a suggester with no suggestion and no
        /// approved value, while the picklist has entries, goes to NoRenAssigned. A tech who is
        /// neither approver nor suggester always ends in AllDone.
        /// </summary>
        private void CheckRen(UpdatableDialogPackage dialog, BadRoute route)
        {
            string ren = string.Empty;

            //first check suggests
            if (route.Component.Suggestions.ContainsKey("ReferenceEquipmentNumber") && route.Component.Suggestions["ReferenceEquipmentNumber"].Any())
            {
                // The most recent suggestion wins, and its value is treated as a lookup id. A
                // value that is not a Guid is cleared, so the approved property is checked next.
                ren = route.Component.Suggestions["ReferenceEquipmentNumber"].Last().SuggestedValue;
                if (Guid.TryParse(ren, out Guid lookupId))
                {
                    // A Guid with no matching lookup gives null, which the IsNullOrEmpty checks
                    // below treat the same as no value.
                    ren = _databaseProvider.GetMobileDatabase().Lookups.Get(lookupId)?.DisplayValue;
                }
                else
                {
                    ren = string.Empty;
                }
            }
            
            //now see if it has an approved ren
            if (string.IsNullOrEmpty(ren) && route.Component.ComponentProperties.ContainsKey("ReferenceEquipmentNumber"))
            {
                // Used as a fallback only when no usable suggestion text was found.
                Guid lookupId = route.Component.GetGuidProperty("ReferenceEquipmentNumber");
                ren = _databaseProvider.GetMobileDatabase().Lookups.Get(lookupId)?.DisplayValue;
            }

            // Here this list only decides whether the picklist has any entries at all.
            var rens = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.ReferenceEquipmentNumber).ToList();
            rens.LocalizeNone();

            if (!string.IsNullOrEmpty(ren))
            {
                if (_freedomContext.CurrentTech.IsApprover || _freedomContext.CurrentTech.IsSuggester)
                {
                    ConfirmRen(dialog, route, ren);
                    return;
                }
            }

            // With an empty picklist there is nothing to choose from, so the offer to assign is
            // skipped and the record is saved.
            if (string.IsNullOrEmpty(ren) && rens.Any())
            {
                if (_freedomContext.CurrentTech.IsApprover || _freedomContext.CurrentTech.IsSuggester)
                {
                    NoRenAssigned(dialog, route);
                    return;
                }
            }

            AllDone(dialog, route);
        }

        /// <summary>
        /// Yes opens the ren picker, and Not Now saves the record without touching the ren.
        /// </summary>
        private void NoRenAssigned(UpdatableDialogPackage dialog, BadRoute route)
        {
            dialog.SetForMessage(AppResources.ThisComponentDoesNotHaveAREN, new DelegateCommand(() =>
            {
                ChangeRen(dialog, route);
            }), AppResources.Yes, new DelegateCommand(() =>
            {
                AllDone(dialog, route);
            }), AppResources.NotNow, AppResources.WouldYouLikeToAssignOne, null, true, true);
        }

        /// <summary>
        /// Confirming saves the record as is, and declining opens the picker through ChangeRen.
        /// </summary>
        private void ConfirmRen(UpdatableDialogPackage dialog, BadRoute route, string ren)
        {
            dialog.SetForMessage(string.Format(AppResources.IsXTheCorrectRENForThisComponent2, ren), new DelegateCommand(() =>
            {
                AllDone(dialog, route);
            }), AppResources.YesThisIsCorrect, new DelegateCommand(() =>
            {
                ChangeRen(dialog, route);
            }), AppResources.NoIWantToChangeIt, null, null, true, true);
        }

        /// <summary>
        /// Lists every ren display value, and picking one writes a suggestion through UpdateRen.
        /// The positive command, labelled with the leave-it text, hides the picker and saves
        /// without any suggestion.
        /// </summary>
        private void ChangeRen(UpdatableDialogPackage dialog, BadRoute route)
        {
            var rens = _databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.ReferenceEquipmentNumber);

            dialog.SetForChoice(AppResources.WhatIsTheCorrectRENForThisComponent,
                rens.Select(r => r.DisplayValue), new DelegateCommand<string>(selected =>
                {
                    UpdateRen(dialog, route, selected, rens);
                }));

            dialog.SetButtons(AppResources.NevermindLeaveItTheWayItWas, null, true, true);
            dialog.PositiveCommand = new DelegateCommand(() =>
            {
                dialog.IsChoicePickerVisible = false;
                AllDone(dialog, route);
            });
        }

        /// <summary>
        /// Records the picked ren as a new suggestion and then saves the bad route. For an
        /// approver, every pending ren suggestion is marked rejected and the new one is approved at
        /// once. For other techs, existing suggestions are left alone and the new one stays
        /// pending.
        /// </summary>
        private async void UpdateRen(UpdatableDialogPackage dialog, BadRoute route, string selectedRen, System.Collections.Generic.List<LookupItem> allRens)
        {
            bool approved = false;
            if (_freedomContext.CurrentTech.IsApprover)
            {
                approved = true;
                
                //auto-reject any suggests
                if (route.Component.HasSuggestion("ReferenceEquipmentNumber"))
                {
                    // Only suggestions without an ApprovedDate are changed; earlier approved or
                    // rejected ones keep their values.
                    foreach (var s in route.Component.Suggestions["ReferenceEquipmentNumber"].Where(s => s.ApprovedDate == null))
                    {
                        s.ApprovedDate = DateTime.UtcNow;
                        s.ApprovalEnteredById = _freedomContext.CurrentTech.Id;
                        s.ApproverId = _freedomContext.CurrentTech.Id;
                        s.Rejected = true;
                    }
                }
            }
            
            //suggest the new value (which might actually be the old value, if it was decided not to change anything)
            string id = null;
            // Maps the display text back to a lookup id. When texts repeat, the first match wins.
            // An unmatched text or a Guid.Empty id leaves SuggestedValue null.
            var ls = allRens.FirstOrDefault(r => r.DisplayValue == selectedRen);
            if (ls != null && ls.Id != Guid.Empty) id = ls.Id.ToString();

            var reasons = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);

            // Prefers the ImpLocDesc change reason and falls back to Other.
            var reason = reasons.FirstOrDefault(c => c.SysCode == "ImpLocDesc") ?? reasons.FirstOrDefault(c => c.SysCode == "Other");

            //create a suggestion for them.  If they are an approver, it will need to auto-approve
            var suggestion = new ComponentPropertySuggestion
            {
                Name = "ReferenceEquipmentNumber",
                SuggestionId = Guid.NewGuid(),
                Type = "Lookup",
                SuggestedDate = DateTime.UtcNow,
                ComponentId = route.Component.ComponentId,
                SuggestedValue = id,
                LookupType = "ReferenceEquipmentNumber",
                IsNew = true,
                SuggestionEnteredById = _freedomContext.CurrentTech.Id,
                SuggesterId = _freedomContext.CurrentTech.Id,
                ChangeReasonId = reason.Id
            };
            if (approved)
            {
                suggestion.ApprovedDate = DateTime.UtcNow;
                suggestion.ApprovalEnteredById = _freedomContext.CurrentTech.Id;
                suggestion.ApproverId = _freedomContext.CurrentTech.Id;
                suggestion.Rejected = false;
            }

            // The suggestion insert finishes before AllDone queues the route save.
            await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateSuggestionAsync(suggestion);

            AllDone(dialog, route);
        }
        /// <summary>
        /// Final step of every path. The insert runs on a thread-pool task that is not awaited, so
        /// this method returns at once. The dialog switches to the thank-you message only after the
        /// insert completes.
        /// </summary>
        private void AllDone(UpdatableDialogPackage dialog, BadRoute route)
        {
            //save data
            Task.Run(async () =>
            {
                await _databaseProvider.GetMobileDatabase().BadRoutes.InsertAsync(route);

                // Cancel is hidden, so the only way out is the Ok button bound to the dialog's
                // close command.
                dialog.IsCancelButtonVisible = false;
                dialog.SetForMessage(AppResources.AllDataHasBeenRecordedThanks, dialog.CloseCommand, AppResources.Ok );
            });
        }
    }
}
