// Stands in for Xamarin.Forms.GoogleMaps' Android start-up (Xamarin.FormsGoogleMaps): there is no map service to set up here.
namespace Xamarin
{
    public static class FormsGoogleMaps
    {
        /// <param name="activity">The Android activity.</param>
        /// <param name="bundle">Its saved state.</param>
        public static void Init(object activity, object bundle)
        {
        }
    }
}
