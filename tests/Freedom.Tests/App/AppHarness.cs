using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Host;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Services.Implementation;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Dialog;
using CyvoTro.Freedom.Views;
using Cyvotro.Common.Android.IO;
using Freedom.Droid;
using Microsoft.Data.Sqlite;
using Prism;
using Prism.Events;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>
    /// The app as the program joins it, for tests of its jobs: its own data folder, the
    /// back-office stand-in (stubs/FreedomServer) on a free loopback port serving a seeded
    /// "Plant1" database, MainActivity started on the headless platform. StartCheckedOut also
    /// saves the connection and checks the database out through SyncPage and the sync dialog.
    /// Use it in [Collection("Android device")] tests.
    /// </summary>
    public sealed class AppHarness : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Queue<string> _answers = new Queue<string>();
        private readonly List<(string Text, string[] Buttons, Action<string> Answer)> _pending = new List<(string, string[], Action<string>)>();
        private readonly List<string> _alerts = new List<string>();
        private readonly List<string> _toasts = new List<string>();
        private readonly HashSet<object> _answered = new HashSet<object>();
        private Process _server;

        private AppHarness()
        {
            DataDirectory = Path.Combine(Path.GetTempPath(), "freedom-app-" + Guid.NewGuid().ToString("N"));
            ServerDirectory = Path.Combine(Path.GetTempPath(), "freedom-server-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDirectory);
            AndroidDevice.DataDirectory = DataDirectory;
            MessagingCenter.Subscribe<Page, AlertArguments>(_gate, Page.AlertSignalName, (page, a) =>
                Ask($"{a.Title} | {a.Message}", new[] { a.Accept, a.Cancel }, answer => a.SetResult(answer != null && answer == a.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(_gate, Page.ActionSheetSignalName, (page, a) =>
                Ask(a.Title, (a.Buttons ?? Enumerable.Empty<string>()).Append(a.Destruction).Append(a.Cancel).ToArray(), answer => a.SetResult(answer ?? a.Cancel)));
            AndroidDevice.DialogShown += OnDialogShown;
            AndroidDevice.ToastShown += OnToastShown;
        }

        public string DataDirectory { get; }
        public string ServerDirectory { get; }
        public string ServerUrl { get; private set; }

        /// <summary>The database file the server serves (seeded before start).</summary>
        public SeedDatabase ServerDatabase { get; private set; }

        /// <summary>The app's selected mobile database file (after StartCheckedOut: the checked-out copy).</summary>
        public SeedDatabase Database => new SeedDatabase(Invoke(() => Resolve<IConnectionManager>().CurrentConnectionSetting.SelectedDatabase.Path));

        public IReadOnlyList<string> Alerts
        {
            get { lock (_gate) return _alerts.ToList(); }
        }

        public IReadOnlyList<string> Toasts
        {
            get { lock (_gate) return _toasts.ToList(); }
        }

        /// <summary>Server seeded and running, no saved connection: the app shows ConnectionConfigurationPage.</summary>
        public static AppHarness Start(Action<SeedDatabase> seed = null)
        {
            var harness = new AppHarness();
            try
            {
                harness.StartServer(seed);
                harness.Launch();
                return harness;
            }
            catch
            {
                harness.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Server seeded (plus <paramref name="seed"/>), connection saved, app started, ann selected
        /// and Plant1 checked out through SyncPage's Check Out; ends on HomePage.
        /// </summary>
        public static AppHarness StartCheckedOut(Action<SeedDatabase> seed = null)
        {
            var harness = new AppHarness();
            try
            {
                harness.StartServer(seed);
                harness.SaveConnection();
                harness.Launch();
                harness.CheckOut();
                return harness;
            }
            catch
            {
                harness.Dispose();
                throw;
            }
        }

        public T Resolve<T>() => (T)((PrismApplicationBase)Xamarin.Forms.Application.Current).Container.Resolve(typeof(T));

        public void Invoke(Action action) => MainLoop.Invoke(action);

        public T Invoke<T>(Func<T> func) => MainLoop.Invoke(func);

        public void WaitIdle() => MainLoop.WaitIdle(TimeSpan.FromSeconds(10));

        /// <summary>Reads on the main loop until the value is not null/false/default; default after <paramref name="seconds"/>.</summary>
        public T WaitFor<T>(Func<T> read, int seconds = 10)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                MainLoop.WaitIdle(TimeSpan.FromSeconds(5));
                var value = MainLoop.Invoke(read);
                if (!EqualityComparer<T>.Default.Equals(value, default) || DateTime.UtcNow > deadline)
                {
                    return value;
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>The page on screen: top modal, else the flyout's detail navigation's current page.</summary>
        public Page CurrentPage => MainLoop.Invoke(() =>
        {
            var main = Xamarin.Forms.Application.Current?.MainPage;
            var page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
            while (page is FlyoutPage || page is NavigationPage)
            {
                page = page is FlyoutPage flyout ? flyout.Detail : ((NavigationPage)page).CurrentPage;
            }
            return page;
        });

        /// <summary>The view of the top popup dialog (Prism dialog or Rg popup), or null.</summary>
        public View TopDialogView => MainLoop.Invoke(() => PopupNavigation.Instance.PopupStack.LastOrDefault()?.Content);

        /// <summary>The top popup dialog's view model (its view when it has none), or null.</summary>
        public object TopDialog => MainLoop.Invoke(() =>
        {
            var view = PopupNavigation.Instance.PopupStack.LastOrDefault()?.Content;
            return view?.BindingContext ?? view;
        });

        /// <summary>The next dialog of type T not answered yet.</summary>
        public T Next<T>(int seconds = 10) where T : class
        {
            var dialog = WaitFor(() => TopDialog is T d && !_answered.Contains(d) ? d : null, seconds);
            Assert.True(dialog != null, $"no {typeof(T).Name}; top dialog {TopDialog?.GetType().Name} {Invoke(() => (TopDialog as SimpleDialogViewModel)?.Message)}; alerts {string.Join("; ", Alerts)} {Log()}");
            _answered.Add(dialog);
            return dialog;
        }

        /// <summary>Picks <paramref name="choice"/> in the next choice dialog.</summary>
        public void Choose(string choice)
        {
            var dialog = Next<ChoiceDialogViewModel>();
            Assert.Contains(choice, Invoke(() => dialog.Choices.ToList()));
            Invoke(() => dialog.SelectedChoice = choice);
            WaitIdle();
        }

        /// <summary>Presses the button of the next simple (OK / Yes-No) dialog; returns "Title | Message".</summary>
        public string Press(string label)
        {
            var dialog = Next<SimpleDialogViewModel>();
            var message = Invoke(() => dialog.Title + " | " + dialog.Message);
            Invoke(() =>
            {
                var command = dialog.ChoiceOneLabel == label ? dialog.ChoiceOneCommand
                    : dialog.ChoiceTwoLabel == label ? dialog.ChoiceTwoCommand
                    : dialog.ChoiceThreeLabel == label ? dialog.ChoiceThreeCommand : null;
                Assert.True(command != null, $"no button {label} in {message}\n{Log()}");
                command.Execute();
            });
            WaitIdle();
            return message;
        }

        /// <summary>Clicks the button with this text in the top dialog (as a tap does); false if none.</summary>
        public bool TapDialogButton(string text)
        {
            var done = MainLoop.Invoke(() =>
            {
                var button = Descendants(PopupNavigation.Instance.PopupStack.LastOrDefault()).OfType<Button>()
                    .FirstOrDefault(b => b.IsVisible && string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
                if (button == null || !button.IsEnabled) return false;
                ((IButtonController)button).SendClicked();
                return true;
            });
            WaitIdle();
            return done;
        }

        /// <summary>Navigates from the current page's view model, as its NavigateCommand does ("Sync" or "SyncPage").</summary>
        /// <summary>BasicComponentPage on a seeded component, as ComponentListPage's tap opens it.</summary>
        internal BasicComponentPageViewModel OpenComponent(int index)
        {
            var from = (ViewModelBase)Invoke(() => CurrentPage.BindingContext);
            var package = new ComponentTourPackage
            {
                CurrentComponentId = SeedDatabase.ComponentIds[index],
                ComponentIds = SeedDatabase.ComponentIds.ToList(),
                TourIds = new List<Guid> { SeedDatabase.TourId }
            };
            Invoke(() => { _ = from.Navigate("BasicComponentPage", new Prism.Navigation.NavigationParameters { { ComponentTourPackage.Key, package } }); });
            var page = WaitFor(() => CurrentPage?.BindingContext is BasicComponentPageViewModel m && !m.IsLoading && m.Component?.ComponentId == package.CurrentComponentId ? m : null, 20);
            Xunit.Assert.NotNull(page);
            return page;
        }

        public void Navigate(string uri)
        {
            var model = (ViewModelBase)MainLoop.Invoke(() => CurrentPage.BindingContext);
            MainLoop.Invoke(() => { _ = model.Navigate(uri); });
            WaitIdle();
        }

        /// <summary>Queues answers (button texts; null = cancel/back) for the next alerts, action sheets and Android dialogs.</summary>
        public void AnswerAlerts(params string[] answers)
        {
            lock (_gate)
            {
                foreach (var answer in answers)
                {
                    _answers.Enqueue(answer);
                }
            }
            AnswerPending();
        }

        /// <summary>Text ("Title | Message") of the alerts still waiting for an answer.</summary>
        public IReadOnlyList<string> PendingAlerts
        {
            get { lock (_gate) return _pending.Select(p => p.Text).ToList(); }
        }

        /// <summary>The app's log files (NLog flushed).</summary>
        public string Log()
        {
            NLog.LogManager.Flush();
            return string.Concat(Directory.GetFiles(DataDirectory, "*.log", SearchOption.AllDirectories).Select(f =>
            {
                using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                return reader.ReadToEnd();
            }));
        }

        private void Ask(string text, string[] buttons, Action<string> answer)
        {
            lock (_gate)
            {
                _alerts.Add(text);
                _pending.Add((text, buttons.Where(b => b != null).ToArray(), answer));
            }
            AnswerPending();
        }

        private void OnDialogShown(AlertDialog dialog) =>
            Ask($"{dialog.Title} | {dialog.Message}", dialog.Buttons.ToArray(), answer => MainLoop.Post(() => dialog.Click(answer ?? dialog.Buttons.FirstOrDefault())));

        private void OnToastShown(Android.Widget.Toast toast)
        {
            lock (_gate) _toasts.Add(toast.Text);
        }

        private void AnswerPending()
        {
            while (true)
            {
                Action<string> act;
                string answer;
                lock (_gate)
                {
                    if (_pending.Count == 0 || _answers.Count == 0) return;
                    act = _pending[0].Answer;
                    _pending.RemoveAt(0);
                    answer = _answers.Dequeue();
                }
                act(answer);
            }
        }

        /// <summary><paramref name="root"/> and every element it holds (none for null).</summary>
        public static IEnumerable<Element> Descendants(Element root)
        {
            if (root == null) yield break;
            yield return root;
            foreach (var child in ((IElementController)root).LogicalChildren.SelectMany(Descendants))
            {
                yield return child;
            }
        }

        private void StartServer(Action<SeedDatabase> seed)
        {
            ServerDatabase = SeedDatabase.SeedServerFolder(ServerDirectory, seed);
            _server = StartServer(ServerDirectory, out var url);
            ServerUrl = url;
        }

        /// <summary>stubs/FreedomServer from its build output on a free loopback port, serving <paramref name="dataDirectory"/>; returns once it answers.</summary>
        public static Process StartServer(string dataDirectory, out string url)
        {
            url = $"http://127.0.0.1:{FreePort()}/";
            var dll = StubDll("FreedomServer");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { dll, "--urls", url.TrimEnd('/'), "--data", dataDirectory })
            {
                start.ArgumentList.Add(arg);
            }
            var server = Process.Start(start);
            server.OutputDataReceived += (s, e) => { };
            var errors = new System.Text.StringBuilder();
            server.ErrorDataReceived += (s, e) => { lock (errors) errors.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            using var http = new HttpClient();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    // Any answer (401 without a token) means it is listening.
                    http.GetAsync(url + "v1/Meta/Version").GetAwaiter().GetResult();
                    return server;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < deadline && !server.HasExited)
                {
                    Thread.Sleep(200);
                }
                catch (HttpRequestException e)
                {
                    lock (errors) throw new InvalidOperationException($"FreedomServer ({dll}) did not start: {errors}", e);
                }
            }
        }

        /// <summary>The default connection as ConnectionConfigurationPage's Save leaves it (URL = the server, ann/pw1, Plant1).</summary>
        private void SaveConnection()
        {
            var manager = new ConnectionManager(new AndroidFileManager(), new EventAggregator());
            var connection = new Connection { Id = Guid.NewGuid(), Name = "Plant", FreedomUrl = ServerUrl };
            connection.Credentials = new ConnectionCredentials { Id = Guid.NewGuid(), ConnectionId = connection.Id, UserName = SeedDatabase.UserName, Password = SeedDatabase.Password };
            var database = new LocalDatabase { Id = Guid.NewGuid(), ConnectionId = connection.Id, Name = SeedDatabase.DatabaseName, Path = manager.GetLocalDatabasePath(connection.Name, SeedDatabase.DatabaseName) };
            connection.LocalDatabases = new List<LocalDatabase> { database };
            connection.SelectedDatabase = database;
            manager.SaveConnectionSetting(connection);
            manager.SetDefaultConnection(connection);
            manager.SetCurrentConnection(connection).Wait();
            manager.TerminateConnection();
        }

        /// <summary>Starts MainActivity, as SplashScreen does, and waits for a page.</summary>
        private void Launch()
        {
            // Tasks of an earlier app that failed unobserved are reported now, before this app registers for them.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            MainLoop.Invoke(() => Android.App.Application.Context.StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity))));
            if (WaitFor(() => CurrentPage, 30) == null)
            {
                throw new InvalidOperationException("The app showed no page.\n" + Log());
            }
        }

        /// <summary>
        /// HomePage with its database list loaded, as the user sees it before a next step: its load reads the
        /// open database, which a check-out or a database switch started earlier closes for a while.
        /// </summary>
        private bool HomeLoaded => CurrentPage is HomePage { BindingContext: HomePageViewModel { Databases: not null } };

        /// <summary>SyncPage (its technician refresh picks ann), Check Out, the sync dialog's Done, back on HomePage.</summary>
        private void CheckOut()
        {
            Fail(WaitFor(() => HomeLoaded, 30), "HomePage not shown");
            Navigate("SyncPage");
            var sync = WaitFor(() => CurrentPage?.BindingContext as SyncPageViewModel, 20);
            Fail(sync != null, "SyncPage not shown");
            Fail(WaitFor(() => sync.SelectedTech?.Id == SeedDatabase.AnnId, 30), "ann not selected on SyncPage");
            MainLoop.Invoke(() => sync.SyncCommand.Execute(null));
            var dialog = WaitFor(() => TopDialog as SyncProgressDialogViewModel, 20);
            Fail(dialog != null, "SyncProgressDialog not shown");
            Fail(WaitFor(() => dialog.IsDone, 60), "check-out did not finish");
            MainLoop.Invoke(() => dialog.DoneCommand.Execute(null));
            Fail(WaitFor(() => HomeLoaded && TopDialog == null, 30), "HomePage not shown after check-out");
            Fail(Invoke(() => Resolve<IConnectionManager>().CurrentConnectionSetting.SelectedDatabase.CheckedOut), "database not checked out");
        }

        private void Fail(bool ok, string what)
        {
            if (!ok)
            {
                throw new InvalidOperationException($"{what} (page {CurrentPage?.GetType().Name}, dialog {TopDialog?.GetType().Name} {Invoke(() => (TopDialog as SimpleDialogViewModel)?.Title + ": " + (TopDialog as SimpleDialogViewModel)?.Message)}, alerts: {string.Join("; ", Alerts)})\n{Log()}");
            }
        }

        public void Dispose()
        {
            try
            {
                MainLoop.Invoke(() => AndroidDevice.CurrentActivity?.Finish());
                MainLoop.WaitIdle(TimeSpan.FromSeconds(5));
            }
            finally
            {
                // Popups still open go with the app (the popup stack outlives it here), and so does its container,
                // which its handler of unobserved task errors shows them through, as when the app's process ends.
                MainLoop.Invoke(() => { _ = PopupNavigation.Instance.PopAllAsync(false); });
                MainActivity.ContainerRegistry = null;
                MessagingCenter.Unsubscribe<Page, AlertArguments>(_gate, Page.AlertSignalName);
                MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(_gate, Page.ActionSheetSignalName);
                AndroidDevice.DialogShown -= OnDialogShown;
                AndroidDevice.ToastShown -= OnToastShown;
                if (_server != null)
                {
                    try
                    {
                        _server.Kill(true);
                        _server.WaitForExit(10000);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    _server.Dispose();
                }
                SqliteConnection.ClearAllPools();
                DeleteAtExit(DataDirectory);
                DeleteAtExit(ServerDirectory);
            }
        }

        /// <summary>A loopback port free now.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The build output of stubs/<paramref name="project"/> beside this test assembly's.</summary>
        public static string StubDll(string project)
        {
            // tests/Freedom.Tests/bin/<Configuration>/<tfm>/ -> stubs/<project>/bin/<Configuration>/<tfm>/
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = output.Parent.Parent.Parent.Parent.Parent.FullName;
            var dll = Path.Combine(root, "stubs", project, "bin", output.Parent.Name, output.Name, project + ".dll");
            if (!File.Exists(dll))
            {
                // --artifacts-path layout: <artifacts>/bin/<project>/<configuration>/
                dll = Path.Combine(output.Parent.Parent.FullName, project, output.Name, project + ".dll");
            }
            return dll;
        }

        /// <summary>
        /// Deletes <paramref name="dir"/> when the test run ends, not with its app: a page of a finished app
        /// may still be loading, and with its files gone its failed task would later show "Unexpected Error"
        /// over another test's app.
        /// </summary>
        public static void DeleteAtExit(string dir)
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            };
        }
    }
}
