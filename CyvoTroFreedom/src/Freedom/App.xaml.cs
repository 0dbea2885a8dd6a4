/*
 * Starts the app: it creates the connection tables and, when the default connection is valid,
 * decides whether stored local database paths must move under the internal database directory,
 * rewriting them if so. It then navigates on the main thread to the home page or to connection
 * setup, logs any navigation failure, and may pre-resolve selected page types. Module setup adds
 * one module and keeps module initialization from running twice. Errors go through
 * TryLogException, which never throws.
 */
using DryIoc;
using CyvoTro.Freedom;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Microsoft.Identity.Client;
using Prism;
using Prism.DryIoc;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Freedom
{
    public partial class App : PrismApplication
    {
        bool _modulesInitialized;
        bool changeDbPaths;

        #region Constructors
        public App()
            : this(null)
        { }

        public App(IPlatformInitializer initializer)
            : base(initializer)
        { }
        #endregion

        protected override void OnInitialized()
        {
            try
            {
                InitializeComponent();

                var connectionManager = Container.Resolve<IConnectionManager>();
                var fileManager = Container.Resolve<IFileManager>();

                var currentConnection = connectionManager.GetDefaultConnectionSetting();

                // Blocks until the tables exist so the path rewriting below can use them; a
                // failure arrives as an AggregateException, which the outer handler logs and
                // rethrows.
                Task.Run(async () => await connectionManager.CreateTablesAsync()).Wait();

                var hasValidConnection = currentConnection?.IsValid ?? false;

                if (hasValidConnection)
                {
                    // Only the first local database is probed, and the result decides for every
                    // connection. Paths stay as they are only when the file opens and its path
                    // lacks "documents" in any letter case; a file that fails to open, or one
                    // under a documents path, triggers the rewrite.
                    var oldDbPath = currentConnection.LocalDatabases.First().Path;
                    changeDbPaths = true;
                    try
                    {
                        _ = new MobileDatabaseConnection(oldDbPath);
                        // we can still load the db, which means we have permission to read the old path
                        // but if the path doesn't contain documents, we can't be sure if we created it or if it somehow
                        // got there via legacy code where we did use removable
                        if (!oldDbPath.ToLower().Contains("documents"))
                        {
                            changeDbPaths = false;
                        }
                    }
                    catch (Exception)
                    {
                        // intentionally swallow, we know we cannot open the file
                    }
                    if (changeDbPaths)
                    {
                        var connections = Container.Resolve<IDatabaseProvider>().GetConnectionDatabase().Connections;
                        foreach (var connection in connections.GetAll())
                        {
                            foreach (var ldb in connection.LocalDatabases)
                            {
                                // Example: connection "Site" with database "main.db" becomes
                                // InternalDatabaseDirectory/Site/main.db.
                                ldb.Path = Path.Combine(fileManager.InternalDatabaseDirectory, connection.Name, ldb.Name);
                            }
                            connections.InsertOrUpdate(connection);
                        }
                        // Re-applies the default connection after its paths changed, waiting until
                        // that is done.
                        connectionManager.SetCurrentConnection(connectionManager.GetDefaultConnectionSetting(), true).Wait();
                    }
                }

                var initialView = hasValidConnection
                    ? "/MenuPage/NavigationPage/HomePage"
                    : "ConnectionConfigurationPage";

                // OnInitialized returns before this finishes, so navigation failures are only
                // logged, never rethrown.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    INavigationResult result = await NavigationService.NavigateAsync(initialView);

                    if (!result.Success && result.Exception != null)
                    {
                        TryLogException("Navigation to " + initialView + " failed! " + result.Exception?.Message, result.Exception);
                    }
                    else if (!result.Success)
                    {
                        TryLogException("Navigation to " + initialView + " failed for an unknown reason", null);
                    }
                    else
                    {
                        // Pre-resolving happens only after a successful navigation with a valid
                        // connection, and is skipped when permissions were requested at startup.
                        if (hasValidConnection && !RequestedPermissionsAtStartup)
                        {
                            EagerLoadAssemblies();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                TryLogException("Problem initializing", ex);
                throw;
            }
        }

        /// <summary>
        /// Static, so it can be set before an App instance exists; when true, it suppresses eager
        /// loading.
        /// </summary>
        public static bool RequestedPermissionsAtStartup { get; set; } = false;

        IEnumerable<Type> GetPreLoads()
        {
            yield return typeof(CyvoTro.Freedom.Views.ComponentDetailsPage);
        }

        void EagerLoadAssemblies()
        {
            foreach (var type in GetPreLoads())
            {
                try
                {
                    // Each type is built once through the container so its code is loaded early; a
                    // failure is logged and the loop goes on.
                    Container.Resolve(type);
                }
                catch (Exception ex)
                {
                    TryLogException($"Problem eager loading type: {type}", ex);
                }
            }
        }

        /// <summary>
        /// Breaks into an attached debugger, then logs through the resolved logging service; ex may
        /// be null. Any exception in here, including a failed resolve, is swallowed.
        /// </summary>
        void TryLogException(string message, Exception ex)
        {
            try
            {
                if (Debugger.IsAttached)
                {
                    GetAllExceptionMessages(ex);
                    Debugger.Break();
                }
                Container.Resolve<ILoggingService>()?.Error(message, ex);
            }
            catch
            { }
        }

        /// <summary>
        /// Walks the inner-exception chain, and the stack reverses it: an exception A with inner B
        /// yields "B", a newline, then "A".
        /// </summary>
        string GetAllExceptionMessages(Exception e)
        {
            var messages = new Stack<string>();
            while (e != null)
            {
                messages.Push(e.Message);
                e = e.InnerException;
            }
            return string.Join(Environment.NewLine, messages);
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        { }

        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {
            moduleCatalog.AddModule<FreedomModule>();

            // Modules initialize as soon as the catalog is filled; the flag below turns any later
            // call into a no-op.
            InitializeModules();
        }

        protected override void InitializeModules()
        {
            if (_modulesInitialized)
            {
                return;
            }

            base.InitializeModules();

            _modulesInitialized = true;
        }
    }
}
