/*
 * Optional GPS latitude, longitude, accuracy and altitude for models that record a location.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    public interface IHasCoordinates
    {
        Double? Latitude { get; set; }
        Double? Longitude { get; set; }
        double? Accuracy { get; set; }
        double? Altitude { get; set; }
    }
}
