// Stands in for Xamarin.Forms.GoogleMaps' PinType.
namespace Xamarin.Forms.GoogleMaps
{
    public enum PinType
    {
        Generic,
        Place,
    }
}
