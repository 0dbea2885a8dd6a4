// Stands in for PortableStorage.Droid's SafStorgeProvider (name spelled as in the library): a storage-access-framework folder URI is a local folder here.
using System;
using PortableStorage;

namespace PortableStorage.Droid
{
    public static class SafStorgeProvider
    {
        /// <summary>Storage rooted at the folder the URI names: a file:// URI or a local path.</summary>
        /// <param name="context">The Android context.</param>
        /// <param name="uri">The folder's Android URI; its text is read.</param>
        public static Storage CreateStorage(object context, object uri)
        {
            var text = uri.ToString();
            var path = Uri.TryCreate(text, UriKind.Absolute, out var parsed) && parsed.IsFile ? parsed.LocalPath : text;
            return new Storage(path);
        }
    }
}
