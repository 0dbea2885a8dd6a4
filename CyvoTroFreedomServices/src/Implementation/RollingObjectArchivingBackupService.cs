/*
 * Saves a snapshot of any object under a per-group backup folder and rolls it into a daily zip
 * archive. Strings are written as text and other objects as JSON. The content goes to a
 * timestamped file, which is appended to the day's archive and then deleted.
 */
using System;
using System.IO;
using Cyvotro.Common.IO;
using Cyvotro.Common.Util;
using Newtonsoft.Json;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class RollingObjectArchivingBackupService
    {
        private const string FileNameTemplate = "{0}_{1:yyyy_MM_dd_HH_mm_ss}";
        /// <summary>
        /// Date-only stamp, so every call on the same local day appends to one archive per group.
        /// </summary>
        private const string ArchiveNameTemplate = "{0}_{1:yyyy_MM_dd}.zip";
        private const string DirectoryTemplate = "ObjBackup/{0}";
        private readonly IFileManager _fileManager;

        public RollingObjectArchivingBackupService(IFileManager fileManager)
        {
            _fileManager = fileManager;
        }

        public void Archive(object obj, string fileGroup)
        {
            var ext = ".txt";
            // A string is stored as-is with a .txt extension, and anything else is
            // JSON-serialized.
            if (!(obj is string content))
            {
                ext = ".json";
                content = JsonConvert.SerializeObject(obj);
            }

            // External storage is used when the file manager reports one, otherwise internal
            // storage.
            var backupRoot = _fileManager.ExternalBackupDirectory ?? _fileManager.InternalBackupDirectory;
            var now = DateTime.Now;
            var dayBackupDir = Path.Combine(backupRoot, string.Format(DirectoryTemplate, fileGroup));
            _fileManager.CreateDirectory(dayBackupDir);
            var json = Path.Combine(dayBackupDir, string.Format(FileNameTemplate, fileGroup, now) + ext);
            _fileManager.WriteAllText(json, content);
            var archive = Path.Combine(dayBackupDir, string.Format(ArchiveNameTemplate, fileGroup, now));
            ZipHelper.AppendZipFile(json, archive, true);
            // Only the archive remains after the entry has been appended.
            _fileManager.DeleteFile(json);
        }
    }
}
