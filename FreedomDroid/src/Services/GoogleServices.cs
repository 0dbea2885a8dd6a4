/*
 * Answers whether maps are available by asking Google Play services whether they are usable on
 * this device.
 */
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.OS;
using CyvoTro.Freedom.Services;

namespace Freedom.Droid.Services
{
    public class GoogleServices : IAvailableServices
    {
        public static bool IsGoogleServicesAvailable()
        {
            int queryResult = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Application.Context);
            // Any result other than Success, such as missing or outdated services, counts as
            // unavailable.
            return queryResult == ConnectionResult.Success;
        }

        public bool IsMapsAvailable()
        {
            return IsGoogleServicesAvailable();
        }
    }
}
