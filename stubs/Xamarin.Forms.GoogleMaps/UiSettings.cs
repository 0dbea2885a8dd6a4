// Stands in for Xamarin.Forms.GoogleMaps' UiSettings: which map controls are shown.
namespace Xamarin.Forms.GoogleMaps
{
    public class UiSettings
    {
        public bool CompassEnabled { get; set; }

        public bool MyLocationButtonEnabled { get; set; }
    }
}
