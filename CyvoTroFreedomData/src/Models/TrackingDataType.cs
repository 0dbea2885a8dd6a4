/*
 * Kinds of tracking data: tech, three inspection kinds, or Normal.
 */
namespace CyvoTro.Freedom.Data.Models
{
    public enum TrackingDataType
    {
        Tech,
        M21Inspection,
        AVOInspection,
        OGIInspection,
        Normal,
    }
}
