// Stands in for Android.Gms.Common.GoogleApiAvailability (Play services): there are no Play services here unless the host says so (Android.Host.AndroidDevice.PlayServicesAvailable).
using Android.Content;
using Android.Host;

namespace Android.Gms.Common
{
    public class GoogleApiAvailability : Java.Lang.Object
    {
        private GoogleApiAvailability()
        {
        }

        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context)
        {
            return AndroidDevice.PlayServicesAvailable ? ConnectionResult.Success : ConnectionResult.ServiceMissing;
        }
    }
}
