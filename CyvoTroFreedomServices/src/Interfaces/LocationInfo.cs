/*
 * Carries one position reading: when it was retrieved, plus bearing, latitude, longitude, accuracy
 * and altitude, all settable.
 */
using System;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public class LocationInfo
    {
        public DateTime LocationRetrievedDateTime { get; set; }

        public double Bearing { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Accuracy { get; set; }

        public double Altitude { get; set; }
    }
}
