// Stands in for Android.Locations.Availability (Mono.Android): a location provider's status.
namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }
}
