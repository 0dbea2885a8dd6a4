/*
 * Wraps Prism's dialog service in helpers that show the "SimpleDialog", "ChoiceDialog" and
 * "UpdatableDialog" views and turn the user's answer into a result. The simple helpers pass a
 * title, a message and up to three button labels as dialog parameters, then read back the
 * "SelectedButton" parameter. The callback forms post to the main thread and report through an
 * Action, while the async forms await ShowDialogAsync. The Yes/No, Ok/Cancel and Positive/Negative
 * wrappers compare the returned label with the label they passed, so any other answer falls to the
 * negative result. An optional static logging service records each dialog shown and each choice
 * made.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using Cyvotro.Common.Services;
using Prism.Services.Dialogs;
using Xamarin.Forms;

namespace CyvoTro.Freedom.Extensions
{
    public static class DialogExtensions
    {
        /// <summary>
        /// Static and shared by every call; when it is null, the null-conditional calls skip
        /// logging.
        /// </summary>
        public static ILoggingService LoggingService { get; set; }

        public static void ShowSimpleDialog(this IDialogService dialogService,
            string title, string message, string buttonOne = "Ok", string buttonTwo = null, string buttonThree = null, Action<string> callBack = null)
        {
            LoggingService?.Info($"Showing dialog with title: {title}\nAnd message: {message}");
            // The dialog is built and shown on the main thread, so this method returns before the
            // dialog appears and the callback runs later.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Null labels for buttons two and three are still added as entries, with null
                // values.
                DialogParameters dialogParameters = new DialogParameters
                {
                    { "Title", title },
                    { "Message", message },
                    { "ChoiceOneLabel", buttonOne },
                    { "ChoiceTwoLabel", buttonTwo },
                    { "ChoiceThreeLabel", buttonThree }
                };
                
                dialogService.ShowDialog("SimpleDialog", dialogParameters,
                    result =>
                    {
                        LoggingService?.Info("User selected " + result.Parameters.GetValue<string>("SelectedButton"));
                        callBack?.Invoke(result.Parameters.GetValue<string>("SelectedButton"));
                    });
            });

        }

        public static async Task<string> ShowSimpleDialogAsync(this IDialogService dialogService,
            string title, string message,
            string buttonOne = "Ok", string buttonTwo = null, string buttonThree = null)
        {
            LoggingService?.Info($"Showing dialog with title: {title}\nAnd message: {message}");
            DialogParameters dialogParameters = new DialogParameters
            {
                {"Title", title},
                {"Message", message},
                {"ChoiceOneLabel", buttonOne},
                {"ChoiceTwoLabel", buttonTwo},
                {"ChoiceThreeLabel", buttonThree}
            };

            // Unlike ShowSimpleDialog, this is not posted to the main thread. It shows the dialog
            // from the caller's context and resumes there with the selected label.
            var result = await dialogService.ShowDialogAsync("SimpleDialog", dialogParameters);
            LoggingService?.Info("User selected " + result.Parameters.GetValue<string>("SelectedButton"));
            return result.Parameters.GetValue<string>("SelectedButton");
        }

        public static void ShowYesNo(this IDialogService dialogService, 
            string title, string message, 
            Action<DialogResult> dialogCallback = null)
        {
            dialogService.ShowSimpleDialog(title, 
                message, AppResources.Yes, AppResources.No, 
                callBack: result =>
            {
                // Defaults to No, so any label other than the localized Yes, including null, maps
                // to No.
                DialogResult callbackResult = DialogResult.No;
                if (result == AppResources.Yes)
                    callbackResult = DialogResult.Yes;
                dialogCallback?.Invoke(callbackResult);
            });
        }

        public static async Task<DialogResult> ShowYesNoAsync(this IDialogService dialogService,
            string title,
            string message)
        {
            var result = await dialogService.ShowSimpleDialogAsync(title, message, AppResources.Yes, AppResources.No);
            // Same mapping as ShowYesNo: only an exact match with AppResources.Yes yields Yes.
            DialogResult returnValue = DialogResult.No;
            if (result == AppResources.Yes)
                returnValue = DialogResult.Yes;
            return returnValue;
        }

        public static void ShowOk(this IDialogService dialogService,
            string title, string message, Action<DialogResult> dialogCallback = null)
        {
            // Only one button label is passed, and the callback reports Ok whatever label comes
            // back.
            dialogService.ShowSimpleDialog(title, message, AppResources.Ok, 
                callBack: result =>
                {
                    dialogCallback?.Invoke(DialogResult.Ok);
                });
                
        }

        public static async Task<DialogResult> ShowOkAsync(this IDialogService dialogService, 
            string title, string message)
        {
            // Uses the literal "Ok" rather than AppResources.Ok, which ShowOk uses. The returned
            // label is ignored and Ok is always returned.
            await dialogService.ShowSimpleDialogAsync(title, message, "Ok");
            return DialogResult.Ok;
        }

        /// <summary>
        /// Builds a fixed apology text, then a section after blank lines holding the optional extra
        /// text (empty when null) and the exception message on its own line, and shows it with a
        /// single Ok button. For example, "Saving" and e.Message "Timeout" end the text with
        /// "Additional Information: Saving\nTimeout".
        /// </summary>
        public static async Task<DialogResult> ShowUnexpectedException(this IDialogService dialogService,
            Exception e, string additionalMessage = null)
        {
            var message =
                "An unexpected error occured. If the error continues to occur please contact CyvoTro support. We apologize for the inconvenience.";
            message += "\n\n\nAdditional Information: ";
            message += additionalMessage ?? string.Empty;
            message += "\n";
            message += e.Message;
            return await dialogService.ShowOkAsync("Unexpected Error", message);
        }

        public static void ShowOkCancel(this IDialogService dialogService,
            string title, string message, Action<DialogResult> dialogCallback = null)
        {
            dialogService.ShowSimpleDialog(title, message, AppResources.Ok, AppResources.Cancel,
                callBack: result =>
                {
                    // Cancel is the default, so only an exact match with AppResources.Ok yields
                    // Ok.
                    DialogResult callbackResult = DialogResult.Cancel;
                    if (result == AppResources.Ok)
                        callbackResult = DialogResult.Ok;
                    dialogCallback?.Invoke(callbackResult);
                });
        }

        public static async Task<DialogResult> ShowOkCancelAsync(this IDialogService dialogService, string title, string message)
        {
            var result = await dialogService.ShowSimpleDialogAsync(title, message, AppResources.Ok, AppResources.Cancel);
            DialogResult returnValue = DialogResult.Cancel;
            if (result == AppResources.Ok)
                returnValue = DialogResult.Ok;
            return returnValue;
        }

        public static void ShowPositiveNegative(this IDialogService dialogService, string title, string message, string positive, 
            string negative, Action<DialogResult> dialogCallback)
        {

            dialogService.ShowSimpleDialog(title, message, positive, negative,
                callBack: result =>
            {
                // Compares with the caller's own positive label; if positive and negative are the
                // same string, the result is always Positive.
                DialogResult callbackResult = DialogResult.Negative;
                if (result == positive)
                    callbackResult = DialogResult.Positive;
                dialogCallback?.Invoke(callbackResult);
            });
        }

        public static async Task<DialogResult> ShowPositiveNegativeAsync(this IDialogService dialogService, 
            string title, string message, string positive, string negative)
        {
            var result = await dialogService.ShowSimpleDialogAsync(title, message, positive, negative);

            DialogResult returnValue = DialogResult.Negative;
            if (result == positive)
                returnValue = DialogResult.Positive;
            return returnValue;
        }

        /// <summary>
        /// Packs the title, message, choices and cancel flag into one ChoiceDialogPackage under its
        /// key, then reads the selection back from a package under the same key in the result. A
        /// null result parameter set, or one without the key, returns null as a cancel. choices
        /// must not be null, because its Count is logged first.
        /// </summary>
        public static async Task<string> ShowChoiceAsync(this IDialogService dialogService, string title, string message, 
            List<string> choices, bool canCancel = true)
        {
            LoggingService?.Info($"Showing choice dialog with title {title} and {choices.Count} choices");
            DialogParameters dialogParameters = new DialogParameters
            {
                { 
                    ChoiceDialogPackage.Key, new ChoiceDialogPackage
                    {
                        Title = title, 
                        Message = message, 
                        Choices = choices, 
                        CanCancel = canCancel
                    }
                }
                
            };

            var result = await dialogService.ShowDialogAsync("ChoiceDialog", dialogParameters);

            if (result.Parameters == null || !result.Parameters.ContainsKey(ChoiceDialogPackage.Key))
            {
                LoggingService?.Info($"User selected cancel");
                return null;
            }
            
            // The log falls back to "cancel" when the returned package or its SelectedChoice is
            // null, and in that case null is returned.
            LoggingService?.Info($"User selected {result?.Parameters?.GetValue<ChoiceDialogPackage>(ChoiceDialogPackage.Key)?.SelectedChoice ?? "cancel"}");

            return result?.Parameters?.GetValue<ChoiceDialogPackage>(ChoiceDialogPackage.Key)?.SelectedChoice;
        }
        
        /// <summary>
        /// Starts the dialog on the main thread and returns at once, without waiting for it to
        /// close. The package goes in under UpdatableDialogPackage.Key, together with a "UIAction"
        /// delegate that posts any Action given to it to the main thread.
        /// </summary>
        public static void ShowUpdatableDialog(this IDialogService dialogService, UpdatableDialogPackage package)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                void Action(Action action)
                {
                    Device.BeginInvokeOnMainThread(action);
                }

                await dialogService.ShowDialogAsync("UpdatableDialog", parameters: new DialogParameters
                {
                    { UpdatableDialogPackage.Key, package },
                    { "UIAction", (Action<Action>)Action}
                });
            });
        }
        
    }
}
