/*
 * Decides whether a newer build than the installed one is available by downloading the app's store
 * page and pulling the published version string out of its markup. A failed download counts as "no
 * update". A page whose markup does not match, or a version part that is not a number, leads to a
 * dialog asking the user to check the version manually. Each of the three check methods downloads
 * and parses the page separately, and all of them share the manual-check dialog and the
 * download-page chooser.
 */
using System;
using System.Threading.Tasks;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.Views;
using Prism.Services.Dialogs;
using Telerik.XamarinForms.Input;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.Services
{
    class UpdateService
    {
        readonly IDialogService _dialogService;
        /// <summary>
        /// The dialog service is used only by the manual-check dialog, so any caller that can reach
        /// a parse failure needs to pass one.
        /// </summary>
        public UpdateService(IDialogService dialogService = null)
        {
            _dialogService = dialogService;
        }

        /// <summary>
        /// Treats the presence of the store app's data folder at this fixed path as proof that the
        /// store is installed.
        /// </summary>
        public bool CheckForGooglePlayStore()
        {
            return System.IO.Directory.Exists("/storage/emulated/0/android/data/com.android.vending");
        }

        /// <summary>
        /// OpenAsync is not awaited, so this returns before the browser has opened.
        /// </summary>
        public void OpenDownloadPage()
        {
            if (CheckForGooglePlayStore())
                Browser.OpenAsync("https://play.google.com/store/apps/details?id=com.cyvotro.freedom", BrowserLaunchMode.SystemPreferred);
            else
                Browser.OpenAsync("https://downloads.example/d-s279e581340be4877a5472c9560c165dc", BrowserLaunchMode.SystemPreferred);
        }
        
        /// <summary>
        /// Compares dot-separated parts from left to right and stops at the first difference, with
        /// a missing part counting as 0. With app "1.2.3" and store "1.3": the first parts are 1
        /// and 1, then 2 &lt; 3, so it returns true. With onlyMajorMinor, only the first two parts
        /// are compared, so "1.2.9" against "1.2.10" returns false.
        /// </summary>
        public async Task<bool> CheckForUpdate(bool onlyMajorMinor=false)
        {
            try
            {
                var pageContent = "";
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    pageContent = await client.DownloadStringTaskAsync("https://play.google.com/store/apps/details?id=com.cyvotro.freedom");
                }
                var cutString = "\"You can request that data be deleted\"]]]";
                var appVersion = AppInfo.VersionString;
                // Keeps the text after the first marker, then the text after the first "[[[", then
                // the text inside the first pair of quotes. If the marker is absent, indexing [1]
                // throws, and the general catch below turns that into the manual-check dialog.
                var gpVersion = pageContent.Split(cutString)[1].Split("[[[")[1].Split("\"")[1];
                if (appVersion != gpVersion)
                {
					var appVersionArray = appVersion.Split(".");
					var gpVersionArray = gpVersion.Split(".");
                    var loopLength = onlyMajorMinor ? 2 : (gpVersionArray.Length < appVersionArray.Length ? appVersionArray.Length : gpVersionArray.Length);
                    for (int i = 0; i < loopLength; i++)
                    {
                        int gpVersionInt = i < gpVersionArray.Length ? int.Parse(gpVersionArray[i]) : 0;
                        int appVersionInt = i < appVersionArray.Length ? int.Parse(appVersionArray[i]) : 0;

                        if (appVersionInt < gpVersionInt)
                        {
                            return true;
                        }
                        if (appVersionInt > gpVersionInt)
                        {
                            return false;
                        }
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Net.WebException we)
            {
                return false;
            }
            catch (Exception e)
            {
                _ = e;
                return await RequestManualCheck();
            }
        }

        /// <summary>
        /// Each time the user picks the check-version button, this opens the download page and
        /// shows the dialog again. The reply is matched against the button labels: Cancel gives
        /// true, and check-out or any other reply gives false.
        /// </summary>
        async Task<bool> RequestManualCheck()
        {
            var response = await _dialogService.ShowSimpleDialogAsync(
                AppResources.WarningE,
                CheckForGooglePlayStore() ? AppResources.UnableToVerifyVersionGooglePlay : AppResources.UnableToVerifyVersionShareFile,
                AppResources.Cancel, AppResources.CheckVersion, AppResources.CheckOut);
            while (response == AppResources.CheckVersion)
            {
                OpenDownloadPage();
                response = await _dialogService.ShowSimpleDialogAsync(
                AppResources.WarningE,
                CheckForGooglePlayStore() ? AppResources.UnableToVerifyVersionGooglePlay : AppResources.UnableToVerifyVersionShareFile,
                AppResources.Cancel, AppResources.CheckVersion, AppResources.CheckOut);
            }
            if (response == AppResources.Cancel)
            {
                return true;
            }
            else if (response == AppResources.CheckOut)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Looks only at the first version part. Store "2.0" against app "1.9" gives 2 &gt; 1, so
        /// it returns true.
        /// </summary>
        public async Task<bool> IsMajorUpdateAvailible()
        {
            try
            {
                var pageContent = "";
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    pageContent = await client.DownloadStringTaskAsync("https://play.google.com/store/apps/details?id=com.cyvotro.freedom");
                }
                var cutString = "\"You can request that data be deleted\"]]]";
                var appVersion = AppInfo.VersionString;
                var gpVersion = pageContent.Split(cutString)[1].Split("[[[")[1].Split("\"")[1];
                var appVersionArray = appVersion.Split(".");
                var gpVersionArray = gpVersion.Split(".");
                int appMajor = int.Parse(appVersionArray[0]);
                int gpMajor = int.Parse(gpVersionArray[0]);
                return gpMajor > appMajor;
            }
            catch (System.Net.WebException we)
            {
                return false;
            }
            catch
            {
                return await RequestManualCheck();
            }
        }
        /// <summary>
        /// Looks only at the second version part, whatever the major parts are. An app version with
        /// a single part counts its minor as 0, while a store version with a single part throws and
        /// goes to the manual check.
        /// </summary>
        public async Task<bool> IsMinorUpdateAvailible()
        {
            try
            {
                var pageContent = "";
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    pageContent = await client.DownloadStringTaskAsync("https://play.google.com/store/apps/details?id=com.cyvotro.freedom");
                }
                var cutString = "\"You can request that data be deleted\"]]]";
                var appVersion = AppInfo.VersionString;
                var gpVersion = pageContent.Split(cutString)[1].Split("[[[")[1].Split("\"")[1];
                var appVersionArray = appVersion.Split(".");
                var gpVersionArray = gpVersion.Split(".");
                int appMinor = 1 < appVersionArray.Length ? int.Parse(appVersionArray[1]) : 0;
                int gpMinor = int.Parse(gpVersionArray[1]);
                return gpMinor > appMinor;
            }
            catch (System.Net.WebException we)
            {
                return false;
            }
            catch
            {
                return await RequestManualCheck();
            }
        }
    }
}
