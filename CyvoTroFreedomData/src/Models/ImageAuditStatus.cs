/*
 * Image audit result: None, Pass or Fail, with None as 0.
 */
namespace CyvoTro.Freedom.Data.Models
{
    public enum ImageAuditStatus
    {
        None,
        Pass,
        Fail
    }
}
