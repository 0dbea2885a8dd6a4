/*
 * Cylinder expiry states; Expired is zero, so a default-initialized value reads as Expired.
 */
namespace Cyvotro.Common.CalLogs
{
    public enum CylinderStatus
    {
        Expired,
        Valid,
        ExpireSoon,
        ExpireInThreeDays
    }
}
