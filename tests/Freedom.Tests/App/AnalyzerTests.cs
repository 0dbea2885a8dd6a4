/*
 * Runs xUnit tests that drive the running app against simulated analyzers. AnalyzerFixture starts
 * one simulator and one checked-out app for the whole test class and seeds the "Safety -
 * Background" alarm settings. Each test acts on view models through _app.Invoke and waits on their
 * state with _app.WaitFor. The helpers are used in a fixed order: TitleBar finds the title-bar
 * view model, Pick selects a serial in the analyzer list, Connect also closes the details dialog
 * and returns the device, and Ignite starts it. xUnit builds a new AnalyzerTests for every test
 * but shares the fixture, so Dispose runs after each test to disconnect devices, close popups and
 * reset the simulator and settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.Host;
using Cyvotro.Common.CalLogs;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Events;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Dialog;
using Plugin.SimpleAudioPlayer;
using Prism.Events;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;
using Activity = Cyvotro.Common.CalLogs.Activity;

namespace Freedom.Tests.App
{
    /// <summary>
    /// One checked-out app using the simulated analyzers (simulate.dat present), and the
    /// AnalyzerSimulator (stubs/AnalyzerSimulator) on a free loopback port. The server database
    /// enables "Safety - Background" with thresholds the other tests stay below.
    /// </summary>
    public sealed class AnalyzerFixture : IDisposable
    {
        /// <summary>
        /// These thresholds are written into the database at start. The alarm test goes 50 over
        /// TakeCarePpm (550) for the take-care dialog and 200 over LeaveNowPpm (1200) for
        /// evacuation, while other tests read at most 12.5 ppm outside an inspection flow.
        /// </summary>
        public const int TakeCarePpm = 500;
        public const int LeaveNowPpm = 1000;
        private readonly Simulator _simulator;

        public AnalyzerFixture()
        {
            // The simulator is created before the app is started, and Dispose releases them in the
            // opposite order, app first.
            _simulator = new Simulator();
            // Besides calling Simulator.Mark(), the callback adds seven "Safety - Background"
            // settings, including MaxTimeAtTakeCarePpm 1, RequiredPerson "Sam" and required
            // notification and signature, which the alarm test walks through.
            App = AppHarness.StartCheckedOut(db =>
            {
                Simulator.Mark();
                foreach (var (name, value) in new[] { ("Enabled", "True"), ("TakeCarePpm", TakeCarePpm.ToString()), ("LeaveNowPpm", LeaveNowPpm.ToString()),
                    ("MaxTimeAtTakeCarePpm", "1"), ("RequireNotification", "True"), ("RequiredPerson", "Sam"), ("RequireSignature", "True") })
                {
                    db.AddSetting("Safety - Background", name, value);
                }
            });
        }

        public AppHarness App { get; }

        /// <summary>Sends one line to the simulator and returns its reply ("OK ..." or "ERR ...").</summary>
        public string Sim(string line) => _simulator.Send(line);

        public void Dispose()
        {
            // The simulator is disposed in finally, so it is released even when shutting the app
            // down throws.
            try
            {
                App?.Dispose();
            }
            finally
            {
                _simulator.Dispose();
            }
        }
    }

    /// <summary>Analyzer connect, details, calibration, background, response factor, background alarm.</summary>
    [Collection("Android device")]
    public sealed class AnalyzerTests : IClassFixture<AnalyzerFixture>, IDisposable
    {
        /// <summary>
        /// These are the serials of the simulator's phx21 and phx42. They also prefix per-device
        /// simulator lines such as "phx21-0001 poll".
        /// </summary>
        private const string Phx21 = "phx21-0001";
        private const string Phx42 = "phx42-0001";
        private readonly AnalyzerFixture _fixture;
        private readonly AppHarness _app;

        /// <summary>
        /// xUnit passes the one shared fixture to every new instance, so the app and simulator
        /// state carry over from test to test, and only Dispose below resets them.
        /// </summary>
        public AnalyzerTests(AnalyzerFixture fixture)
        {
            _fixture = fixture;
            _app = fixture.App;
        }

        /// <summary>
        /// Resolved again on every read, inside _app.Invoke; its ConnectedDevices is what Connect,
        /// the assertions and Dispose enumerate.
        /// </summary>
        private IDeviceManagerService Devices => _app.Invoke(() => _app.Resolve<IDeviceManagerService>());

        private FreedomContext Context => _app.Invoke(() => _app.Resolve<FreedomContext>());

        /// <summary>The title bar of the page on screen.</summary>
        private TitleBarViewModel TitleBar => _app.WaitFor(() => NavigationPage.GetTitleView(_app.CurrentPage)?.BindingContext as TitleBarViewModel);

        /// <summary>
        /// Fails the test unless the reply starts with "OK", then drops the first three characters.
        /// For example, "OK 4.5 1 Status=Run" gives "4.5 1 Status=Run" and a bare "OK" gives an
        /// empty string; use _fixture.Sim to see the raw reply.
        /// </summary>
        private string Sim(string line)
        {
            var reply = _fixture.Sim(line);
            Assert.StartsWith("OK", reply);
            return reply.Length > 3 ? reply.Substring(3) : "";
        }

        /// <summary>
        /// Title-bar analyzer button, pick <paramref name="serial"/> in AnalyzerListDialog, Yes to
        /// "unrecognized analyzer"; returns once connected or a dialog other than the list is on top.
        /// </summary>
        private AnalyzerListDialogViewModel Pick(string serial)
        {
            var bar = TitleBar;
            _app.Invoke(() => bar.AnalyzerCommand.Execute());
            // The list must be on top before its analyzers are searched, and the wanted serial may
            // appear only later, so that is waited for as well.
            var list = _app.WaitFor(() => _app.TopDialog as AnalyzerListDialogViewModel);
            Assert.NotNull(list);
            var item = _app.WaitFor(() => list.Analyzers.FirstOrDefault(a => a.Name == serial));
            Assert.NotNull(item);
            // Setting SelectedAnalyzer is all that starts the connect; no command is run.
            _app.Invoke(() => list.SelectedAnalyzer = item);
            // The wait ends on whichever comes first, the unrecognized-analyzer prompt or a
            // connected device, and Yes is tapped in either case; if neither comes, the list is
            // returned without a tap.
            if (_app.WaitFor(() => (_app.TopDialog as SimpleDialogViewModel)?.Title == AppResources.UnrecognizedAnalyzer || Devices.ConnectedDevices.Any()))
            {
                _app.TapDialogButton(AppResources.Yes);
            }
            // The list is returned so that a caller can check the same list comes back on top
            // after a refusal.
            return list;
        }

        /// <summary>Connects and closes the details dialog that follows; returns the device.</summary>
        private IPhxDeviceService Connect(string serial)
        {
            Pick(serial);
            // Only the details dialog shows that the connect succeeded. If it never appears, the
            // assertion message lists the alerts and the message of any simple dialog on top.
            var details = _app.WaitFor(() => _app.TopDialog as AnalyzerDetailsDialogViewModel);
            Assert.True(details != null, "not connected: " + string.Join("; ", _app.Alerts) + (_app.TopDialog as SimpleDialogViewModel)?.Message);
            _app.Invoke(() => details.DoneCommand.Execute(null));
            // Single throws unless exactly one device is connected, which holds because Dispose
            // disconnects every device after each test.
            return (IPhxDeviceService)Devices.ConnectedDevices.Single();
        }

        private void Ignite(IPhxDeviceService device)
        {
            var bar = TitleBar;
            // Waits only for some reading: "N/A" shows while connected but not ignited and "--"
            // with no analyzer, as the connect and disconnect tests check. Callers then wait for
            // the exact value themselves.
            device.Start();
            Assert.True(_app.WaitFor(() => bar.Ppm != "N/A" && bar.Ppm != "--"), "no reading in the title bar");
        }

        private void SetSetting(string primary, string secondary, string value, string type = "bool")
        {
            // Deleting before adding means this method never leaves two rows for one name pair. A
            // null value only deletes, which is how Dispose clears M21FailSafe and
            // BackgroundDisabled.
            _app.Database.Execute("DELETE FROM SimpleSetting WHERE PrimaryName = $p AND SecondaryName = $s", ("$p", primary), ("$s", secondary));
            if (value != null)
            {
                _app.Database.AddSetting(primary, secondary, value, type);
            }
        }

        private static string Log(bool pass)
        {
            // Builds one signature holding one CalibrationAttempt stamped now in UTC, with Pass as
            // given. It is protobuf-serialized and then base64-encoded so it fits a text "write 0"
            // line; the calibration test decodes the same format from "read 0".
            var log = new SerializableActivityLog { Signatures = new List<Signature> { new Signature { Activities = new List<Activity>
            {
                new Activity { ActivityType = ActivityTypeEnum.CalibrationAttempt, ActivityTime = DateTime.UtcNow, Pass = pass }
            } } } };
            using var memory = new MemoryStream();
            ProtoBuf.Serializer.Serialize(memory, log);
            return Convert.ToBase64String(memory.ToArray());
        }

        public void Dispose()
        {
            // Disconnecting comes first, then all popups are closed and the app is left to go
            // idle, and only then are the simulator and settings reset.
            foreach (var device in Devices.ConnectedDevices)
            {
                device.Disconnect();
            }
            // The Task of PopAllAsync is not awaited here; WaitIdle follows before the simulator
            // is touched.
            _app.Invoke(() => { _ = PopupNavigation.Instance.PopAllAsync(); });
            _app.WaitIdle();
            // Puts the simulator back to 0 ppm, with both analyzers stopped, no phx42 fail-safe
            // flag and no calibrations. Every reply goes through Sim, so a failed reset fails the
            // test.
            foreach (var line in new[] { "ppm 0", Phx21 + " stop", Phx42 + " stop", Phx42 + " failsafe none", Phx42 + " delcals", Phx21 + " delcals" })
            {
                Sim(line);
            }
            SetSetting("Freedom", "M21FailSafe", null);
            SetSetting("CMM", "BackgroundDisabled", null);
        }

        /// <summary>
        /// A new phx21 is confirmed, connected as an FID phx21 Analyzer row, and the title
        /// bar shows "N/A" until ignited, then the simulator's reading.
        /// </summary>
        [Fact]
        public void Connect_NewPhx21_SavesTheAnalyzerAndTheTitleBarFollowsTheReading()
        {
            // Removing the row makes the phx21 new to the app, so connecting it has to be
            // confirmed and a fresh row is written.
            _app.Database.Execute("DELETE FROM Analyzer WHERE SerialNumber = $s", ("$s", Phx21));

            var bar = TitleBar;
            var device = Connect(Phx21);

            var row = _app.Database.Query("SELECT Model, PegFactor, IsNew, AllowManualEntry, TypeId FROM Analyzer WHERE SerialNumber = $s",
                r => (r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), Guid.Parse(r.GetString(4))), ("$s", Phx21)).Single();
            // IsNew and AllowManualEntry come back as 0/1 integers, and TypeId as text parsed to a
            // Guid, so they are compared as long values and as the Guid of the "FID" DetectorType.
            Assert.Equal(("phx21", 10000L, 1L, 0L, _app.Database.Lookup("DetectorType", "FID").Value), row);
            Assert.True(_app.WaitFor(() => bar.Ppm == "N/A"));
            // The ppm is set before ignition, so the first reading Ignite waits for is already
            // 12.5. The later change to 3.2 shows that the bar keeps following the simulator.
            Sim("ppm 12.5");
            Ignite(device);
            Assert.True(_app.WaitFor(() => bar.Ppm == 12.5.FormatPpm()));
            Sim("ppm 3.2");
            Assert.True(_app.WaitFor(() => bar.Ppm == 3.2.FormatPpm()));
        }

        /// <summary>
        /// A TVA's serial is asked twice; a mismatch is refused and the TVA can be picked
        /// again, matching serials connect it as a 1000B Analyzer row under the typed serial; the
        /// details dialog's Select and Ignite reach the simulated TVA and the title bar follows it.
        /// </summary>
        [Fact]
        public void Connect_Tva_AsksTheSerialTwiceAndSavesA1000B()
        {
            var bar = TitleBar;
            _app.Invoke(() => bar.AnalyzerCommand.Execute());
            var list = _app.WaitFor(() => _app.TopDialog as AnalyzerListDialogViewModel);
            var tva = _app.WaitFor(() => list.Analyzers.FirstOrDefault(a => a.Name == "tva1000b-0001"));
            // There are two passes over the same list item. First the re-entry "TVA-2" does not
            // match "TVA-1" and is refused; then both entries are "TVA-1" and the connect goes
            // ahead.
            foreach (var again in new[] { "TVA-2", "TVA-1" })
            {
                _app.Invoke(() => list.SelectedAnalyzer = tva);
                foreach (var (title, text) in new[] { (AppResources.EnterSerialNumber, "TVA-1"), (AppResources.EnterSerialNumberAgain, again) })
                {
                    // Matching the title as well as the type keeps the second answer from being
                    // typed into the first dialog while that one is still on top.
                    var entry = _app.WaitFor(() => _app.TopDialog is TextEntryDialogViewModel d && d.Title == title ? d : null);
                    _app.Invoke(() => { entry.Text = text; entry.OkCommand.Execute(); });
                }
                if (again == "TVA-2")
                {
                    Assert.Equal(AppResources.SerialNumbersDoNotMatch, _app.WaitFor(() => (_app.TopDialog as SimpleDialogViewModel)?.Title));
                    _app.TapDialogButton("Ok");
                    // The same list must come back and no longer be busy before the item is
                    // selected the second time.
                    Assert.Same(list, _app.WaitFor(() => _app.TopDialog is AnalyzerListDialogViewModel l && !l.IsBusy ? l : null));
                }
            }

            var details = _app.WaitFor(() => _app.TopDialog as AnalyzerDetailsDialogViewModel);
            Assert.NotNull(details);
            // The row is stored under the typed serial "TVA-1", not under the simulator's name
            // tva1000b-0001.
            Assert.Equal(("1000B", 10000L), _app.Database.Query("SELECT Model, PegFactor FROM Analyzer WHERE SerialNumber = $s",
                r => (r.GetString(0), r.GetInt64(1)), ("$s", "TVA-1")).Single());
            Sim("ppm 4.5");
            // The && stops at the first failure, so Ignite is tapped only after Select succeeded
            // and the TVA reported "Run".
            Assert.True(_app.TapDialogButton(AppResources.Select) && _app.WaitFor(() => details.TvaStatus == "Run") && _app.TapDialogButton("Ignite"));
            Assert.True(_app.WaitFor(() => bar.Ppm == 4.5.FormatPpm()));
            // _fixture.Sim keeps the "OK" prefix, and the reply begins with the 4.5 ppm set above.
            Assert.StartsWith("OK 4.5 1 Status=Run", _fixture.Sim("tva1000b-0001 poll"));
        }

        /// <summary>
        /// With "Freedom"/M21FailSafe on, a phx42 needs a calibration today and a passed
        /// fail-safe flag, a phx21 a passing CalibrationAttempt today in its memory log; else a
        /// dialog and the analyzer is disconnected.
        /// </summary>
        [Theory]
        [InlineData(Phx42, false, "true", "AnalyzerNotHaveCalibration")]
        [InlineData(Phx42, true, "false", "AnalyzerFailedDailyCalibration")]
        [InlineData(Phx42, true, "true", null)]
        [InlineData(Phx21, false, null, "AnalyzerNotHaveCalibration")]
        [InlineData(Phx21, true, null, null)]
        public void Connect_WithM21FailSafe_RefusesAnAnalyzerNotPassedToday(string serial, bool calibrated, string failSafe, string refusal)
        {
            // Dispose clears this setting, the phx42 fail-safe flag and both analyzers'
            // calibrations after the test.
            SetSetting("Freedom", "M21FailSafe", "True");
            if (serial == Phx42)
            {
                Sim(Phx42 + " failsafe " + failSafe);
                if (calibrated)
                {
                    Sim(Phx42 + " gencal 100");
                }
            }
            else
            {
                // A phx21 is judged only by this log. With calibrated false a failing
                // CalibrationAttempt is written, and the expected refusal is still
                // AnalyzerNotHaveCalibration, the same as for a phx42 with no calibration at all.
                Sim(Phx21 + " write 0 " + Log(calibrated));
            }

            var list = Pick(serial);

            // On success the details dialog stays open and the device stays connected; Dispose
            // closes and disconnects them.
            if (refusal == null)
            {
                Assert.NotNull(_app.WaitFor(() => _app.TopDialog as AnalyzerDetailsDialogViewModel));
                Assert.True(Devices.ConnectedDevices.Single().IsConnected);
                return;
            }
            var dialog = _app.WaitFor(() => _app.TopDialog as SimpleDialogViewModel);
            Assert.Equal(AppResources.UncalibratedAnalyzer, dialog?.Title);
            // The expected text is the AppResources property named by refusal, read by reflection
            // and formatted with the serial. StartsWith lets the message carry more text after it.
            Assert.StartsWith(string.Format(typeof(AppResources).GetProperty(refusal).GetValue(null).ToString(), serial), dialog.Message);
            _app.TapDialogButton("Ok");
            Assert.True(_app.WaitFor(() => !Devices.ConnectedDevices.Any()));
            // After Ok the analyzer is disconnected and the list it was picked from is on top
            // again; Cancel then closes it.
            Assert.Same(list, _app.TopDialog);
            _app.Invoke(() => list.CancelCommand.Execute(null));
        }

        /// <summary>Probe type goes to the context, Ignite starts and (phx21) stops the flame, Disconnect ends the link.</summary>
        [Fact]
        public void Details_ProbeTypeIgniteAndDisconnect()
        {
            var bar = TitleBar;
            var device = Connect(Phx21);
            // With a device connected, the same title-bar button opens the details dialog rather
            // than the list.
            _app.Invoke(() => bar.AnalyzerCommand.Execute());
            var details = _app.WaitFor(() => _app.TopDialog as AnalyzerDetailsDialogViewModel);

            _app.Invoke(() => details.SelectedProbeType = AppResources.Extension);
            Assert.Equal(AppResources.Extension, Context.ProbeType);
            // IgniteCommand toggles: this first run ignites the phx21, and the second run below
            // puts it out.
            _app.Invoke(() => details.IgniteCommand.Execute(null));
            Assert.True(_app.WaitFor(() => details.IsIgnited && details.Reading != null));
            Assert.StartsWith("OK 0 1", _fixture.Sim(Phx21 + " poll"));
            _app.Invoke(() => details.IgniteCommand.Execute(null));
            Assert.True(_app.WaitFor(() => !details.IsIgnited));
            _app.Invoke(() => details.DisconnectCommand.Execute(null));

            Assert.True(_app.WaitFor(() => !Devices.ConnectedDevices.Any() && _app.TopDialog == null));
            Assert.False(device.IsConnected);
            // The bar is read at once, with no wait, since the disconnect has already been seen.
            Assert.Equal("--", bar.Ppm);
        }

        /// <summary>A running phx42 is not stopped from the app; the user is told to use its power button.</summary>
        [Fact]
        public void Details_IgniteOnRunningPhx42_AsksForThePowerButton()
        {
            var bar = TitleBar;
            Ignite(Connect(Phx42));
            _app.Invoke(() => bar.AnalyzerCommand.Execute());
            var details = _app.WaitFor(() => _app.TopDialog as AnalyzerDetailsDialogViewModel);

            _app.Invoke(() => details.IgniteCommand.Execute(null));

            Assert.Equal(AppResources.QuadPressPowerButton, _app.WaitFor(() => (_app.TopDialog as SimpleDialogViewModel)?.Title));
            // The poll reply is the same one an ignited phx21 gives in the previous test, so the
            // app left the phx42 running.
            Assert.StartsWith("OK 0 1", _fixture.Sim(Phx42 + " poll"));
        }

        /// <summary>
        /// Menu "Calibrate", confirm, Calibrate wipes the phx21, Generate at 100 ppm adds
        /// the span, lists it, marks the analyzer calibrated and writes a DriftTest pass log.
        /// </summary>
        [Fact]
        public void Calibrate_Phx21_GeneratesTheSpanAndWritesADriftTestPass()
        {
            Ignite(Connect(Phx21));
            // One calibration at 50 ppm is added first, so the page can be seen listing it before
            // Calibrate wipes it.
            Sim(Phx21 + " gencal 50");
            var menu = _app.Invoke(() => (MenuPageViewModel)Xamarin.Forms.Application.Current.MainPage.BindingContext);
            _app.Invoke(() => menu.MenuItems.Single(m => m.Title == AppResources.CalibratePhx21Or42).Command.Execute());
            Assert.Equal(AppResources.WarningE, _app.WaitFor(() => (_app.TopDialog as SimpleDialogViewModel)?.Title));
            _app.TapDialogButton(AppResources.Yes);
            var page = _app.WaitFor(() => _app.CurrentPage?.BindingContext as CalibratePhxPageViewModel);
            Assert.True(_app.WaitFor(() => page.IsPhx21 && page.Calibrations.Count == 1));

            _app.Invoke(() => page.CalibrateCommand.Execute());
            Assert.True(_app.WaitFor(() => page.IsInputBoxVisible && page.Calibrations.Count == 0 && !Context.ConnectedAnalyzerCalibrated));
            page.TargetPPM = 100;
            _app.Invoke(() => page.GenerateCommand.Execute());

            Assert.Equal(AppResources.CalibrationComplete, _app.WaitFor(() => (_app.TopDialog as SimpleDialogViewModel)?.Title, 20));
            Assert.True(_app.WaitFor(() => page.Calibrations.Count == 1));
            Assert.Equal(100, page.Calibrations.Single().Ppm);
            Assert.True(Context.ConnectedAnalyzerCalibrated);
            // Sim strips "OK ", and the rest is the base64 protobuf log the app wrote. The two
            // Single calls require exactly one signature holding exactly one activity, the
            // DriftTest pass.
            var log = ProtoBuf.Serializer.Deserialize<SerializableActivityLog>(new MemoryStream(Convert.FromBase64String(Sim(Phx21 + " read 0"))));
            var activity = log.Signatures.Single().Activities.Single();
            Assert.Equal((ActivityTypeEnum.DriftTest, true), (activity.ActivityType, activity.Pass));
            _app.TapDialogButton("Ok");
            // Returns to the first menu entry's page, so the next test does not start on the
            // calibration page.
            _app.Invoke(() => menu.MenuItems.First().Command.Execute());
        }

        /// <summary>Title-bar tap with a running analyzer makes its current reading the background.</summary>
        [Fact]
        public void SetBackground_RunningAnalyzer_TakesTheCurrentReading()
        {
            var bar = TitleBar;
            var device = Connect(Phx42);
            Sim("ppm 3.2");
            Ignite(device);

            _app.Invoke(() => bar.SetBackgroundCommand.Execute(null));

            // The background is the reading at the moment of the command, the 3.2 ppm set before
            // ignition.
            Assert.Equal(3.2, _app.WaitFor(() => device.LastBackgroundReading));
            // Contains is used rather than Equal, since the toast may carry more than the
            // formatted message.
            Assert.Contains(string.Format(AppResources.BackgroundPPMSet, 3.2), _app.WaitFor(() => _app.Toasts.LastOrDefault()));
        }

        /// <summary>No background from an analyzer not ignited, nor when CMM/BackgroundDisabled.</summary>
        [Theory]
        [InlineData(false, false, "NotIgnited")]
        [InlineData(true, true, "BackgroundDisabled")]
        public void SetBackground_Refused(bool ignited, bool disabled, string title)
        {
            var device = Connect(Phx42);
            // Cleared first, so that the final Assert.Null shows this attempt stored nothing.
            device.LastBackgroundReading = null;
            if (ignited)
            {
                Ignite(device);
            }
            if (disabled)
            {
                SetSetting("CMM", "BackgroundDisabled", "True");
            }

            // The controller is called directly instead of through the title-bar command. Its Task
            // is discarded, and the outcome is read from the dialog.
            _app.Invoke(() => { _ = _app.Resolve<SetBackgroundPpmController>().SetBackgroundPpm(); });

            // The title is the AppResources property named by the argument. In the second case the
            // analyzer is ignited, so only the BackgroundDisabled setting blocks it.
            Assert.Equal(typeof(AppResources).GetProperty(title).GetValue(null), _app.WaitFor(() => (_app.TopDialog as SimpleDialogViewModel)?.Title));
            Assert.Null(device.LastBackgroundReading);
        }

        /// <summary>
        /// No analyzer connected but one allowing manual entry: ManualPpmDialog, pick it, type
        /// the ppm, Set background → context ManualBackgroundPpm, title bar "Manual", toast.
        /// </summary>
        [Fact]
        public void SetBackground_NoAnalyzer_UsesManualEntry()
        {
            // No analyzer is connected here because Dispose disconnected them. This row allowing
            // manual entry is the one picked from ManualAnalyzers by Id.
            var manual = new Analyzer { Id = Guid.NewGuid(), SerialNumber = "manual-1", Model = "1000B", AllowManualEntry = true };
            _app.Database.Run(db => db.Analyzers.InsertOrUpdateAsync(manual));
            try
            {
                var bar = TitleBar;
                _app.Invoke(() => { _ = _app.Resolve<SetBackgroundPpmController>().SetBackgroundPpm(); });
                var dialog = _app.WaitFor(() => _app.TopDialog as ManualPpmDialogViewModel);
                Assert.Equal(AppResources.SetBackgroundPPM, dialog?.Title);

                _app.Invoke(() =>
                {
                    dialog.SelectedAnalyzer = dialog.ManualAnalyzers.Single(a => a.Id == manual.Id);
                    dialog.PpmString = "4.5";
                    dialog.SaveCommand.Execute();
                });

                // 4.5m: the manual background is compared as a decimal, unlike the double
                // LastBackgroundReading above.
                Assert.Equal(4.5m, _app.WaitFor(() => Context.ManualBackgroundPpm));
                Assert.Equal("Manual", bar.Ppm);
                // Filtered on "4.5", so that an earlier toast in the list is not the one compared.
                Assert.Equal(string.Format(AppResources.BackgroundPPMSet, 4.5m), _app.WaitFor(() => _app.Toasts.LastOrDefault(t => t.Contains("4.5"))));
            }
            finally
            {
                // The finally clears the selection in the context, publishes the cleared selection
                // and deletes the row, so later tests see no manual analyzer.
                _app.Invoke(() => Context.SelectedManualAnalyzer = null);
                _app.Invoke(() => _app.Resolve<IEventAggregator>().GetEvent<ManualAnalyzerSetEvent>().Publish(null));
                // Guid.ToString gives lower case, so the id is upper-cased before the text
                // comparison.
                _app.Database.Execute("DELETE FROM Analyzer WHERE Id = $i", ("$i", manual.Id.ToString().ToUpperInvariant()));
            }
        }

        /// <summary>Menu "Settings", a new response factor, Save → FreedomSetting "ResponseFactor".</summary>
        [Fact]
        public void Settings_Save_StoresTheResponseFactor()
        {
            var menu = _app.Invoke(() => (MenuPageViewModel)Xamarin.Forms.Application.Current.MainPage.BindingContext);
            _app.Invoke(() => menu.MenuItems.Single(m => m.Title == AppResources.Settings).Command.Execute());
            var settings = _app.WaitFor(() => _app.CurrentPage?.BindingContext as SettingsPageViewModel);
            Assert.Equal(1, settings.ResponseFactor);

            settings.ResponseFactor = 1.5;
            _app.Invoke(() => settings.SaveCommand.Execute(null));

            // The value comes back as text, so 1.5 is compared as "1.5".
            Assert.Equal("1.5", _app.WaitFor(() => _app.Database.Scalar("SELECT Value FROM FreedomSetting WHERE Name = $n", ("$n", "ResponseFactor"))));
            _app.Invoke(() => menu.MenuItems.First().Command.Execute());
        }

        /// <summary>
        /// The averaged reading over TakeCarePpm plays TakeCare with its dialog, over
        /// LeaveNowPpm Evacuate with an EvacuateDialog that has no button until the level drops;
        /// Close asks the notified person's name and signature and completes the SafetyBackgroundEvent.
        /// </summary>
        [Fact]
        public void BackgroundAlarm_TakeCareThenEvacuate_RecordsTheEvent()
        {
            var audio = new List<string>();
            // Every audio player report line is collected, and the same lock is taken when the
            // list is read below.
            CrossSimpleAudioPlayer.Report = line => { lock (audio) audio.Add(line); };
            try
            {
                Ignite(Connect(Phx21));

                // 550 ppm is 50 over TakeCarePpm, which brings up the take-care dialog and opens
                // one SafetyBackgroundEvent with no EndDate.
                Sim("ppm " + (AnalyzerFixture.TakeCarePpm + 50));
                var takeCare = _app.WaitFor(() => (_app.TopDialog as UpdatableDialogViewModel)?.Package);
                Assert.Equal(AppResources.TakeCare, takeCare?.Title);
                Assert.Equal(1L, _app.Database.Scalar("SELECT count(*) FROM SafetyBackgroundEvent WHERE EndDate IS NULL"));

                // 1200 ppm is past LeaveNowPpm, so the evacuate dialog comes up with no positive
                // button.
                Sim("ppm " + (AnalyzerFixture.LeaveNowPpm + 200));
                var evacuate = _app.WaitFor(() => (_app.TopDialog as EvacuateDialogViewModel)?.Package);
                Assert.Equal(AppResources.EVACUATE, evacuate?.Title);
                Assert.False(evacuate.IsPositiveButtonVisible);
                // The second word of each report line must be play, stop, play, in that order.
                lock (audio) Assert.Equal(new[] { "play", "stop", "play" }, audio.Select(a => a.Split(' ')[1]).ToArray());

                // When the level falls to 2 ppm the button appears. Pressing it leads to the
                // dialog that takes the notified person's name and signature.
                Sim("ppm 2");
                Assert.True(_app.WaitFor(() => evacuate.IsPositiveButtonVisible));
                _app.Invoke(() => evacuate.PositiveCommand.Execute());
                var signature = _app.WaitFor(() => (_app.TopDialog as UpdatableDialogViewModel)?.Package);
                Assert.Equal(AppResources.SignatureRequired, signature?.Title);
                _app.Invoke(() =>
                {
                    signature.TextEntry = "Sam Boss";
                    signature.Signature = new byte[] { 1, 2, 3 };
                    signature.PositiveCommand.Execute();
                });

                Assert.True(_app.WaitFor(() => _app.TopDialog == null));
                // There must be exactly one event row: TechId equals the seeded user's id once
                // lower-cased, EndDate is set, and MaxPpm is above zero.
                var row = _app.Database.Query("SELECT TechId, PersonNotified, Signature, MaxPpm, EndDate FROM SafetyBackgroundEvent",
                    r => (r.GetString(0), r.GetString(1), (byte[])r[2], r.GetDouble(3), r.IsDBNull(4))).Single();
                Assert.Equal((SeedDatabase.AnnId.ToString(), "Sam Boss", false), (row.Item1.ToLowerInvariant(), row.Item2, row.Item5));
                Assert.Equal(new byte[] { 1, 2, 3 }, row.Item3);
                Assert.True(row.Item4 > 0);
            }
            finally
            {
                // Restores the default report and deletes all events, which the inspection test's
                // count of zero depends on.
                CrossSimpleAudioPlayer.Report = Console.WriteLine;
                _app.Database.Execute("DELETE FROM SafetyBackgroundEvent");
            }
        }

        /// <summary>Readings taken during an inspection flow raise no alarm.</summary>
        [Fact]
        public void BackgroundAlarm_DuringInspection_StaysQuiet()
        {
            var events = _app.Invoke(() => _app.Resolve<IEventAggregator>());
            Ignite(Connect(Phx21));
            // Published before the high reading, so the reading is taken while the inspection flow
            // is running.
            events.GetEvent<InspectionFlowStarted>().Publish();
            try
            {
                Sim("ppm " + (AnalyzerFixture.LeaveNowPpm + 200));
                var bar = TitleBar;
                // The bar showing 1200 proves the reading reached the app. The 1.5 s sleep then
                // leaves time for an alarm before the check that there is none.
                Assert.True(_app.WaitFor(() => bar.Ppm == (AnalyzerFixture.LeaveNowPpm + 200.0).FormatPpm()));
                Thread.Sleep(1500);

                Assert.Null(_app.TopDialog);
                Assert.Equal(0L, _app.Database.Scalar("SELECT count(*) FROM SafetyBackgroundEvent"));
            }
            finally
            {
                // The level is dropped and given 0.7 s before the flow is marked complete, so the
                // high reading is gone by the time the flow ends.
                Sim("ppm 0");
                Thread.Sleep(700);
                events.GetEvent<InspectionFlowComplete>().Publish();
            }
        }
    }
}
