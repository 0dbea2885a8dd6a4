/*
 * Copies the selected local database into zip backups under three folder schemes, trying the
 * remote location first and falling back to the local one; manual runs also back up the master
 * database. Construction starts an endless background loop. Every 15 minutes it backs up the
 * selected database if that database is checked out, then applies age-based retention to sync and
 * auto backups. Manual and sync backups run on demand on the thread pool. Each backup path is
 * built from a format template, and retention later reads the date back out of that path with a
 * regex.
 */
using CyvoTro.Freedom.Services.Interfaces;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Cyvotro.Common;
using Cyvotro.Common.Services;
using Cyvotro.Common.IO;
using CyvoTro.Freedom.Data.Models;
using System.IO;
using Newtonsoft.Json;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class BackupService : IBackupService, IInstantiateOnStart
    {
        /// <summary>
        /// Format arguments are connection name, database name, backup time and CheckedOutId. The
        /// auto template omits the id, and the sync template keeps only the date, so repeated sync
        /// backups on one day map to the same path.
        /// </summary>
        const string ManualBackupFile = "ManualBackup/{0}/{1}/{2:yyyy_MM_dd_HH_mm_ss}_{3}.zip";
        const string SyncBackupFile = "SyncBackup/{0}/{1}/{2:yyyy_MM_dd}_{3}.zip";
        const string AutoBackupFile = "AutoBackup/{0}/{1}/{2:yyyy_MM_dd_HH_mm_ss}.zip";

        /// <summary>
        /// Retention ages are measured from midnight of the date in the file name, not from the
        /// time of day the backup was taken.
        /// </summary>
        private readonly TimeSpan _autoBackupRententionTime = TimeSpan.FromDays(5);

        private readonly TimeSpan _syncBackupRententionTime = TimeSpan.FromDays(14);

        private readonly TimeSpan _autoBackupInterval = TimeSpan.FromMinutes(15);

        private readonly RepeatedTaskScheduler _scheduler;
        private readonly IConnectionManager _connectionManager;

        protected ILoggingService Logger { get; }
        protected IFileManager FileManager { get; }

        private readonly Regex _dateTimeRegex;
        /// <summary>
        /// Captures a yyyy_MM_dd date that is followed by an underscore, in a name ending in zip.
        /// All three templates produce such names; for an auto backup stamped to the second, the
        /// capture is its leading date.
        /// </summary>
        private const string DateTimeRegexPattern = "(\\d{4}_\\d{2}_\\d{2})_.*.zip$";

        private Task _autoBackupTask;

        public BackupService(
            RepeatedTaskScheduler scheduler,
            ILoggingService logger,
            IConnectionManager connectionManager,
            IFileManager fileManager
            )
        {
            _scheduler = scheduler;
            Logger = logger;
            _connectionManager = connectionManager;
            FileManager = fileManager;

            _dateTimeRegex = new Regex(DateTimeRegexPattern, RegexOptions.Singleline);

            // The loop starts here and never ends; its first backup happens only after one full
            // interval has passed.
            _autoBackupTask = Task.Run(async () => await AutoBackupLoop());
        }

        private async Task AutoBackupLoop()
        {
            Logger.Info($"Automatic back up of databases started. Interval is {_autoBackupInterval.TotalMinutes} minutes.");

            while (true)
            {
                try
                {
                    // The delay comes first, so a skipped or failed iteration still waits the full
                    // interval before the next attempt.
                    await Task.Delay(_autoBackupInterval);
                    if (_connectionManager?.CurrentConnectionSetting?.SelectedDatabase is null)
                    {
                        Logger.Warn("Cannot perform automatic backup because no database is selected.");
                        continue;
                    }

                    if (_connectionManager.CurrentConnectionSetting.SelectedDatabase.CheckedOut == false)
                    {
                        Logger.Warn("Cannot perform automatic backup because the selected database is not checked out.");
                        continue;
                    }

                    DoBackup(_connectionManager.CurrentConnectionSetting, _connectionManager.CurrentConnectionSetting.SelectedDatabase, AutoBackupFile, DateTime.Now);
                    CleanUpBackupLocations();
                    Logger.Info("Auto backup taken");
                }
                catch(Exception e)
                {
                    // Any exception is logged and the loop carries on, so one failed backup or
                    // cleanup does not stop later ones.
                    Logger.Error($"Error in auto backup loop: {e.Message}", e);
                }
            }
        }

        public Task ManualBackupAsync()
        {
            return Task.Run(() =>
            {
                // Unlike the auto and sync paths, only the connection is required at this point;
                // the master database is backed up even when no database is selected.
                if(_connectionManager.CurrentConnectionSetting is null)
                {
                    Logger.Warn("Cannot perform manual backup because no connection information was found.");
                    return;
                }

                // Handle the master database for rapid recovery should it be lost. But we need
                // to have some information about the database so that it can actually be recovered.
                string masterDatabaseFile = $"ManualBackup/{DateTime.Now:yyyy_MM_dd_HH_mm_ss}/MasterDatabase.zip";
                Logger.Info($"Backup Service: Backing up Freedom master database ({FileManager.MasterLocalDatabasePath})...");
                // Any failure writing to the remote location falls back to the local one; if the
                // local write also throws, the exception faults the returned task.
                try
                {
                    FileManager.BackupFile(FileManager.MasterLocalDatabasePath, masterDatabaseFile, BackupFileLocations.Remote);
                }
                catch (Exception)
                {
                    FileManager.BackupFile(FileManager.MasterLocalDatabasePath, masterDatabaseFile, BackupFileLocations.Local);
                }
                Logger.Info($"Backing up Freedom database complete.");

                // SelectedDatabase is checked here, as in the sync and auto paths.
                if (_connectionManager.CurrentConnectionSetting.SelectedDatabase is null)
                {
                    Logger.Warn("Cannot perform manual backup because no database is selected.");
                    return;
                }
                DoBackup(_connectionManager.CurrentConnectionSetting, _connectionManager.CurrentConnectionSetting.SelectedDatabase, ManualBackupFile, DateTime.Now);
            });
        }

        public Task SyncBackupAsync()
        {
            return Task.Run(() =>
            {
                // A null connection manager, connection or selected database each skips the backup
                // with a warning.
                if (_connectionManager?.CurrentConnectionSetting?.SelectedDatabase is null)
                {
                    Logger.Warn("Cannot perform sync backup because no connection information was found.");
                    return;
                }

                DoBackup(_connectionManager.CurrentConnectionSetting, _connectionManager.CurrentConnectionSetting.SelectedDatabase, SyncBackupFile, DateTime.Now);
            });
        }

        /// <summary>
        /// Performs the backup for all three kinds; the template decides the folder scheme.
        /// </summary>
        private void DoBackup(
            Connection connection,
            LocalDatabase database,
            string fileNameTemplate,
            DateTime backupTime,
            object param = null)
        {
            string physicalPath = database.Path;
            // For example, connection Main, database Field and CheckedOutId 7 with the sync
            // template give SyncBackup/Main/Field/<yyyy_MM_dd>_7.zip.
            string backupPath = string.Format(fileNameTemplate, connection.Name, database.Name, backupTime, database.CheckedOutId, param);

            Logger.Info($"Backup Service: Backing up Freedom database ({physicalPath})...");
            // The same remote-then-local fallback as the master database; the exception from the
            // remote attempt is not logged.
            try
            {
                FileManager.BackupFile(physicalPath, backupPath, BackupFileLocations.Remote);
            }
            catch (Exception)
            {
                FileManager.BackupFile(physicalPath, backupPath, BackupFileLocations.Local);
            }
            Logger.Info($"Backing up Freedom database complete.");
        }

        /// <summary>
        /// Builds the predicate passed to the file manager for both the remote and the local
        /// location; it returns true only for sync or auto backup paths that are past their
        /// retention time.
        /// </summary>
        private void CleanUpBackupLocations()
        {
            var syncRoot = "SyncBackup";
            var autoRoot = "AutoBackup";
            FileManager.CleanBackupLocations(
                path =>
                {
                    // Sync is tested first, so a path containing both folder names gets the 14-day
                    // rule. Manual backups reach the last branch and are never marked.
                    if(path.Contains(syncRoot))
                    {
                        return CheckFileTime(path, _syncBackupRententionTime);
                    }
                    else if (path.Contains(autoRoot))
                    {
                        return CheckFileTime(path, _autoBackupRententionTime);
                    }
                    else
                    {
                        return false;
                    }
                },
                BackupFileLocations.Remote | BackupFileLocations.Local
            );
        }

        private bool CheckFileTime(string path, TimeSpan timeSpan)
        {
            DateTime? date = GetBackupFileTime(path);

            if(date is DateTime fileTime)
            {
                // For example, with 5 days of retention, a file dated day D is marked once more
                // than 5 days have passed since midnight of D, even if it was taken late on D.
                return DateTime.Now - fileTime > timeSpan;
            }

            // Names without a recognisable date are never marked.
            return false;
        }

        private DateTime? GetBackupFileTime(string filename)
        {
            var match = _dateTimeRegex.Match(filename);
            if (!match.Success)
                return null;

            // Only the date is parsed, so the time of day is lost; an impossible value such as
            // month 13 makes ParseExact throw a FormatException.
            return DateTime.ParseExact(match.Groups[1].Value, "yyyy_MM_dd", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
