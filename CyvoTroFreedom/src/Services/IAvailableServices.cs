/*
 * Contract for asking, at runtime, whether map functionality is available on this platform.
 */
namespace CyvoTro.Freedom.Services
{
    public interface IAvailableServices
    {
        bool IsMapsAvailable();
    }
}
