/*
 * Builds the shared dialog steps for field event workflows. Most methods configure an
 * UpdatableDialogPackage (messages, buttons, choice list, text entry, signature) and bind Prism
 * DelegateCommands to callbacks from the caller, so a workflow moves forward when each callback
 * sets up the next step on the same dialog. Some steps read lookups and settings from the mobile
 * database, and the location-description step writes a ComponentPropertySuggestion.
 * PromptForPicture works through IDialogService and IPictureService instead of the shared dialog.
 * CheckImmediateReports reads report settings to choose a recipient and then hands off to
 * ShowReportTo, which builds the report and signature dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Util;
using Cyvotro.Common.Util;
using Prism.Commands;
using Prism.Services.Dialogs;
using Xamarin.Essentials;
using static CyvoTro.Freedom.Util.LocalizationExtensions;
using static CyvoTro.Freedom.Extensions.LookupExtensions;

namespace CyvoTro.Freedom.Controllers.FieldEvents
{
    /// <summary>
    /// Holds only static members and keeps no per-call state; every step works on the dialog
    /// instance the caller passes in.
    /// </summary>
    public class FieldEventSharedSteps
    {
        /// <summary>
        /// Compared with == against the stored "ReportTo" setting in CheckImmediateReports, so a
        /// setting value must match one of these strings exactly, including case, or no report is
        /// required.
        /// </summary>
        public const string PlantContact = "Plant Contact";
        public const string UnitContact = "Unit Contact";
        public const string ControlRoomContact = "Control Room Representative";
        public const string ShiftSupervisor = "Shift Supervisor";
        /// <summary>
        /// Read from AppResources once, when the type is initialized, and offered as the choices in
        /// PromptForCapOrPlug, so a choice callback can compare the selected string with these same
        /// fields.
        /// </summary>
        public static string CapMissingLabel = AppResources.CapMissingLabel;
        public static string PlugMissingLabel = AppResources.PlugMissingLabel;
        public static string ReplacedCapLabel = AppResources.ReplacedCapLabel;
        public static string ReplacedPlugLabel = AppResources.ReplacedPlugLabel;

        public static void AVOHangLeakerTag(UpdatableDialogPackage dialog, Action action)
        {
            // Only the "did it" label and the command are supplied, so the single button runs the
            // caller's action.
            dialog.SetForMessage(
                AppResources.AVOHangALeakerTagOnIt,
                new DelegateCommand(action),
                AppResources.DidIt, null, null, null, null, true, true);
        }

        public static void OELHangLeakerTag(UpdatableDialogPackage dialog, Action action)
        {
            dialog.SetForMessage(
                AppResources.OELHangALeakerTagOnIt,
                new DelegateCommand(action),
                AppResources.DidIt, null, null, null, null, true, true);
        }

        public static void PromptForNumberOfComponents(UpdatableDialogPackage dialog, Action<string> action)
        {
            // The choices are passed as strings and ">5" is not numeric, so the callback has to
            // handle that value itself.
            dialog.SetForChoice(AppResources.HowManyComponentsAreThere, new[] { "1", "2", "3", "4", "5", ">5" },
                new DelegateCommand<string>(action.Invoke));
        }

        /// <summary>
        /// Returns the picture bytes when the user picks Take Photo, and null when the user skips.
        /// </summary>
        public static async Task<byte[]> PromptForPicture(IDialogService dialogService, ILocationService locationService, IPictureService pictureService)
        {
            if (await dialogService.ShowPositiveNegativeAsync(AppResources.TakeAPicture,
                AppResources.RecordAPictureOfTheComponent,
                AppResources.TakePhoto,
                AppResources.SkipPhoto) == DialogResult.Positive)
            {
                //Prepare overlay
                var pictureOverlay = DateTime.UtcNow.ToString();
                if (locationService.HasLocationFix)
                {
                    var location = locationService.AverageLocation;
                    pictureOverlay += $@" Lat: {location.Latitude} Lon: {location.Longitude}";
                }
                else
                {
                    pictureOverlay += " "+AppResources.NoGPS;
                }
                var pictureData = await pictureService.TakePicture(pictureOverlay, 1000, 20, 48);
                return pictureData;
            }
            return null;
        }

        public static void VerifyLocationDescription(UpdatableDialogPackage dialog, IComponent component, Action finishedAction, FreedomContext freedomContext, IDatabaseProvider databaseProvider)
        {
            string locationDescription;
            // A tech who is neither an approver nor a suggester skips the check, and
            // finishedAction runs right away, before this method returns.
            if (!freedomContext.CurrentTech.IsApprover && !freedomContext.CurrentTech.IsSuggester)
            {
                finishedAction();
                return;
            }

            // A suggestion that is already on file is shown in place of the stored property value,
            // so the user confirms the value most recently proposed.
            if (component.HasSuggestion("LocationDescription"))
            {
                locationDescription = component.GetLastSuggestion("LocationDescription").SuggestedValue; //Gets the most recent suggestion
                dialog.MessageTop = string.Format(AppResources.TheSuggestedLocationDescription, component.Tag, locationDescription);
            }
            else
            {
                locationDescription = component.GetPropertyValue("LocationDescription");
                dialog.MessageTop = string.Format(AppResources.TheLocationDescriptionForTag, component.Tag, locationDescription);
            }

            dialog.MessageBottom = AppResources.IsThisAccurate;
            dialog.SetButtons(AppResources.LooksGood, AppResources.IWantToChangeIt
              , true, true);

            // "Looks good" continues without saving anything.
            dialog.PositiveCommand = new DelegateCommand(finishedAction);
            dialog.NegativeCommand = new DelegateCommand(() =>
            {
                dialog.MessageBottom = string.Format(AppResources.WhatWouldYouLikeToChangeTheLocation,
                    component.Tag);
                dialog.SetButtons(AppResources.NevermindLetsContinue, AppResources.SaveChange, true, true);
                dialog.NegativeCommand = new DelegateCommand(() =>
                {
                    // dialog.TextEntry is read when the button is pressed, so the saved text is
                    // whatever the user has typed by then.
                    SaveComponentLocationDescription(component, dialog.TextEntry, freedomContext, databaseProvider);
                    finishedAction();
                });

                dialog.TextEntry = locationDescription;
                dialog.IsTextEntryVisible = true;
            });
        }
        /// <summary>
        /// Saves the entered text as a LocationDescription suggestion. When the current tech is an
        /// approver, the suggestion is saved already approved; otherwise it is saved pending.
        /// </summary>
        private static async Task SaveComponentLocationDescription(IComponent component, string locationDescription, FreedomContext freedomContext, IDatabaseProvider databaseProvider)
        {
            //suggestion saving
            var approved = false;
            // An approver's entry supersedes the others: every LocationDescription suggestion with
            // no ApprovedDate is stamped as rejected by this tech. Suggestions that already have
            // an ApprovedDate are left alone.
            if (freedomContext.CurrentTech.IsApprover)
            {
                approved = true;
                //Automatically reject all other suggestions because this owns it
                if (component.HasSuggestion("LocationDescription"))
                {
                    foreach (var existingSuggestion in
                        component.Suggestions["LocationDescription"].Where(s => !s.ApprovedDate.HasValue))
                    {
                        existingSuggestion.ApprovedDate = DateTime.UtcNow;
                        existingSuggestion.ApprovalEnteredById = freedomContext.CurrentTech.Id;
                        existingSuggestion.ApproverId = freedomContext.CurrentTech.Id;
                        existingSuggestion.Rejected = true;
                    }
                }
            }

            var changeReasonList = await databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.ChangeWhy);
            // Prefers the "ImpLocDesc" change reason and falls back to "Other" when the picklist
            // has no entry with that code.
            var changeReason = changeReasonList.FirstOrDefault(c => c.SysCode == "ImpLocDesc") ?? changeReasonList.FirstOrDefault(c => c.SysCode == "Other");
            // A fresh SuggestionId is created and IsNew is set, so each save adds a new suggestion
            // record.
            var suggestion = new ComponentPropertySuggestion
            {
                Name = "LocationDescription",
                SuggestionId = Guid.NewGuid(),
                Type = "String",
                SuggestedDate = DateTime.UtcNow,
                ComponentId = component.ComponentId,
                LookupType = string.Empty,
                IsNew = true,
                SuggestionEnteredById = freedomContext.CurrentTech.Id,
                SuggesterId = freedomContext.CurrentTech.Id,
                ChangeReasonId = changeReason.Id,
                SuggestedValue = locationDescription,
            };
            // Approver entries get the same approval stamps that the rejected ones receive, but
            // with Rejected set to false.
            if (approved)
            {
                suggestion.ApprovedDate = DateTime.UtcNow;
                suggestion.ApprovalEnteredById = freedomContext.CurrentTech.Id;
                suggestion.ApproverId = freedomContext.CurrentTech.Id;
                suggestion.Rejected = false;
            }
            await databaseProvider.GetMobileDatabase().Components.InsertOrUpdateSuggestionAsync(suggestion);
        }
        public static void ReferenceLocation(UpdatableDialogPackage dialog, string referenceTag, DelegateCommand positiveCommand, DelegateCommand negativeCommand)
        {
            // OK starts disabled (positiveEnabled: false), and the negative button skips the
            // reference description.
            dialog.SetForTextEntry(
                string.Format(
                    AppResources.PleaseDescribeWhereThisTagIsInReference,
                    referenceTag),
                positiveCommand,  AppResources.Ok, negativeCommand, AppResources.SkipReferenceDescription, positiveEnabled: false);
        }

        public static void NewCompLocationDescription(UpdatableDialogPackage dialog, DelegateCommand positiveCommand)
        {
            dialog.SetForTextEntry(AppResources.HowWouldYouDescribeThisComponent,
               positiveCommand,  AppResources.Ok, null, null);
        }

        public static void NewCompType(UpdatableDialogPackage dialog,
            DelegateCommand<string> choiceSelectedCommand, IDatabaseProvider databaseProvider)
        {
            // Sorting by rank happens before filtering, so the types that remain keep their rank
            // order. Only top-level types (no ParentId) that are not deleted and not "<None>" are
            // offered.
            var componentTypes = databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.ComponentType).SortByRankIEnumerable();
            componentTypes = componentTypes.Where(t => !t.ParentId.HasValue && t.DisplayValue != "<None>" && !t.IsDeleted).ToList().AsReadOnly();
            dialog.SetForChoice(AppResources.WhatTypeOfComponentIsIt, componentTypes.Select(t => t.DisplayValue),
                choiceSelectedCommand, null, true);
        }

        public static void NewCompSize(UpdatableDialogPackage dialog,
            DelegateCommand<string> choiceSelectedCommand, IDatabaseProvider databaseProvider)
        {
            // Deleted sizes are dropped before ranking, and LocalizeNone is applied to the list
            // before the display values are taken for the choices.
            var sizes = databaseProvider.GetMobileDatabase().Lookups.GetAll(KnownPicklist.Size).Where(s => !s.IsDeleted).SortByRankIEnumerable().ToList();
            sizes.LocalizeNone();
            dialog.SetForChoice(AppResources.WhatIsTheComponentsSize, sizes.Select(t => t.DisplayValue),
                choiceSelectedCommand);
        }

        /// <summary>
        /// Returns at once after showing a loading message with no buttons; the tag list is filled
        /// in later on a background task.
        /// </summary>
        public static void NewCompNearestTag(UpdatableDialogPackage dialog, DelegateCommand<string> choiceSelectedCommand, IDatabaseProvider databaseProvider)
            {
                dialog.MessageTop = AppResources.LoadingNearbyTags;
                dialog.MessageBottom = string.Empty;
                dialog.SetButtons(null, null, true, true);

                // The task is not awaited, so the caller continues while tags load. Every change
                // to the dialog is marshalled back to the main thread.
                Task.Run(async () =>
                 {

                     var tags = await databaseProvider.GetMobileDatabase().Components.GetAllTagsAsync();
                     // Tags are sorted with NaturalComparer before they are displayed.
                     var tagList = tags.OrderBy(c => c, new NaturalComparer()).ToList();
                     // The first update turns on filtered text entry with a single "Loading"
                     // placeholder and offers only the "don't reference another tag" button. The
                     // second update swaps in the real tags and only then attaches the caller's
                     // choice command.
                     await MainThread.InvokeOnMainThreadAsync(() =>
                     {
                         dialog.SetChoices(new[] {AppResources.Loading});
                         dialog.IsChoiceListVisible = true;
                         dialog.IsTextEntryVisible = true;
                         dialog.TextEntry = string.Empty;
                         dialog.TieTextEntryAndChoices = true;
                         dialog.MessageTop = AppResources.PleaseSelectTheNearestLDARTagForReference;
                         dialog.MessageBottom = AppResources.TypeInTheTextBoxToFilterResults;
                         dialog.SetButtons(null, AppResources.IDontWantToReferenceAnotherTag, true, true);
                     });
                     await MainThread.InvokeOnMainThreadAsync(() =>
                     {
                         dialog.SetChoices(tagList);
                         dialog.ChoiceSelectedCommand = choiceSelectedCommand; 
                     });
                 });
            }


        public static void PromptForCapOrPlug(UpdatableDialogPackage dialog, DelegateCommand<string> choiceSelectedCommand)
        {
            dialog.SetForChoice(AppResources.ReplaceTheCapOrPlugIfPossible,
                new List<string>() { CapMissingLabel, PlugMissingLabel, ReplacedCapLabel, ReplacedPlugLabel }, choiceSelectedCommand);
            // Set after the choice setup, so this prompt is what shows under the choices.
            dialog.MessageBottom = AppResources.SelectOne;
        }


        public static void UseComponentAsReference(UpdatableDialogPackage dialog, IComponent component, DelegateCommand positiveCommand, DelegateCommand negativeCommand)
        {
            dialog.SetForMessage(string.Format(AppResources.LooksLikeYouAreNearTag,
                    component.Tag),
                positiveCommand,  AppResources.Yes, negativeCommand, AppResources.No, string.Format(AppResources.WouldYouLikeToUseTagAsAReference, component.Tag));
        }

        public static void NewCompIsVoc(UpdatableDialogPackage dialog, DelegateCommand positiveCommand, DelegateCommand negativeCommand)
        {
            // "VOC" is supplied as the format argument of the localized question.
            dialog.SetForMessage(string.Format(AppResources.IsThisPotentiallyOnAVOCLine2, "VOC"),
                positiveCommand, AppResources.YesMightBeVOC, negativeCommand, AppResources.DoesntLookLikeIt);
        }

        public static void CheckIfDoubleBlocked(UpdatableDialogPackage dialog, DelegateCommand positiveCommand, DelegateCommand negativeCommand)
        {
            
            dialog.SetForMessage(AppResources.IsItDoubleBlocked,
                positiveCommand,
                AppResources.YesDoubleBlockedANDClosed,
                negativeCommand, AppResources.Nope);
        }

        public static void CheckImmediateReports(UpdatableDialogPackage dialog, IDatabaseProvider databaseProvider, string settingLabel, 
            Action noReportAction, Action<string, byte[]> reportAction, IDialogService dialogService, string summary)
        {
            // Two settings under the caller's label drive the step: "ReportTo" picks the recipient
            // and "RequireSignature" decides whether a signature is collected.
            var reportSetting = databaseProvider.GetMobileDatabase().SimpleSettings.Get(settingLabel, "ReportTo");
            var signatureRequired = databaseProvider.GetMobileDatabase().SimpleSettings.GetSettingValue<bool>(settingLabel, "RequireSignature");
            // Each known recipient string maps to its localized display name; any other value,
            // including one that matches none of the four constants, runs noReportAction and shows
            // no report dialog.
            if (reportSetting.Value == PlantContact)
            {
                ShowReportTo(dialog, AppResources.ThePlantContact, signatureRequired, reportAction, dialogService, summary);
            }
            else if (reportSetting.Value == UnitContact)
            {
                ShowReportTo(dialog, AppResources.TheUnitContact, signatureRequired, reportAction, dialogService, summary);
            }
            else if (reportSetting.Value == ControlRoomContact)
            {
                ShowReportTo(dialog, AppResources.AControlRoomRepresentative, signatureRequired, reportAction, dialogService, summary);
            }
            else if (reportSetting.Value == ShiftSupervisor)
            {
                ShowReportTo(dialog, AppResources.TheShiftSupervisor, signatureRequired, reportAction, dialogService, summary);
            }
            else
            {
                noReportAction();
            }
        }

        /// <summary>
        /// The positive command passes the recipient's display name and whatever dialog.Signature
        /// holds when the button is pressed to reportAction.
        /// </summary>
        public static void ShowReportTo(UpdatableDialogPackage dialog, string name, bool signatureRequired, Action<string, byte[]> reportAction, IDialogService dialogService, string summary)
        {
            dialog.MessageTop = string.Format(AppResources.YouAreRequiredToReportTo, name);
            dialog.IsTextEntryVisible = false;
            dialog.IsChoiceListVisible = false;
            // With a signature required, the stored signature is cleared and OK stays disabled;
            // EnablePositiveOnSignature lets a signature turn it on.
            if (signatureRequired)
            {
                dialog.MessageBottom = string.Format(AppResources.HaveSignBelow, name);
                dialog.IsSignatureVisible = true;
                dialog.EnablePositiveOnSignature = true;
                dialog.SetButtons(AppResources.Ok, AppResources.ShowSummary, false, true);
                dialog.IsPositiveButtonEnabled = false;
                dialog.Signature = null;
                // 200 ms later OK is disabled again on the main thread, so it stays off after this
                // setup until a signature enables it.
                Task.Delay(200).ContinueWith((task) =>
                {
                    MainThread.BeginInvokeOnMainThread(() => dialog.IsPositiveButtonEnabled = false);
                });
            }
            else
            {
                // Without a signature, the positive button reads "<name> notified" and is enabled
                // immediately.
                dialog.SetButtons(string.Format(AppResources.Notified, name), AppResources.ShowSummary, true, true);
            }

            dialog.PositiveCommand = new DelegateCommand(() => { reportAction(name, dialog.Signature); });
            // "Show summary" opens the summary in a separate OK dialog and leaves the report
            // dialog and its commands unchanged.
            dialog.NegativeCommand = new DelegateCommand(() => {dialogService.ShowOk(AppResources.Summary, summary);});
        }

        public enum FieldEventDialogResult
        {
            Nothing,
            Cancel,
            Positive,
            Negative,
            ChoiceSelected
        }
    }
}
