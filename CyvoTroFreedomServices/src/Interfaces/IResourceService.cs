/*
 * Contract that opens a named asset as a readable stream.
 */
using System.IO;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IResourceService
    {
        Stream GetAsset(string assetName);
    }
}
