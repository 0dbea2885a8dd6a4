// Stands in for the TVA 1000B protocol of the TVA driver (used as a type argument only).
namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// The TVA 1000B protocol.
    /// </summary>
    public class Tva
    {
    }
}
