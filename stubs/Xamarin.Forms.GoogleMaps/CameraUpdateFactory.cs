// Stands in for Xamarin.Forms.GoogleMaps' CameraUpdateFactory: makes camera moves.
namespace Xamarin.Forms.GoogleMaps
{
    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition)
        {
            return new CameraUpdate(cameraPosition);
        }
    }
}
