// Stands in for Java.IO.File (Mono.Android): a path on the device's storage, which lives under the host's data folder.
namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}
