// Stands in for Prism's IDialogService extensions.
using System.Threading.Tasks;

namespace Prism.Services.Dialogs
{
    public static class IDialogServiceExtensions
    {
        public static void ShowDialog(this IDialogService dialogService, string name)
        {
            dialogService.ShowDialog(name, null, r => { });
        }

        public static void ShowDialog(this IDialogService dialogService, string name, IDialogParameters parameters)
        {
            dialogService.ShowDialog(name, parameters, r => { });
        }

        /// <summary>Shows the dialog; the task completes with its result when it closes.</summary>
        public static Task<IDialogResult> ShowDialogAsync(this IDialogService dialogService, string name, IDialogParameters parameters = null)
        {
            var completion = new TaskCompletionSource<IDialogResult>();
            dialogService.ShowDialog(name, parameters, r => completion.TrySetResult(r));
            return completion.Task;
        }
    }
}
