using System.IO;
using System.IO.Compression;

namespace Cyvotro.Common.IO
{
    public static class ZipHelper
    {
        /// <summary>
        /// Adds <paramref name="file"/> to the zip archive at <paramref name="zipPath"/> under its file name,
        /// replacing an entry of that name.
        /// </summary>
        /// <param name="createIfMissing">Create the archive when it does not exist; otherwise a missing archive throws.</param>
        public static void AppendZipFile(string file, string zipPath, bool createIfMissing)
        {
            if (!createIfMissing && !File.Exists(zipPath))
            {
                throw new FileNotFoundException("Zip archive not found.", zipPath);
            }

            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                var name = Path.GetFileName(file);
                archive.GetEntry(name)?.Delete();
                archive.CreateEntryFromFile(file, name);
            }
        }
    }
}
