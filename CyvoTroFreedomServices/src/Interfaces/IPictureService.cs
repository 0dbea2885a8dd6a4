/*
 * Camera contract returning picture bytes, with optional overlay text, maximum size, quality and
 * text size.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IPictureService
    {
        Task<byte[]> TakePicture(string textOverlay = null, int maxSize = 1000, int quality = 20, int textSize = 48);
    }
}
