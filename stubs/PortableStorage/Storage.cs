// Stands in for PortableStorage's storage object: files read relative to one folder.
using System.IO;

namespace PortableStorage
{
    /// <summary>A folder whose files are read by paths relative to it.</summary>
    public class Storage
    {
        private readonly string _rootPath;

        public Storage(string rootPath)
        {
            _rootPath = rootPath;
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(Path.Combine(_rootPath, path));
        }
    }
}
