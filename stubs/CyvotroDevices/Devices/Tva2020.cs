// Stands in for the TVA 2020 protocol of the TVA driver (used as a type argument only).
namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// The TVA 2020 protocol.
    /// </summary>
    public class Tva2020
    {
    }
}
