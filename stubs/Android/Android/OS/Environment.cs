// Stands in for Android.OS.Environment (Mono.Android): the shared storage, DATA/storage under the host's data folder.
using System.IO;
using Android.Host;

namespace Android.OS
{
    public static class Environment
    {
        public const string DirectoryDocuments = "Documents";
        public const string DirectoryDownloads = "Download";

        /// <summary>The shared folder of that type (Documents, Download ...); not created here.</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            return new Java.IO.File(Path.Combine(AndroidDevice.DataDirectory, "storage", type));
        }
    }
}
