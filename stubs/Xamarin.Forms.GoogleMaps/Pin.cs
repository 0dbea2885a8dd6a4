// Stands in for Xamarin.Forms.GoogleMaps' Pin: a marker at a position.
namespace Xamarin.Forms.GoogleMaps
{
    public class Pin
    {
        public PinType Type { get; set; }

        public string Label { get; set; }

        public Position Position { get; set; }

        /// <summary>Any object the app keeps with the pin.</summary>
        public object Tag { get; set; }

        public bool IsVisible { get; set; } = true;
    }
}
