// Stands in for Cyvotro.Common.Android's AndroidFileManager: the app's folders on the device's storage (stubs/Android, under the host's data folder), with System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Cyvotro.Common.IO;
using AndroidEnvironment = global::Android.OS.Environment;

namespace Cyvotro.Common.Android.IO
{
    /// <summary>
    /// App-private storage holds the databases; the shared Documents/CyvoTro folder holds logs and
    /// local backups; the removable card (when there is one) holds external and remote backups.
    /// </summary>
    public class AndroidFileManager : IFileManager
    {
        private static string Documents => AndroidEnvironment.GetExternalStoragePublicDirectory(AndroidEnvironment.DirectoryDocuments).AbsolutePath;

        /// <summary>The shared Documents folder.</summary>
        public string DataDirectory => Documents;

        public string LogDirectory => Path.Combine(InternalBackupDirectory, "Logs");

        public string InternalDatabaseDirectory => Path.Combine(global::Android.App.Application.Context.FilesDir.AbsolutePath, "Database");

        /// <summary>Documents/CyvoTro, where earlier versions kept their Database(s) folder.</summary>
        public string InternalBackupDirectory => Path.Combine(Documents, "CyvoTro");

        /// <summary>CyvoTro on the removable card (DATA/sdcard); null when no card is in.</summary>
        public string ExternalBackupDirectory
        {
            get
            {
                var card = Path.Combine(global::Android.Host.AndroidDevice.DataDirectory, "sdcard");
                return Directory.Exists(card) ? Path.Combine(card, "CyvoTro") : null;
            }
        }

        public string MasterLocalDatabasePath => Path.Combine(InternalDatabaseDirectory, "MasterDatabase.sqlite");

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public Stream OpenRead(string path)
        {
            return File.OpenRead(path);
        }

        public Stream OpenWrite(string path)
        {
            CreateParent(path);
            return new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        public void WriteAllText(string path, string text)
        {
            CreateParent(path);
            File.WriteAllText(path, text);
        }

        public void WriteAllBytes(string path, byte[] data)
        {
            CreateParent(path);
            File.WriteAllBytes(path, data);
        }

        public void CopyFile(string sourcePath, string destinationPath, bool overwrite)
        {
            CreateParent(destinationPath);
            File.Copy(sourcePath, destinationPath, overwrite);
        }

        /// <summary>Locations without a folder (no card in) are skipped.</summary>
        public void BackupAllBytes(byte[] data, string relativePath, BackupFileLocations locations = BackupFileLocations.Local)
        {
            foreach (var root in Roots(locations).Where(r => r != null))
                WriteAllBytes(Path.Combine(root, relativePath), data);
        }

        /// <summary>
        /// A backup path ending in .zip gets a zip archive holding the source file (read even while
        /// the database has it open); any other path a copy.
        /// </summary>
        /// <exception cref="DirectoryNotFoundException">A location has no folder (no card in).</exception>
        public void BackupFile(string sourcePath, string relativeBackupPath, BackupFileLocations locations)
        {
            foreach (var root in Roots(locations))
            {
                if (root == null)
                    throw new DirectoryNotFoundException($"No storage for backup location {locations}.");
                var destination = Path.Combine(root, relativeBackupPath);
                CreateParent(destination);
                using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write))
                {
                    if (destination.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !sourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var archive = new ZipArchive(target, ZipArchiveMode.Create))
                        using (var entry = archive.CreateEntry(Path.GetFileName(sourcePath)).Open())
                            source.CopyTo(entry);
                    }
                    else
                    {
                        source.CopyTo(target);
                    }
                }
            }
        }

        public void CleanBackupLocations(Func<string, bool> shouldDelete, BackupFileLocations locations)
        {
            foreach (var root in Roots(locations).Where(Directory.Exists))
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(shouldDelete))
                    File.Delete(file);
        }

        /// <summary>The folder of each location flag set (null for one with no folder): Remote and External are the card.</summary>
        private IEnumerable<string> Roots(BackupFileLocations locations)
        {
            if (locations.HasFlag(BackupFileLocations.Local))
                yield return InternalBackupDirectory;
            if (locations.HasFlag(BackupFileLocations.Remote) || locations.HasFlag(BackupFileLocations.External))
                yield return ExternalBackupDirectory;
            if (locations.HasFlag(BackupFileLocations.Documents))
                yield return Documents;
            if (locations.HasFlag(BackupFileLocations.Downloads))
                yield return AndroidEnvironment.GetExternalStoragePublicDirectory(AndroidEnvironment.DirectoryDownloads).AbsolutePath;
            if (locations.HasFlag(BackupFileLocations.AppBaseDirectory))
                yield return global::Android.App.Application.Context.FilesDir.AbsolutePath;
        }

        private static void CreateParent(string path)
        {
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
        }
    }
}
