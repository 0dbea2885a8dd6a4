/*
 * Computes the angle of a target point relative to a given heading, using Android's
 * Location.BearingTo and wrapping each result into the 0–360 degree range.
 */
using Android.Locations;
using CyvoTro.Freedom.Services.Interfaces;

namespace Freedom.Droid.Services
{
    class AndroidBearingService : IBearingService
    {
        public bool CanGetBearing => true;

        public double BearingTo(double fromLatitude, double fromLongitude, double bearing, double toLatitude, double toLongitude)
        {
            var location = new Location(string.Empty)
            {
                Latitude = fromLatitude,
                Longitude = fromLongitude
            };
            var toLocation = new Location(string.Empty)
            {
                Latitude = toLatitude,
                Longitude = toLongitude
            };

            // BearingTo reports degrees east of true north in the -180..180 range, so negative
            // values are wrapped; for example -90 becomes 270.
            var angle = location.BearingTo(toLocation);
            if (angle < 0)
                angle = 360 + angle;
            // Subtracting the heading can go negative again, so it is wrapped a second time; a
            // target at 10 with heading 30 gives -20, which becomes 340.
            angle = angle - (float)bearing;
            if (angle < 0)
                angle = 360 + angle;
            return angle;
        }
    }
}
