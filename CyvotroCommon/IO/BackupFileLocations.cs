using System;

namespace Cyvotro.Common.IO
{
    /// <summary>
    /// Where <see cref="IFileManager"/> puts (or cleans) backup copies; may be combined.
    /// </summary>
    [Flags]
    public enum BackupFileLocations
    {
        None = 0,
        Local = 1,
        Remote = 2,
        External = 4,
        Documents = 8,
        Downloads = 16,
        AppBaseDirectory = 32
    }
}
