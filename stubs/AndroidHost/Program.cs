// Stands in for the Android OS's part of a tablet: starts the app's launcher activity on the Android stand-in, shows what the app shows as text and passes a user's commands (standard input) to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.Host;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Mobile;

namespace AndroidHost
{
    internal static class Program
    {
        private static readonly object _gate = new object();
        private static readonly List<string> _notes = new List<string>();
        private static readonly List<(string Text, string[] Buttons, Action<string> Answer)> _alerts = new List<(string, string[], Action<string>)>();
        private static string _lastKey;
        private static string _lastScreen;
        private static bool _closed;

        private static int Main(string[] args)
        {
            var data = Array.IndexOf(args, "--data");
            var folder = Path.GetFullPath(data >= 0 && data + 1 < args.Length ? args[data + 1] : Path.Combine(Path.GetTempPath(), "freedom-android"));
            Directory.CreateDirectory(Path.Combine(folder, "camera"));
            AndroidDevice.DataDirectory = folder;
            SecureStorage.Folder = Path.Combine(folder, "internal", "keystore");
            MediaPicker.PictureFolder = Path.Combine(folder, "camera");
            Hook();

            var app = Assembly.GetEntryAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "AppAssembly").Value;
            AndroidDevice.Launch(Assembly.Load(app));
            Print(true, true);
            new Thread(Watch) { IsBackground = true }.Start();
            string command;
            while ((command = Console.ReadLine()?.Trim()) != null && command != "quit")
            {
                lock (_gate)
                {
                    if (Console.IsInputRedirected)
                    {
                        Write("> " + command + Environment.NewLine);
                    }

                    if (!command.StartsWith("wait ", StringComparison.Ordinal))
                    {
                        try
                        {
                            Run(command);
                        }
                        catch (Exception e) when (e is UsageException || e is FormatException || e is IOException)
                        {
                            Write("error: " + e.Message + Environment.NewLine);
                        }
                        catch (Exception e)
                        {
                            Stopped(e);
                        }

                        Print(command.Length > 0, true);
                        continue;
                    }
                }

                if (double.TryParse(command.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                }

                Print(false, true);
            }

            Print(false, true);
            Environment.Exit(0);
            return 0;
        }

        /// <summary>What the device shows besides the app's pages: toasts, notifications, Android and Xamarin.Forms alerts.</summary>
        private static void Hook()
        {
            AndroidDevice.ToastShown += toast => Note("Toast: " + toast.Text);
            AndroidDevice.NotificationShown += n => Note($"Notification: {n.Title} | {n.Text}");
            AndroidDevice.UriOpened += uri => Note("Opened in the browser: " + uri);
            AndroidDevice.ActivityChanged += activity => _closed = activity == null;
            MessagingCenter.Subscribe<Page, AlertArguments>(_gate, Page.AlertSignalName, (page, a) => AddAlert(
                $"Alert: {a.Title} | {a.Message}", new[] { a.Accept, a.Cancel }, answer => a.SetResult(answer != null && answer == a.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(_gate, Page.ActionSheetSignalName, (page, a) => AddAlert(
                $"Choose: {a.Title}", (a.Buttons ?? Enumerable.Empty<string>()).Append(a.Destruction).Append(a.Cancel).ToArray(), answer => a.SetResult(answer ?? a.Cancel)));
        }

        private static void AddAlert(string text, string[] buttons, Action<string> answer)
        {
            lock (_alerts)
            {
                _alerts.Add((text, buttons.Where(b => b != null).ToArray(), answer));
            }
        }

        private static void Note(string text)
        {
            lock (_notes)
            {
                _notes.Add(text);
            }
        }

        private static void Run(string command)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var rest = words.Length > 1 ? command.Substring(command.IndexOf(' ') + 1).Trim() : "";
            int Number() => words.Length > 1 && int.TryParse(words[1], out var n) ? n : throw new UsageException($"'{words[0]}' needs a line number.");
            string After() => words.Length > 2 ? rest.Substring(rest.IndexOf(' ') + 1) : "";
            double Arg(int i) => double.Parse(words.Length > i ? words[i] : throw new UsageException($"'{words[0]}' needs {i} values."), CultureInfo.InvariantCulture);
            switch (words.FirstOrDefault())
            {
                case null:
                case "show":
                    break;
                case "tap":
                    OnMain(() => Screen.Tap(Number(), words.Length > 2 ? After() : null));
                    break;
                case "type":
                    OnMain(() => Screen.Type(Number(), After()));
                    break;
                case "pick":
                    OnMain(() => Screen.Pick(Number(), After()));
                    break;
                case "check":
                    if (After() != "on" && After() != "off")
                    {
                        throw new UsageException("check N on|off");
                    }

                    OnMain(() => Screen.Check(Number(), After() == "on"));
                    break;
                case "back":
                    OnMain(() =>
                    {
                        if (!Answer(null))
                        {
                            Screen.Back();
                        }
                    });
                    break;
                case "menu":
                    OnMain(Screen.Menu);
                    break;
                case "alert":
                    OnMain(() =>
                    {
                        if (!Answer(rest))
                        {
                            var dialog = AndroidDevice.Dialogs.LastOrDefault() ?? throw new UsageException("No alert is open.");
                            dialog.Click(dialog.Buttons.FirstOrDefault(b => string.Equals(b, rest, StringComparison.OrdinalIgnoreCase))
                                         ?? throw new UsageException($"The alert has no button '{rest}'."));
                        }
                    });
                    break;
                case "allow":
                case "deny":
                    _ = AndroidDevice.RequestedPermissions ?? throw new UsageException("No permission request is waiting.");
                    AndroidDevice.AnswerPermissions(words[0] == "allow");
                    break;
                case "gps" when words.Length == 2 && (words[1] == "on" || words[1] == "off"):
                    AndroidDevice.SetGpsEnabled(words[1] == "on");
                    break;
                case "gps":
                    AndroidDevice.SetLocation(Arg(1), Arg(2), words.Length > 3 ? (float)Arg(3) : 5);
                    break;
                case "heading":
                    AndroidDevice.SetHeading(Arg(1));
                    break;
                case "scan":
                    MobileBarcodeScanner.QueueScan(rest);
                    break;
                case "camera":
                    File.Copy(rest, Path.Combine(MediaPicker.PictureFolder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Path.GetFileName(rest)}"));
                    break;
                case "sign":
                    OnMain(Screen.Sign);
                    break;
                case "folder":
                    _ = AndroidDevice.RequestedAction ?? throw new UsageException("The app asks for nothing.");
                    AndroidDevice.DeliverActivityResult(Android.App.Result.Ok, new Uri(Path.GetFullPath(rest)).AbsoluteUri);
                    break;
                default:
                    throw new UsageException("Commands: show, tap N [COLUMN], type N TEXT, pick N OPTION, check N on|off, back, menu, alert BUTTON, "
                                             + "allow, deny, gps LAT LON [ACC], gps on|off, heading DEG, scan TEXT, camera FILE, sign, folder PATH, wait SECONDS, quit");
            }
        }

        /// <summary>Answers the top Xamarin.Forms alert or action sheet with a button (null: cancelled); false when none is open.</summary>
        private static bool Answer(string button)
        {
            (string Text, string[] Buttons, Action<string> Answer) alert;
            lock (_alerts)
            {
                if (_alerts.Count == 0)
                {
                    return false;
                }

                alert = _alerts[_alerts.Count - 1];
                button = button == null ? null : alert.Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase))
                                                 ?? throw new UsageException($"The alert has no button '{button}'.");
                _alerts.RemoveAt(_alerts.Count - 1);
            }

            alert.Answer(button);
            return true;
        }

        private static void OnMain(Action action)
        {
            MainLoop.Invoke(action);
        }

        /// <summary>
        /// Prints the screen once the app has settled: always, or when anything on it changed since last printed
        /// (<paramref name="anyChange"/>), else only when another page, dialog, alert or message came.
        /// </summary>
        private static void Print(bool always, bool anyChange)
        {
            lock (_gate)
            {
                try
                {
                    PrintSettled(always, anyChange);
                }
                catch (Exception e)
                {
                    Stopped(e);
                }
            }
        }

        private static void PrintSettled(bool always, bool anyChange)
        {
            for (var i = 0; i < 5; i++)
            {
                Settle();
                if (_closed || !MainLoop.Invoke(Screen.UpdateAppearing))
                {
                    break;
                }
            }

            if (_closed)
            {
                Write("The app has closed." + Environment.NewLine);
                Environment.Exit(0);
            }

            string body = null;
            var key = MainLoop.Invoke(() => Screen.Render(out body));
            var text = new StringBuilder(key).AppendLine();
            var trailer = new StringBuilder();
            if (AndroidDevice.RequestedPermissions != null)
            {
                trailer.AppendLine($"Permission request: {string.Join(", ", AndroidDevice.RequestedPermissions)} (allow / deny)");
            }

            if (AndroidDevice.RequestedAction != null)
            {
                trailer.AppendLine($"The app asks for {AndroidDevice.RequestedAction} (folder PATH)");
            }

            foreach (var dialog in AndroidDevice.Dialogs)
            {
                trailer.AppendLine($"Alert: {dialog.Title} | {dialog.Message} {string.Concat(dialog.Buttons.Select(b => $"[{b}]"))}");
            }

            lock (_alerts)
            {
                _alerts.ForEach(a => trailer.AppendLine($"{a.Text} {string.Concat(a.Buttons.Select(b => $"[{b}]"))}"));
            }

            key += trailer;
            bool noted;
            lock (_notes)
            {
                noted = _notes.Count > 0;
                _notes.ForEach(n => trailer.AppendLine(n));
                _notes.Clear();
            }

            var screen = text.Append(body).Append(trailer).ToString();
            if (always || noted || key != _lastKey || anyChange && screen != _lastScreen)
            {
                Write(screen);
                Screen.Printed();
                _lastKey = key;
                _lastScreen = screen;
            }
        }

        /// <summary>Waits until the main thread has run what the last input caused, and the work that posted back to it.</summary>
        private static void Settle()
        {
            for (var i = 0; i < 3; i++)
            {
                MainLoop.WaitIdle(TimeSpan.FromSeconds(30));
                Thread.Sleep(20);
            }
        }

        /// <summary>An exception escaped the app's code on its main thread: on a device the app stops.</summary>
        private static void Stopped(Exception e)
        {
            Write("The app stopped: " + e + Environment.NewLine);
            Environment.Exit(1);
        }

        /// <summary>Shows changes the app makes by itself (a page or dialog opens, a toast): checked twice a second.</summary>
        private static void Watch()
        {
            while (true)
            {
                Thread.Sleep(500);
                Print(false, false);
            }
        }

        private static void Write(string text)
        {
            lock (_notes)
            {
                Console.Out.Write(text);
                Console.Out.Flush();
            }
        }
    }
}
