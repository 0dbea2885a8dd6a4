/*
 * Runs AVO and M21 inspections end to end on BasicComponentPage of a checked-out app. Each test
 * seeds settings and rows through the StartCheckedOut callback before the app starts. The helpers
 * tap visible buttons by their text, step through dialogs with the harness's Next, Press and
 * Choose, and read results back from ComponentInspection, AVOInspection and related tables. A
 * simulated location is set before a component is opened, because inspections stamp it. M21
 * readings come either from a simulated phx42 analyzer, connected and ignited through the analyzer
 * dialogs, or are typed into ManualPpmDialog for a manual-entry analyzer.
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
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Safety;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Dialog;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Services;
using Prism.Services.Dialogs;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>
    /// AVO and M21 inspections on BasicComponentPage with the pre- and post-inspection
    /// controllers the app registers, answered through the app's own dialogs.
    /// </summary>
    [Collection("Android device")]
    public sealed class InspectionTests
    {
        /// <summary>
        /// Index of the pump, the component with an AVO due, into SeedDatabase.ComponentIds and
        /// Tags. Index 0 is the component the M21 tests use.
        /// </summary>
        private const int Pump = 2;

        /// <summary>Taps the button with this text that the page shows (it and its layouts visible), as the host's tap does.</summary>
        private static void TapButton(AppHarness app, string text)
        {
            // Finds and clicks the button on the main loop, then waits for idle so that what the
            // click started has run before the test goes on. The assertion names the page when no
            // enabled button matches.
            app.Invoke(() =>
            {
                var button = Shown(app.CurrentPage, text);
                Assert.True(button != null && button.IsEnabled, $"no {text} button on {app.CurrentPage?.GetType().Name}");
                ((IButtonController)button).SendClicked();
            });
            app.WaitIdle();
        }

        private static Button Shown(Element element, string text)
        {
            // An invisible element hides its whole subtree, so the search stops there.
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return null;
            }
            // Depth-first: a matching Button is returned itself, otherwise the first match among
            // its logical children.
            return element is Button button && button.Text == text ? button
                : ((IElementController)element).LogicalChildren.Select(child => Shown(child, text)).FirstOrDefault(b => b != null);
        }

        /// <summary>Connects the simulated phx42 through AnalyzerListDialog and ignites it through AnalyzerDetailsDialog.</summary>
        private IPhxDeviceService ConnectAndIgnite(AppHarness app)
        {
            // The analyzer list is opened through the app's own dialog service.
            app.Invoke(() => app.Resolve<IDialogService>().ShowDialog("AnalyzerListDialog"));
            var list = app.Next<AnalyzerListDialogViewModel>();
            // Waits for the list to hold an analyzer whose name starts with phx42. The failure
            // message gives the device manager's type, the names found and the log.
            var item = app.WaitFor(() => list.Analyzers.FirstOrDefault(a => a.Name.StartsWith("phx42")), 20);
            Assert.True(item != null, $"{app.Resolve<IDeviceManagerService>().GetType()} {string.Join(",", app.Invoke(() => list.Analyzers.Select(a => a.Name).ToList()))} {app.Log()}");
            app.Invoke(() => list.SelectedAnalyzer = item);
            // Yes confirms the connection to the selected analyzer.
            app.Press(AppResources.Yes);
            // The connected device must be a phx42 service so that its running state can be read.
            var device = app.WaitFor(() => app.Resolve<IDeviceManagerService>().ConnectedDevices.FirstOrDefault() as IPhxDeviceService, 20);
            Assert.True(device != null, app.Log());
            var details = app.Next<AnalyzerDetailsDialogViewModel>();
            app.Invoke(() => details.IgniteCommand.Execute(null));
            // Waits for the analyzer to report running after ignition, then closes the details
            // dialog with Done.
            Assert.True(app.WaitFor(() => device.IsRunning, 20), app.Log());
            app.Invoke(() => details.DoneCommand.Execute(null));
            app.WaitIdle();
            return device;
        }

        /// <summary>Monitor with a connected, ignited phx42 records the M21 reading against the background.</summary>
        [Fact]
        public void M21WithIgnitedAnalyzer_RecordsTheMonitoredInspection()
        {
            // The simulator is declared first, so it is disposed after the app.
            using var simulator = new Simulator();
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddLookup("M21Variance", "None");
                // Simulator.Mark is called inside the seed callback, before the app starts.
                Simulator.Mark();
            });
            // A 3 m accuracy lets the inspection go ahead without the location question that the
            // 20 m cases raise.
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            var device = ConnectAndIgnite(app);
            var page = app.OpenComponent(0);
            // The simulator reports 2 ppm before the background is set and 40 ppm afterwards.
            // These are the Bg 2 and Max 40 asserted on the saved row.
            simulator.Send("ppm 2");
            TapButton(app, AppResources.SetBackground);
            // The label starts with "BG (" once the background is set. Its current text is the
            // failure message.
            Assert.True(app.WaitFor(() => app.Invoke(() => page.BackgroundLabel).StartsWith("BG (")), app.Invoke(() => page.BackgroundLabel));
            simulator.Send("ppm 40");

            TapButton(app, AppResources.StartInspection);

            var monitor = app.Next<M21MonitorDialogViewModel>();
            // Waits until the monitor allows saving, then saves on the main loop.
            Assert.True(app.WaitFor(() => monitor.CanSave, 20), app.Log());
            app.Invoke(() => monitor.SaveCommand.Execute(null));
            // Polls until the inspection row exists. Before that, FirstOrDefault yields a default
            // tuple whose Why is null, which the next assertion catches.
            var row = app.WaitFor(() => app.Database.Query("SELECT MaxReading, BackgroundReading, IsLeak, M21Why, Instrument FROM ComponentInspection WHERE ComponentId = $c",
                r => (Max: r.GetDouble(0), Bg: r.GetDouble(1), Leak: r.GetInt64(2), Why: r.GetString(3), Instrument: r.GetString(4)), ("$c", SeedDatabase.ComponentIds[0].ToString())).FirstOrDefault());
            Assert.True(row.Why != null, app.Log());
            // Readings are compared to one decimal place. At 40 ppm no leak is recorded.
            Assert.Equal(40, row.Max, 1);
            Assert.Equal(2, row.Bg, 1);
            Assert.Equal(0, row.Leak);
            // The recorded M21 reason is the Annual lookup.
            Assert.Equal(app.Database.Lookup("M21Why", "Annual"), Guid.Parse(row.Why));
            Assert.StartsWith("phx42", row.Instrument);
            // The analyzer is disconnected while the app still runs.
            app.Invoke(() => device.Disconnect());
            app.WaitIdle();
        }

        /// <summary>Pass on the pump (an AVO is due) records a passed AVO for ann with the fix and moves on to the next unmonitored component.</summary>
        [Fact]
        public void AvoPass_RecordsThePassedInspection()
        {
            using var app = AppHarness.StartCheckedOut();
            AndroidDevice.SetLocation(29.7602, -95.3602, 3);
            var page = app.OpenComponent(Pump);
            // ShowAvo confirms the pump offers an AVO before Pass is tapped.
            Assert.True(app.Invoke(() => page.ShowAvo));

            TapButton(app, AppResources.Pass);

            // The expected toast is the Passed and AVO recorded texts joined by a space. The
            // failure message lists the toasts seen and the log.
            Assert.True(app.WaitFor(() => app.Toasts.Contains(AppResources.Passed + " " + AppResources.AVORecorded)), string.Join("; ", app.Toasts) + app.Log());
            var rows = app.Database.Query("SELECT Pass, TechId, WhyId, Latitude FROM AVOInspection WHERE ComponentId = $c",
                r => (Pass: r.GetInt64(0), Tech: r.GetString(1), Why: r.GetString(2), Lat: r.GetDouble(3)), ("$c", SeedDatabase.ComponentIds[Pump].ToString()));
            var row = Assert.Single(rows);
            Assert.Equal(1, row.Pass);
            Assert.Equal(SeedDatabase.AnnId, Guid.Parse(row.Tech));
            Assert.Equal(app.Database.Lookup("AvoWhy", "Routine"), Guid.Parse(row.Why));
            // Latitude stamped from the simulated location, compared to four places.
            Assert.Equal(29.7602, row.Lat, 4);
            // After saving, the page moves on to the next unmonitored component, whose tag is
            // Tags[0].
            Assert.True(app.WaitFor(() => page.Tag == SeedDatabase.Tags[0]), "did not move on to the next unmonitored component");
        }

        /// <summary>A manual analyzer, the "None" variance and no background check: what a manual M21 needs.</summary>
        private static void ManualSeed(SeedDatabase db)
        {
            db.AddLookup("M21Variance", "None");
            // BackgroundDisabled is stored as a bool setting under CMM.
            db.AddSetting("CMM", "BackgroundDisabled", "True", "bool");
            // The analyzer allows manual entry, so it is offered in ManualPpmDialog's picker.
            db.Run(d => d.Analyzers.InsertOrUpdateAsync(new Analyzer { Id = Guid.NewGuid(), SerialNumber = "MAN-01", Model = "Manual", AllowManualEntry = true }));
        }

        /// <summary>Monitor on the open valve with no analyzer connected: the manual analyzer, picked by the serial its picker shows, and a typed PPM.</summary>
        private void ManualM21(AppHarness app, string ppm)
        {
            // With no analyzer connected, starting the inspection opens ManualPpmDialog.
            TapButton(app, AppResources.StartInspection);
            var entry = app.Next<ManualPpmDialogViewModel>();
            app.Invoke(() =>
            {
                // The dialog's picker must list only the manual analyzer's serial.
                var picker = app.TopDialogView.FindByName<Picker>("Picker");
                Assert.Equal(new[] { "MAN-01" }, picker.Items);
                picker.SelectedIndex = 0;
                entry.PpmString = ppm;
                // Choosing the analyzer, typing the reading and saving all happen in one main-loop
                // call, so no other main-loop work runs between them.
                entry.SaveCommand.Execute();
            });
            app.WaitIdle();
        }

        /// <summary>
        /// Reads every M21 row for the component at index. EmissionPoint may be NULL, and then
        /// comes back as null.
        /// </summary>
        private static List<(double Max, bool Leak, string Instrument, string Variance, string EmissionPoint)> M21Rows(AppHarness app, int index) =>
            app.Database.Query("SELECT MaxReading, IsLeak, Instrument, M21Variance, EmissionPoint FROM ComponentInspection WHERE ComponentId = $c",
                r => (r.GetDouble(0), r.GetInt64(1) == 1, r.GetString(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4)), ("$c", SeedDatabase.ComponentIds[index].ToString()));

        /// <summary>
        /// AVO rows for the pump, ordered by TimeStamp, so index 0 is the first inspection and
        /// index 1 the retest.
        /// </summary>
        private static List<(bool Pass, string Why, double Lat, double Accuracy)> AvoRows(AppHarness app) =>
            app.Database.Query("SELECT Pass, WhyId, Latitude, Accuracy FROM AVOInspection WHERE ComponentId = $c ORDER BY TimeStamp",
                r => (r.GetInt64(0) == 1, r.GetString(1), r.GetDouble(2), r.GetDouble(3)), ("$c", SeedDatabase.ComponentIds[Pump].ToString()));

        /// <summary>Fail on the pump, choosing the Visual AVO type.</summary>
        private void FailAvo(AppHarness app)
        {
            TapButton(app, AppResources.Fail);
            // Choose picks the Visual AVO type from the choices shown after Fail.
            app.Choose("Visual");
        }

        /// <summary>With no analyzer connected, Monitor takes the reading through ManualPpmDialog from a manual-entry analyzer.</summary>
        [Fact]
        public void ManualM21_SavesTheTypedReading()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                ManualSeed(db);
                // The system default trigger, which stands for none set.
                db.Execute("UPDATE Component SET TriggerPpm = 1 WHERE Id = $c", ("$c", SeedDatabase.ComponentIds[0].ToString()));
            });
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(0);

            // The toast for 30 ppm reports a pass for the component's tag.
            ManualM21(app, "30");

            Assert.True(app.WaitFor(() => app.Toasts.Contains(string.Format(AppResources.ManualM21Saved2, AppResources.Pass, SeedDatabase.Tags[0]))), string.Join("; ", app.Toasts) + app.Log());
            var row = Assert.Single(M21Rows(app, 0));
            // Checked as one tuple: 30 ppm, no leak, and the manual analyzer's serial as the
            // instrument.
            Assert.Equal((30d, false, "MAN-01"), (row.Max, row.Leak, row.Instrument));
            Assert.Equal(app.Database.Lookup("M21Variance", "None"), Guid.Parse(row.Variance));
        }

        /// <summary>An inspection on a component whose profile is deactivated is refused.</summary>
        [Fact]
        public void DeactivatedProfile_RefusesTheInspection()
        {
            // Before start, the pump's profile is set to the DeA profile lookup.
            using var app = AppHarness.StartCheckedOut(db => db.Execute("UPDATE Component SET ComponentProfile_Val = $p WHERE Id = $c",
                ("$p", db.Lookup("Profile", "DeA").ToString()), ("$c", SeedDatabase.ComponentIds[Pump].ToString())));
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(Pump);

            TapButton(app, AppResources.Pass);

            // Press returns the prompt's text, which must begin with the refusal.
            Assert.StartsWith("Cannot monitor DeActivated component", app.Press("Ok"));
            // No AVO row is saved for the refused inspection.
            Assert.Empty(AvoRows(app));
        }

        /// <summary>In a confined space the permit (number and signature) is asked once and recorded.</summary>
        [Fact]
        public void ConfinedSpace_RecordsThePermitBeforeTheInspection()
        {
            // The id is kept so the stored record can be checked against it.
            var spaceId = Guid.NewGuid();
            using var app = AppHarness.StartCheckedOut(db =>
            {
                // The confined-space setting is enabled before the space, its property definition
                // and the pump's values are written.
                db.AddSetting("Safety - Confined Space", "Enabled", "True", "bool");
                db.Run(d => d.ConfinedSpaces.InsertAllAsync(new List<ConfinedSpace> { new ConfinedSpace { Id = spaceId, SysCode = "CS1", Code = "Tank 1", Desc = "Tank 1", CustomerIdNumber = "", Notice = "Permit required", PermitNumberRequired = true, PermitSignatureRequired = true } }));
                db.Run(d => d.ComponentPropertyDefinitions.InsertAllAsync(new List<ComponentDefinitionProperty> { new ComponentDefinitionProperty { Id = Guid.NewGuid(), Name = "ConfinedSpace", Type = "Guid", Label = "Confined space", Group = "General", DisplayOrder = 50, Rank = 50 } }));
                // CreateTablesAsync runs after the property definition is added and before the
                // pump's ConfinedSpace_Val and ConfinedSpace_OVal are written.
                db.Run(d => d.Components.CreateTablesAsync());
                db.Execute("UPDATE Component SET ConfinedSpace_Val = $s, ConfinedSpace_OVal = $o WHERE Id = $c", ("$s", spaceId.ToString()), ("$o", spaceId.ToString()), ("$c", SeedDatabase.ComponentIds[Pump].ToString()));
            });
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(Pump);

            TapButton(app, AppResources.Pass);
            var permit = app.Next<ConfinedSpaceDialogViewModel>();
            // The permit dialog is titled Tank 1.
            Assert.Equal("Tank 1", app.Invoke(() => permit.Title));
            app.Invoke(() =>
            {
                permit.PermitNumber = "P-77";
                // A two-point stroke on the pad named permitSignature serves as the signature.
                app.TopDialogView.FindByName<SignaturePadView>("permitSignature").AddStroke(new[] { new Point(1, 1), new Point(40, 30) });
            });
            // Waits for Done to become executable once both the number and the signature are
            // given.
            Assert.True(app.WaitFor(() => permit.DoneCommand.CanExecute()));
            app.Invoke(() => permit.DoneCommand.Execute());

            // The AVO is saved after the permit, so a single AVO row means the flow went on.
            Assert.True(app.WaitFor(() => AvoRows(app).Count == 1), app.Log());
            var record = Assert.Single(app.Database.Query("SELECT ConfinedSpaceId, ChateauUserId, PermitNumber, length(PermitSignature) FROM ConfinedSpaceRecord",
                r => (Space: Guid.Parse(r.GetString(0)), Tech: Guid.Parse(r.GetString(1)), Permit: r.GetString(2), Signature: r.GetInt64(3))));
            Assert.Equal((spaceId, SeedDatabase.AnnId, "P-77"), (record.Space, record.Tech, record.Permit));
            // The stored signature has a non-zero length.
            Assert.True(record.Signature > 0);
        }

        /// <summary>A poor fix (20 m) asks how to go on; the answer decides the stamp or stops the inspection.</summary>
        [Theory]
        [InlineData("Use this location", 1, 29.7605)]
        [InlineData("Continue with no location", 1, 0d)]
        [InlineData("Cancel Inspection", 0, 0d)]
        public void PoorFix_AsksAndStampsAsAnswered(string answer, int rows, double latitude)
        {
            // A 20 m accuracy raises the question. Using the location stamps 29.7605, continuing
            // without a location stamps 0, and cancelling saves no row.
            using var app = AppHarness.StartCheckedOut();
            AndroidDevice.SetLocation(29.7605, -95.3605, 20);
            var page = app.OpenComponent(Pump);

            TapButton(app, AppResources.Pass);
            app.Choose(answer);

            // Waits for the expected row count and, when a row is expected, for the page to stop
            // offering the AVO. Its result is ignored, and the assertions below decide.
            app.WaitFor(() => AvoRows(app).Count == rows && app.Invoke(() => !page.ShowAvo || rows == 0), 5);
            var saved = AvoRows(app);
            Assert.Equal(rows, saved.Count);
            if (rows == 1)
            {
                Assert.Equal(latitude, saved[0].Lat, 4);
            }
        }

        /// <summary>A failed AVO with "MOC - AVO" on records a MocAvo with the photo taken, reported to the unit contact, who signs in the report dialog.</summary>
        [Fact]
        public void FailedAvo_RecordsTheMocWithPhoto()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                // MOC for AVO is on, with a photo, reported to the Unit Contact, and a signature
                // required.
                db.AddSetting("MOC - AVO", "Enabled", "True", "bool");
                db.AddSetting("MOC - AVO", "TakePhoto", "True", "bool");
                db.AddSetting("MOC - AVO", "ReportTo", "Unit Contact");
                db.AddSetting("MOC - AVO", "RequireSignature", "True", "bool");
            });
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(Pump);
            var shown = new UpdatableDialogPackage(); // shown once, the report dialog opens at once as on a tablet in use (a first one opens after the flow has gone on)
            app.Invoke(() => app.Resolve<IDialogService>().ShowUpdatableDialog(shown));
            Assert.True(app.WaitFor(() => shown.CloseCommand != null));
            shown.Close();

            FailAvo(app);
            // The photo is taken from the MOC prompt.
            app.Press(AppResources.TakePhoto);
            // Waits until the top dialog's package shows the signature pad. The pattern match
            // returns that package.
            var report = app.WaitFor(() => (app.TopDialog as UpdatableDialogViewModel)?.Package is { IsSignatureVisible: true } p ? p : null);
            Assert.True(report != null, app.Log());
            Thread.Sleep(500); // the report step disables OK again 200 ms after it shows the pad
            app.Invoke(() => AppHarness.Descendants(app.TopDialogView).OfType<SignaturePadView>().First().AddStroke(new[] { new Point(1, 1), new Point(20, 9) }));
            // OK is tapped only after the signature enables it again.
            Assert.True(app.WaitFor(() => report.IsPositiveButtonEnabled) && app.TapDialogButton(AppResources.Ok), app.Log());

            // Reads the id of the single AVO once exactly one row exists, so its MocAvo can be
            // found.
            var inspection = app.WaitFor(() => AvoRows(app).Count == 1 ? app.Database.Scalar("SELECT Id FROM AVOInspection") : null);
            // Exactly one MocAvo must hold a photo, the unit-contact text and a signature.
            Assert.True(app.WaitFor(() => (long)app.Database.Scalar("SELECT count(*) FROM MocAvo WHERE InspectionId = $i AND length(Photo) > 0 AND ReportedTo = $t AND length(ReportedToSignature) > 0",
                ("$i", inspection), ("$t", AppResources.TheUnitContact)) == 1), app.Log());
            Assert.False(AvoRows(app)[0].Pass);
        }

        /// <summary>A reading at the quick-repair threshold but under the trigger is no leak, yet offers a repair attempt.</summary>
        [Fact]
        public void QuickRepairReading_OffersARepairAttempt()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                ManualSeed(db);
                db.AddSetting("CMM", "SimpleMaintenanceEnabled", "True", "bool");
                // A trigger of 500 and a quick-repair threshold of 50 on component 0 put the 120
                // ppm typed below between the two.
                db.Execute("UPDATE Component SET TriggerPpm = 500 WHERE Id = $c", ("$c", SeedDatabase.ComponentIds[0].ToString()));
                db.Run(d => d.ComponentQuickRepairThresholds.InsertAllAsync(new List<ComponentQuickRepairThreshold> { new ComponentQuickRepairThreshold { ComponentId = SeedDatabase.ComponentIds[0], PPMThreshold = 50 } }));
            });
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(0);

            ManualM21(app, "120");

            // The prompt's title and message, joined by " | ", name the repair offer. No declines
            // it.
            Assert.Equal(AppResources.AttemptRepair + " | " + AppResources.WouldYouLikeToAttemptRepair, app.Press(AppResources.No));
            Assert.False(Assert.Single(M21Rows(app, 0)).Leak);
        }

        /// <summary>After an M21 leak each "take a picture?" Yes stores a LeakImage for the inspection.</summary>
        [Fact]
        public void M21Leak_StoresTheLeakPhotos()
        {
            // No TriggerPpm is set here, and the 300 ppm typed below is recorded as a leak.
            using var app = AppHarness.StartCheckedOut(ManualSeed);
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(0);

            ManualM21(app, "300");
            // Two Yes answers to the picture question and then No. Each Yes stores one image,
            // hence the count of 2.
            app.Press(AppResources.Yes);
            app.Press(AppResources.Yes);
            app.Press(AppResources.No);

            var row = Assert.Single(M21Rows(app, 0));
            Assert.True(row.Leak);
            Assert.True(app.WaitFor(() => (long)app.Database.Scalar("SELECT count(*) FROM LeakImage WHERE ComponentId = $c AND length(Image) > 0", ("$c", SeedDatabase.ComponentIds[0].ToString())) == 2), app.Log());
        }

        /// <summary>After an M21 leak the chosen and confirmed emission point is saved on the inspection.</summary>
        [Fact]
        public void M21Leak_SavesTheConfirmedEmissionPoint()
        {
            var packing = Guid.NewGuid();
            using var app = AppHarness.StartCheckedOut(db =>
            {
                ManualSeed(db);
                db.Run(d => d.EmissionPoints.InsertAllAsync(new[]
                {
                    new EmissionPoint { Id = packing, SysCode = "Packing", Code = "Packing", Description = "Packing", Rank = 1 },
                    new EmissionPoint { Id = Guid.NewGuid(), SysCode = "Flange", Code = "Flange", Description = "Flange", Rank = 2 }
                }));
            });
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(0);

            ManualM21(app, "300");
            // No to the first question after the leak, then the emission point dialog opens.
            app.Press(AppResources.No);
            var picker = app.Next<EmissionPointDialogViewModel>();
            app.Invoke(() => picker.SelectedEmissionPoint = picker.EmissionPoints.Single(e => e.Description == "Packing"));
            // Yes confirms the chosen point.
            app.Press(AppResources.Yes);

            // Until the row carries the emission point, SingleOrDefault on the value tuple leaves
            // EmissionPoint null.
            Assert.True(app.WaitFor(() => M21Rows(app, 0).SingleOrDefault().EmissionPoint != null), app.Log());
            Assert.Equal(packing, Guid.Parse(M21Rows(app, 0).Single().EmissionPoint));
        }

        /// <summary>A failed AVO with simple maintenance on: attempt, "Save, retest now" and the next Pass is the AVO retest.</summary>
        [Fact]
        public void FailedAvo_AttemptAndRetest()
        {
            var method = Guid.NewGuid();
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("CMM", "SimpleMaintenanceEnabled", "True", "bool");
                // A single attempt method, so the dialog's list holds exactly one entry.
                db.Run(d => d.AttemptMethods.InsertAllAsync(new List<AttemptMethod> { new AttemptMethod { Id = method, Name = "Tightened packing", Rank = 1, AttemptTypeId = Guid.NewGuid() } }));
            });
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            var page = app.OpenComponent(Pump);

            FailAvo(app);
            // Yes accepts the repair attempt offered after the failed AVO.
            app.Press(AppResources.Yes);
            var attempt = app.Next<AttemptDialogViewModel>();
            app.Invoke(() =>
            {
                attempt.SelectedAttemptMethod = attempt.AttemptMethods.Single();
                attempt.SaveRetestNowCommand.Execute();
            });
            // Save, retest now brings the page back to offering the AVO.
            Assert.True(app.WaitFor(() => app.Invoke(() => page.ShowAvo)), app.Log());
            TapButton(app, AppResources.Pass);

            Assert.True(app.WaitFor(() => AvoRows(app).Count == 2), app.Log());
            // The second AVO row by time carries the AvoRetest reason.
            Assert.Equal(app.Database.Lookup("AvoWhy", "AvoRetest"), Guid.Parse(AvoRows(app)[1].Why));
            var done = Assert.Single(app.Database.Query("SELECT AttemptMethodId, TechnicianId, ComponentId FROM Attempt", r => (Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), Guid.Parse(r.GetString(2)))));
            // The attempt row ties together the chosen method, the seeded technician and the pump.
            Assert.Equal((method, SeedDatabase.AnnId, SeedDatabase.ComponentIds[Pump]), done);
        }

        /// <summary>An unsafe answer on the simple-maintenance checklist stops the attempt.</summary>
        [Fact]
        public void ChecklistAnsweredUnsafe_StopsTheAttempt()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("CMM", "SimpleMaintenanceEnabled", "True", "bool");
                db.AddSetting("Safety - Simple Maintenance Checklist", "Enabled", "True", "bool");
                // One enabled checklist question whose correct answer is true.
                db.Run(d => d.SimpleMaintenanceChecklists.InsertAllAsync(new List<SimpleMaintenanceChecklist> { new SimpleMaintenanceChecklist { Id = Guid.NewGuid(), Enabled = true, Order = 1, CorrectAnswer = true, Question = "Area barricaded?" } }));
            });
            AndroidDevice.SetLocation(29.7600, -95.3600, 3);
            app.OpenComponent(Pump);

            FailAvo(app);
            app.Press(AppResources.Yes);
            var checklist = app.Next<AttemptChecklistDialogViewModel>();
            Assert.Equal("Area barricaded?", app.Invoke(() => checklist.Items.Single().Question));
            app.Invoke(() =>
            {
                // Answering No, against the correct answer, makes the checklist unsafe.
                checklist.Items.Single().No = true;
                checklist.OkCommand.Execute();
            });

            // After the warning is dismissed, no dialog is left and no attempt has been saved.
            Assert.Equal(AppResources.UnsafeToContinueAAttempt + " | " + AppResources.BasedOnTheChecklist, app.Press("Ok"));
            Assert.Null(app.TopDialog);
            Assert.Equal(0L, app.Database.Scalar("SELECT count(*) FROM Attempt"));
        }
    }
}
