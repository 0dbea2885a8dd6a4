/*
 * Contract for showing a short toast message to the user.
 */
namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IToastService
    {
        void Toast(string message);
    }
}
