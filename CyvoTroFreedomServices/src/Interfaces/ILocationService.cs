/*
 * Location contract exposing the latest and averaged position, bearing and enabled state, with an
 * event for each kind of change. It also has helpers for bearing, distance and bearing-from-north
 * text to a coordinate.
 */
using System;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface ILocationService
    {
        event EventHandler<LocationInfo> LocationChanged;
        event EventHandler<double> BearingChanged;
        event EventHandler<bool> IsEnabledChanged;

        bool IsEnabled { get; }
        bool HasBearing { get; }
        bool HasLocationFix { get; }
        LocationInfo LastLocation { get; }
        LocationInfo AverageLocation { get; }
        double? LastBearing { get; }
        double BearingTo(double latitude, double longitude);
        double DistanceTo(double latitude, double longitude);
        string GetBearingFromNorthText(double latitude, double longitude);
    }
}
