using System.IO;
using System.Linq;
using System.Reflection;
using CyvoTro.Freedom.Services.Interfaces;

namespace CyvoTro.Freedom.Services
{
    /// <summary>
    /// Reads assets embedded in the calling assembly, found by full resource name or by the name
    /// after its namespace (e.g. "Evacuate.mp3" for "CyvoTro.Freedom.Assets.Evacuate.mp3").
    /// </summary>
    public class ResourceService : IResourceService
    {
        public Stream GetAsset(string assetName)
        {
            var assembly = Assembly.GetCallingAssembly();
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == assetName || n.EndsWith("." + assetName));
            return name == null ? null : assembly.GetManifestResourceStream(name);
        }
    }
}
