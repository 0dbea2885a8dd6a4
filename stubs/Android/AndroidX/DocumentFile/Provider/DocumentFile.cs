// Stands in for AndroidX.DocumentFile.Provider.DocumentFile (AndroidX.DocumentFile): a picked folder tree; here its URI is a file:// URI or path of a local folder.
using System.IO;
using System.Linq;
using Android.Content;
using Uri = Android.Net.Uri;

namespace AndroidX.DocumentFile.Provider
{
    public class DocumentFile : Java.Lang.Object
    {
        private readonly string _path;

        private DocumentFile(string path)
        {
            _path = Path.GetFullPath(path);
            Uri = Uri.Parse(new System.Uri(_path).AbsoluteUri);
        }

        public static DocumentFile FromTreeUri(Context context, Uri treeUri)
        {
            var text = treeUri.ToString();
            return new DocumentFile(System.Uri.TryCreate(text, System.UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : text);
        }

        public string Name => Path.GetFileName(_path.TrimEnd(Path.DirectorySeparatorChar));

        public bool IsDirectory => Directory.Exists(_path);

        public bool IsFile => File.Exists(_path);

        public Uri Uri { get; }

        /// <summary>The folder's files and subfolders; none for a file.</summary>
        public DocumentFile[] ListFiles()
        {
            return IsDirectory ? Directory.EnumerateFileSystemEntries(_path).Select(p => new DocumentFile(p)).ToArray() : new DocumentFile[0];
        }
    }
}
