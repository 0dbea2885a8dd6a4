// Stands in for Xamarin.Forms.GoogleMaps' Distance: a length in metres.
namespace Xamarin.Forms.GoogleMaps
{
    public readonly struct Distance
    {
        private Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static Distance FromMeters(double meters)
        {
            return new Distance(meters);
        }
    }
}
