// Stands in for Android.Locations.Location (Mono.Android): a fix, with distance and bearing between fixes on a spherical Earth.
using System;

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        private const double EarthRadiusMetres = 6371008.8;

        public Location(string provider)
        {
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        /// <summary>Horizontal accuracy in metres.</summary>
        public float Accuracy { get; set; }

        public double Altitude { get; set; }

        /// <summary>Course over ground in degrees.</summary>
        public float Bearing { get; set; }

        /// <summary>Great-circle distance in metres.</summary>
        public float DistanceTo(Location dest)
        {
            var (lat1, lat2) = (Radians(Latitude), Radians(dest.Latitude));
            var dLat = lat2 - lat1;
            var dLon = Radians(dest.Longitude - Longitude);
            var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return (float)(2 * EarthRadiusMetres * Math.Asin(Math.Min(1, Math.Sqrt(h))));
        }

        /// <summary>Initial bearing towards <paramref name="dest"/>, in degrees east of true north, -180 to 180.</summary>
        public float BearingTo(Location dest)
        {
            var (lat1, lat2) = (Radians(Latitude), Radians(dest.Latitude));
            var dLon = Radians(dest.Longitude - Longitude);
            var y = Math.Sin(dLon) * Math.Cos(lat2);
            var x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
            return (float)(Math.Atan2(y, x) * 180 / Math.PI);
        }

        private static double Radians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
