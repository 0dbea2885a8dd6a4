/*
 * Implements IFileManager over one GUID-named folder in the system temp path. Every directory
 * property is a fixed path under Root, and the plain file methods pass straight to System.IO. Only
 * Root is created up front, and other folders exist once a caller creates them. The backup methods
 * write to the backup folder, the remote folder or both, as chosen by flags. Roots turns those
 * flags into the list of folders that BackupAllBytes, BackupFile and CleanBackupLocations each
 * loop over, and Dispose deletes the whole tree.
 */
using System;
using System.IO;
using System.Linq;
using Cyvotro.Common.IO;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// The device's storage for tests: every folder under one temporary root, removed on dispose.
    /// Local backups go to Root/backup, remote ones to Root/remote.
    /// </summary>
    public sealed class TempFileManager : IFileManager, IDisposable
    {
        public TempFileManager()
        {
            Root = Path.Combine(Path.GetTempPath(), "freedom-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string Root { get; }
        /// <summary>
        /// The data directory is Root itself, so anything written there is removed on dispose too.
        /// </summary>
        public string DataDirectory => Root;
        public string LogDirectory => Path.Combine(Root, "logs");
        public string InternalDatabaseDirectory => Path.Combine(Root, "databases");
        public string InternalBackupDirectory => Path.Combine(Root, "backup");
        public string ExternalBackupDirectory => Path.Combine(Root, "remote");
        public string MasterLocalDatabasePath => Path.Combine(Root, "master", "MasterDatabase.sqlite");

        public bool FileExists(string path) => File.Exists(path);
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
        public void DeleteFile(string path) => File.Delete(path);
        public Stream OpenRead(string path) => File.OpenRead(path);
        /// <summary>
        /// File.Create truncates an existing file, so OpenWrite replaces the file's content rather
        /// than appending to it.
        /// </summary>
        public Stream OpenWrite(string path) => File.Create(path);
        public void WriteAllText(string path, string text) => File.WriteAllText(path, text);
        public void WriteAllBytes(string path, byte[] data) => File.WriteAllBytes(path, data);
        public void CopyFile(string sourcePath, string destinationPath, bool overwrite) => File.Copy(sourcePath, destinationPath, overwrite);

        /// <summary>
        /// Any value other than exactly Remote, a combined value included, maps to the internal
        /// backup folder.
        /// </summary>
        public string BackupRoot(BackupFileLocations location) =>
            location == BackupFileLocations.Remote ? ExternalBackupDirectory : InternalBackupDirectory;

        /// <summary>
        /// Creates parent folders as needed and overwrites. With Local|Remote, relativePath
        /// "a/b.sqlite" is written to both Root/backup/a/b.sqlite and Root/remote/a/b.sqlite.
        /// </summary>
        public void BackupAllBytes(byte[] data, string relativePath, BackupFileLocations locations = BackupFileLocations.Local)
        {
            foreach (var root in Roots(locations))
            {
                var target = Path.Combine(root, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, data);
            }
        }

        public void BackupFile(string sourcePath, string relativeBackupPath, BackupFileLocations locations)
        {
            foreach (var root in Roots(locations))
            {
                var target = Path.Combine(root, relativeBackupPath);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Overwrites any earlier copy at the same relative path.
                File.Copy(sourcePath, target, true);
            }
        }

        public void CleanBackupLocations(Func<string, bool> shouldDelete, BackupFileLocations locations)
        {
            // Skips roots that do not exist yet and searches each remaining one recursively.
            // shouldDelete receives full paths, and GetFiles returns a finished array, so deleting
            // inside the loop does not disturb the listing.
            foreach (var file in Roots(locations).Where(Directory.Exists).SelectMany(r => Directory.GetFiles(r, "*", SearchOption.AllDirectories)))
            {
                if (shouldDelete(file))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Tests Local, then Remote, with HasFlag and maps each flag that is set through
        /// BackupRoot. Local|Remote therefore yields the internal folder first, then the remote
        /// one.
        /// </summary>
        private string[] Roots(BackupFileLocations locations) =>
            new[] { BackupFileLocations.Local, BackupFileLocations.Remote }.Where(l => locations.HasFlag(l)).Select(BackupRoot).ToArray();

        public void Dispose()
        {
            try
            {
                // An IOException, for example from a file still held open, is ignored and leaves
                // the folder in place.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
