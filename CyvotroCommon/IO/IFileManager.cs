using System;
using System.IO;

namespace Cyvotro.Common.IO
{
    /// <summary>
    /// The device's storage: its well-known folders, file access and backup copies.
    /// </summary>
    public interface IFileManager
    {
        string DataDirectory { get; }

        string LogDirectory { get; }

        string InternalDatabaseDirectory { get; }

        string InternalBackupDirectory { get; }

        /// <summary>Null where the device has no external storage.</summary>
        string ExternalBackupDirectory { get; }

        string MasterLocalDatabasePath { get; }

        bool FileExists(string path);

        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        void DeleteFile(string path);

        Stream OpenRead(string path);

        /// <summary>Opens the file for writing, creating it or truncating what it held.</summary>
        Stream OpenWrite(string path);

        void WriteAllText(string path, string text);

        void WriteAllBytes(string path, byte[] data);

        void CopyFile(string sourcePath, string destinationPath, bool overwrite);

        /// <summary>Writes <paramref name="data"/> to <paramref name="relativePath"/> under each of the given locations.</summary>
        void BackupAllBytes(byte[] data, string relativePath, BackupFileLocations locations = BackupFileLocations.Local);

        /// <summary>Copies a file to <paramref name="relativeBackupPath"/> under each of the given locations; throws on failure.</summary>
        void BackupFile(string sourcePath, string relativeBackupPath, BackupFileLocations locations);

        /// <summary>Deletes every backup file under the given locations for which <paramref name="shouldDelete"/> is true.</summary>
        void CleanBackupLocations(Func<string, bool> shouldDelete, BackupFileLocations locations);
    }
}
