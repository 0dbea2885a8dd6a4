/*
 * Contract for a service that connects to a device identified by its serial string.
 */
namespace CyvoTro.Freedom.Services
{
    public interface IAnalyzerBackgroundService
    {
        void ConnectToDevice(string serial);
    }
}
