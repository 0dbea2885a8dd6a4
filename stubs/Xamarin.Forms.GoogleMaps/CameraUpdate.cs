// Stands in for Xamarin.Forms.GoogleMaps' CameraUpdate: a camera move, made by CameraUpdateFactory.
namespace Xamarin.Forms.GoogleMaps
{
    public sealed class CameraUpdate
    {
        internal CameraUpdate(CameraPosition cameraPosition)
        {
            CameraPosition = cameraPosition;
        }

        /// <summary>Where the move puts the camera.</summary>
        public CameraPosition CameraPosition { get; }
    }
}
