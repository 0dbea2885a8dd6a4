/*
 * Contract computing a bearing from a position and current bearing toward a target, guarded by
 * CanGetBearing.
 */
namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IBearingService
    {
        bool CanGetBearing { get; }
        double BearingTo(double fromLatitude, double fromLongitude, double bearing, double toLatitude, double toLongitude);
    }
}
