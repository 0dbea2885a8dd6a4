// Stands in for Xamarin.Forms.GoogleMaps' CameraPosition: where the camera looks and its zoom level.
namespace Xamarin.Forms.GoogleMaps
{
    public sealed class CameraPosition
    {
        public CameraPosition(Position target, double zoom)
        {
            Target = target;
            Zoom = zoom;
        }

        public Position Target { get; }

        public double Zoom { get; }
    }
}
