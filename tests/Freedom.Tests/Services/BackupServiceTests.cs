/*
 * Tests BackupService and RollingObjectArchivingBackupService on temporary files. Setup builds a
 * client environment with a checked-out database id, which the sync backup file name needs, and
 * passes its scheduler, log, connections and files to the service. The first test checks where the
 * sync backup is copied. The theory checks retention for each backup kind through the private
 * clean-up method, and the last test checks that an archived object lands as JSON in that day's
 * zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using Cyvotro.Common;
using CyvoTro.Freedom.Services.Implementation;
using Xunit;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// Backups of the selected database and the pruning of old ones.
    /// </summary>
    public class BackupServiceTests
    {
        private static (ClientSetup, BackupService) Setup()
        {
            var setup = new ClientSetup("http://127.0.0.1:9/", "Main", "ann", "pw-ann");
            // The sync backup file name ends in this id, so it must be set before backing up.
            setup.Database.CheckedOutId = Guid.NewGuid();
            var service = new BackupService(new RepeatedTaskScheduler(), setup.Log, setup.Connections, setup.Files);
            return (setup, service);
        }

        [Fact]
        public async Task SyncBackup_CopiesTheDatabaseToTheDatedSyncBackupPath()
        {
            var (setup, service) = Setup();
            using (setup)
            {
                await service.SyncBackupAsync();

                // Expected path: external backup directory, then SyncBackup, Plant and the
                // database name, then the local date as yyyy_MM_dd plus the checked-out id.
                var expected = Path.Combine(setup.Files.ExternalBackupDirectory, "SyncBackup", "Plant", "Main", $"{DateTime.Now:yyyy_MM_dd}_{setup.Database.CheckedOutId}.zip");
                // Byte equality shows the .zip file holds the database bytes exactly as they are
                // on disk.
                Assert.Equal(File.ReadAllBytes(setup.Database.Path), File.ReadAllBytes(expected));
            }
        }

        /// <summary>
        /// Sync backups are kept 14 days, auto backups 5, manual backups always.
        /// </summary>
        [Theory]
        [InlineData("SyncBackup/Plant/Main/{0:yyyy_MM_dd}_1234.zip", 15, true)]
        [InlineData("SyncBackup/Plant/Main/{0:yyyy_MM_dd}_1234.zip", 13, false)]
        [InlineData("AutoBackup/Plant/Main/{0:yyyy_MM_dd}_10_00_00.zip", 6, true)]
        [InlineData("AutoBackup/Plant/Main/{0:yyyy_MM_dd}_10_00_00.zip", 4, false)]
        [InlineData("ManualBackup/Plant/Main/{0:yyyy_MM_dd}_10_00_00_1234.zip", 60, false)]
        public void CleanUp_DeletesBackupsOlderThanTheirRetention(string template, int daysOld, bool deleted)
        {
            var (setup, service) = Setup();
            using (setup)
            {
                // The file name dates the backup daysOld days back, e.g. a sync backup 15 days old
                // is past its 14 days and is deleted, while one 13 days old is kept.
                var backup = Path.Combine(setup.Files.InternalBackupDirectory, string.Format(template, DateTime.Now.AddDays(-daysOld)));
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.WriteAllText(backup, "zip");

                // Run by the 15-minute loop after each auto backup.
                typeof(BackupService).GetMethod("CleanUpBackupLocations", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);

                Assert.Equal(deleted, !File.Exists(backup));
            }
        }

        [Fact]
        public void RollingObjectArchive_AppendsTheObjectAsJsonToTheDaysZip()
        {
            using var files = new TempFileManager();

            new RollingObjectArchivingBackupService(files).Archive(new { Tag = "A-1" }, "Inspections");

            var dir = Path.Combine(files.ExternalBackupDirectory, "ObjBackup", "Inspections");
            // The zip sits in ObjBackup under the category and is named after the category and
            // today's local date.
            using var zip = ZipFile.OpenRead(Path.Combine(dir, $"Inspections_{DateTime.Now:yyyy_MM_dd}.zip"));
            var entry = Assert.Single(zip.Entries);
            using var reader = new StreamReader(entry.Open());
            // The object is written as compact JSON with no whitespace.
            Assert.Equal("{\"Tag\":\"A-1\"}", reader.ReadToEnd());
            // Archiving creates only that one zip in the directory.
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
