/*
 * Cylinder contract with settable dates, ppm, port, concentration and active flags. DaysToExpired,
 * Description, Status and IsNewCylinder are get-only and left to implementers to compute; Status
 * is a CylinderStatus.
 */
namespace Cyvotro.Common.CalLogs
{
    public interface ICylinder
    {
        int? CylinderId { get; set; }
        bool IsCalActive { get; set; }
        bool IsDriftActive { get; set; }
        int TargetPpm { get; set; }
        int PortNumber { get; set; }
        int DaysToExpired { get; }
        System.DateTime ExpirationDate { get; set; }
        System.DateTime CertDate { get; set; }
        decimal Concentration { get; set; }
        string CustomLabel { get; set; }
        string Description { get; }
        string Type { get; set; }
        CylinderStatus Status { get; }

        bool IsNewCylinder { get; }
    }
}
