/*
 * Acts as the launcher activity, which gets the app ready before handing over to MainActivity. It
 * first registers three crash handlers that write a dated fatal log under Documents. It then steps
 * through runtime permissions in a chain: storage, then the remaining permissions, then background
 * location. Each step continues from OnRequestPermissionsResult by request code. After that it
 * checks for the internal master database and, if it is missing but a backup copy exists, migrates
 * the files. Below API 29 it copies them directly; otherwise the user picks the folder and the
 * files are read through the Storage Access Framework. Finally LoadApp starts MainActivity and
 * closes the splash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Environment = Android.OS.Environment;
using File = System.IO.File;
using Path = System.IO.Path;
using AndroidX.DocumentFile.Provider;
using AndroidX.Core.Content;
using Android.Net;
using Cyvotro.Common.Android.IO;
using Cyvotro.Common.Extensions;
using PortableStorage;
using PortableStorage.Droid;
using Trace = System.Diagnostics.Trace;
using Uri = Android.Net.Uri;

namespace Freedom.Droid
{
    /// <summary>
    /// Declaring ScreenSize and Orientation changes means rotation does not recreate the activity,
    /// so OnCreate and its permission chain do not rerun mid-flow.
    /// </summary>
    [Activity(
        Label = "Chateau Mobile",
        MainLauncher = true,
        NoHistory = false,
        Theme = "@style/Theme.Splash",
        ConfigurationChanges = ConfigChanges.ScreenSize
                               | ConfigChanges.Orientation)]
    public class SplashScreen : Activity
    {
        /// <summary>
        /// This list is mutable on purpose: RequestOtherPermissions removes the Bluetooth entries
        /// on API 30 and lower.
        /// </summary>
        private readonly List<string> _requiredOtherPermissions = new List<string>
        {
            Manifest.Permission.BluetoothScan,
            Manifest.Permission.BluetoothConnect,
            Manifest.Permission.Camera,
            Manifest.Permission.AccessFineLocation,
            Manifest.Permission.AccessCoarseLocation,
            Manifest.Permission.WakeLock
        };
        private readonly List<string> _requiredStoragePermissions = new List<string>
        {
            Manifest.Permission.WriteExternalStorage,
            Manifest.Permission.ReadExternalStorage
        };
        /// <summary>
        /// Set to true when storage permissions had to be requested; LoadApp passes it on to
        /// App.RequestedPermissionsAtStartup.
        /// </summary>
        private bool _requestedPermissions = false;
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironmentOnUnhandledException;

            // RequestPermissions returns true only when nothing had to be requested; otherwise the
            // flow resumes in OnRequestPermissionsResult, which calls CheckForDatabaseMigration
            // itself.
            if (RequestPermissions())
                CheckForDatabaseMigration();
        }

        private void AndroidEnvironmentOnUnhandledException(object sender, RaiseThrowableEventArgs e)
        {
            if (Debugger.IsAttached)
                Debugger.Break();
            try
            {
                // The stack trace is logged when present; an exception that was never thrown has
                // an empty trace, so its full ToString is used instead.
                string text = $"Time: {DateTime.Now}\r\n" +
                              $"Error: Unhandled Exception\r\n{(string.IsNullOrEmpty(e.Exception.StackTrace) ? e.Exception.ToString() : e.Exception.StackTrace)}\n\n";

                // WriteAllText overwrites, so only the last fatal crash of a given day survives.
                // It does not create Documents/CyvoTro/Logs, and any failure is swallowed because
                // the process is already going down.
                System.IO.File.WriteAllText(Path.Combine(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDocuments).AbsolutePath,
                    "CyvoTro", "Logs", $"{DateTime.Now:yyyyMMdd}_FATAL__Freedom.log"), text);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Handles faulted tasks whose exceptions were never observed; these reach here through the
        /// finalizer, not at the point of failure.
        /// </summary>
        private void TaskSchedulerOnUnobservedTaskException(object sender,
            UnobservedTaskExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // The innermost exception's message and stack go into locals only so they can be
                // inspected at the break; the log below still records the outer exception.
                var ex = e.Exception.GetInnerMostException(true);
                var msg = ex.Message;
                var stack = ex.StackTrace;
                Debugger.Break();
            }
            try
            {
                string text = $"Time: {DateTime.Now}\r\n" +
                              $"Error: Unhandled Exception\r\n{(string.IsNullOrEmpty(e.Exception.StackTrace) ? e.Exception.ToString() : e.Exception.StackTrace)}\n\n";

                // This writes to the same daily file as the other two handlers, so whichever
                // handler writes last replaces the others' text.
                System.IO.File.WriteAllText(Path.Combine(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDocuments).AbsolutePath,
                    "CyvoTro", "Logs", $"{DateTime.Now:yyyyMMdd}_FATAL__Freedom.log"), text);
            }
            catch
            {
                // ignored
            }
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
                Debugger.Break();
            // ExceptionObject is typed as object; anything that is not an Exception is not logged.
            if (e.ExceptionObject is Exception ex)
                try
                {
                    string text = $"Time: {DateTime.Now}\r\n" +
                                  $"Error: Unhandled Exception\r\n{(string.IsNullOrEmpty(ex.StackTrace) ? ex.ToString() : ex.StackTrace)}\n\n";

                    System.IO.File.WriteAllText(Path.Combine(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDocuments).AbsolutePath,
                        "CyvoTro", "Logs", $"{DateTime.Now:yyyyMMdd}_FATAL__Freedom.log"), text);
                }
                catch
                {
                    // ignored
                }
        }

        /// <summary>
        /// Returns true only when every storage permission and every remaining permission is
        /// already granted. A missing storage permission triggers a request under code 1131 and
        /// returns false, and the remaining permissions wait until that result arrives. Any
        /// exception counts as success, so startup moves on to the migration check instead of
        /// stalling.
        /// </summary>
        private bool RequestPermissions()
        {
            var permissions = new List<string>();
            try
            {
                foreach (var permission in _requiredStoragePermissions)
                    if (CheckSelfPermission(permission) != Permission.Granted)
                        permissions.Add(permission);

                if (permissions.Any())
                {
                    // RequestStoragePermission returns false after starting a request, so this
                    // records that a request was made and makes the method return false.
                    _requestedPermissions = !RequestStoragePermission(permissions);
                    return !_requestedPermissions;
                }

                return RequestOtherPermissions();
            }
            catch
            {
                return true;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions,
            [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // grantResults is not checked in any branch; each step moves on whether the user
            // granted or denied.
            if (requestCode == 1131)
            {
                if (RequestOtherPermissions())
                    CheckForDatabaseMigration();
            }
            else if (requestCode == 1137)
            {
                // After the general permission result, the dialog is shown every time; its OK
                // button requests background location under 1138, whose result leads to the
                // migration check.
                var builder = new AlertDialog.Builder(this);
                builder.SetCancelable(false);
                builder.SetTitle("This app needs background location access");
                builder.SetMessage("Please set location access to 'All the time'.  Chateau Mobile uses background location to increase component inspection accuracy and improve routing information.");
                builder.SetPositiveButton("OK", (object sender, DialogClickEventArgs e) =>
                {
                    RequestPermissions(new string[] { Manifest.Permission.AccessBackgroundLocation }, 1138);
                });
                builder.Show();
            }
            else if (requestCode == 1138)
            {
                CheckForDatabaseMigration();
            }
        }

        /// <summary>
        /// Starts the storage request and returns false; the answer arrives in
        /// OnRequestPermissionsResult under code 1131.
        /// </summary>
        private bool RequestStoragePermission(List<string> permissions)
        {
            RequestPermissions(permissions.ToArray(), 1131);
            return false;
        }
        private bool RequestOtherPermissions()
        {
            var permissions = new List<string>();
            // The Bluetooth scan and connect permissions exist only from API 31, so they are
            // dropped on older systems. Remove is a no-op on a second call, so repeated calls are
            // harmless.
            if ((int)Build.VERSION.SdkInt <= 30)
            {
                _requiredOtherPermissions.Remove(Manifest.Permission.BluetoothScan);
                _requiredOtherPermissions.Remove(Manifest.Permission.BluetoothConnect);
            }
            foreach (var permission in _requiredOtherPermissions)
                if (CheckSelfPermission(permission) != Permission.Granted)
                    permissions.Add(permission);

            if (permissions.Any())
            {
                // A false return tells the caller to wait; the result comes back under 1137.
                RequestPermissions(permissions.ToArray(), 1137);
                return false;
            }

            return true;
        }
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // 1111 is the request code used by OpenDirectory for the folder picker.
            if (requestCode == 1111)
            {
                // Any folder whose tree URI does not end in "CyvoTro" re-shows the dialog, so the
                // user is prompted until the right folder is picked.
                if (data?.DataString == null || !data.DataString.EndsWith("CyvoTro"))
                {
                    ShowMigrationDialog();
                    return;
                }
                else
                {
                    // An exception from DoDataMigration, such as a missing Database folder, leaves
                    // this method before LoadApp runs.
                    DoDataMigration(data.DataString);
                    LoadApp();
                }
            }
        }

        /// <summary>
        /// Looks in the picked tree for a Databases folder, falling back to Database. It copies
        /// MasterDatabase.sqlite into the internal database directory, then copies each subfolder
        /// one level deep, taking files only, into a folder of the same name.
        /// </summary>
        void DoDataMigration(string uri)
        {
            var directoryFiles = DocumentFile.FromTreeUri(this, Uri.Parse(uri)).ListFiles();
            var fileManager = new AndroidFileManager();
            var databaseFolder = directoryFiles.FirstOrDefault(x => x.Name == "Databases" && x.IsDirectory)
                                 ?? directoryFiles.FirstOrDefault(x => x.Name == "Database" && x.IsDirectory);
            if (databaseFolder is null)
                throw new Exception("Could not find 'Database' folder");
            var databaseFiles = databaseFolder.ListFiles();
            var masterDatabase = databaseFiles.FirstOrDefault(x => x.Name == "MasterDatabase.sqlite" && x.IsFile);
            CopyFile(databaseFolder.Uri, masterDatabase, fileManager.InternalDatabaseDirectory);

            var databaseFilesToMigrate = databaseFiles.Where(x => x.IsDirectory);
            foreach (var databaseFile in databaseFilesToMigrate)
            {
                var databaseDestDirPath = Path.Combine(fileManager.InternalDatabaseDirectory, databaseFile.Name);
                fileManager.CreateDirectory(databaseDestDirPath);
                var files = databaseFile.ListFiles().Where(x => x.IsFile);
                foreach (var file in files)
                {
                    CopyFile(databaseFile.Uri, file, databaseDestDirPath);
                }
            }
        }

        /// <summary>
        /// Builds a storage view rooted at the source folder's URI and reads the file by name,
        /// loading its whole contents into memory. It then writes the file under the same name into
        /// the destination path.
        /// </summary>
        void CopyFile(Uri folderUri, DocumentFile file, string destinationFolderPath)
        {
            var storage = SafStorgeProvider.CreateStorage(this, folderUri);
            var sourceFilePath = file.Name;
            var fileBytes = storage.ReadAllBytes(sourceFilePath);

            var fileManager = new AndroidFileManager();
            fileManager.WriteAllBytes(Path.Combine(destinationFolderPath, sourceFilePath), fileBytes);
        }
        public void OpenDirectory(string uriToLoad = "")
        {
            // Opens the system folder picker; the chosen tree URI comes back to OnActivityResult
            // under code 1111.
            Intent intent = new Intent(Intent.ActionOpenDocumentTree);
            StartActivityForResult(intent, 1111);
        }
        private void ShowMigrationDialog()
        {
            // The dialog cannot be cancelled, so the only way forward is the picker, and a wrong
            // folder brings the dialog back.
            var dialog = new AlertDialog.Builder(this).SetCancelable(false).Create();
            dialog.SetTitle("Migrate existing files");
            dialog.SetMessage("We need to migrate some files due to updated Android security protocols.  Please select the 'CyvoTro' folder inside the 'Documents' folder in the following dialog");
            dialog.SetButton("OK", (c, ev) =>
            {
                OpenDirectory("");
            });
            dialog.Show();
        }

        /// <summary>
        /// Runs only when the internal MasterDatabase.sqlite is absent and a Database or Databases
        /// backup folder holds one. On API 29 and above it hands off to the folder picker and
        /// returns without loading the app, because OnActivityResult loads it after migrating.
        /// Below 29 it copies the files directly and then loads the app.
        /// </summary>
        private void CheckForDatabaseMigration()
        {
            var fileManager = new AndroidFileManager();
            var dbFile = Path.Combine(fileManager.InternalDatabaseDirectory, "MasterDatabase.sqlite");
            if (!fileManager.FileExists(dbFile))
            {
                if (fileManager.DirectoryExists(Path.Combine(fileManager.InternalBackupDirectory, "Database")) ||
                    fileManager.DirectoryExists(Path.Combine(fileManager.InternalBackupDirectory, "Databases")))
                {
                    if (fileManager.FileExists(Path.Combine(fileManager.InternalBackupDirectory, "Databases",
                            "MasterDatabase.sqlite")) || fileManager.FileExists(Path.Combine(fileManager.InternalBackupDirectory, "Database",
                        "MasterDatabase.sqlite")))
                    {
                        if ((int)Build.VERSION.SdkInt >= 29)
                        {
                            ShowMigrationDialog();
                            return;
                        }
                        else
                        {
                            // Databases is preferred whenever that directory exists, matching the
                            // order used by DoDataMigration.
                            var databasePath = Path.Combine(fileManager.InternalBackupDirectory, "Databases");
                            if (!fileManager.DirectoryExists(databasePath))
                                databasePath = Path.Combine(fileManager.InternalBackupDirectory, "Database");
                            var sourceDbFile = Path.Combine(databasePath, "MasterDatabase.sqlite");
                            fileManager.CopyFile(sourceDbFile, Path.Combine(fileManager.InternalDatabaseDirectory, "MasterDatabase.sqlite"), true);
                            // Only one level of subdirectories is copied, files only, and existing
                            // destination files are overwritten.
                            foreach (var directory in Directory.GetDirectories(databasePath))
                            {
                                var info = new DirectoryInfo(directory);
                                var destDir = Path.Combine(fileManager.InternalDatabaseDirectory, info.Name);
                                fileManager.CreateDirectory(destDir);
                                var files = Directory.GetFiles(directory);
                                foreach (var file in files)
                                {
                                    var fileInfo = new FileInfo(file);
                                    fileManager.CopyFile(file, Path.Combine(destDir, fileInfo.Name), true);
                                }
                            }
                            LoadApp();
                            return;
                        }
                    }
                }
            }
            // Reached when the internal database already exists or no backup was found, so the app
            // starts with no migration.
            LoadApp();
        }

        private void LoadApp()
        {
            // Runs on a background task after a 500 ms delay. It skips the launch if the activity
            // is already finishing, and calls Finish so the splash is removed from the back stack.
            Task.Run(() =>
            {
                Task.Delay(500).Wait();
                App.RequestedPermissionsAtStartup = _requestedPermissions;
                var intent = new Intent(this, typeof(MainActivity));
                if (IsFinishing)
                    return;
                StartActivity(intent);
                Finish();
            });
        }
    }
}
