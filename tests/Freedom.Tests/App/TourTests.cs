/*
 * Drives the running app on an Android device through its OGI camera menu entries, the tour
 * selection, the before-tour checks and the component list and page, and asserts on view models,
 * dialogs, toasts and database rows. Each test starts the app through AppHarness, optionally
 * adjusting the seeded database first, and walks the UI mostly by executing view-model commands on
 * the UI thread with Invoke. Between steps it polls with WaitFor until the expected page or state
 * appears. The before-tour checks run on a background task, so their dialogs are read through
 * Describe and answered through Tap, both of which wait for the dialog to be on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Dialog;
using CyvoTro.Freedom.Views;
using Xamarin.Forms;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>OGI camera checks, opening tours with their before-tour checks, the component list and the component page.</summary>
    [Collection("Android device")]
    public sealed class TourTests
    {
        /// <summary>Taps the flyout menu entry with this title, as the menu list's selection does.</summary>
        private static void TapMenu(AppHarness app, string title)
        {
            app.Invoke(() =>
            {
                // The main page is expected to be a FlyoutPage whose flyout is bound to the menu
                // view model; the cast throws if it is not.
                var menu = (MenuPageViewModel)((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Flyout.BindingContext;
                // First throws when no entry has this title. Setting the selection is what
                // navigates, just as a tap in the menu list would.
                menu.SelectedMenuItem = menu.MenuItems.First(m => m.Title == title);
            });
            // Lets the navigation started by the selection settle before the caller looks at the
            // current page.
            app.WaitIdle();
        }

        /// <summary>HomePage's Tours to TourSelectionPage; the page's view model.</summary>
        private static TourSelectionPageViewModel OpenTourSelection(AppHarness app)
        {
            // WaitFor polls until the lambda gives a non-null value, here once HomePage is showing
            // with its view model bound.
            var home = app.WaitFor(() => app.CurrentPage?.BindingContext as HomePageViewModel);
            app.Invoke(() => home.ToursCommand.Execute(null));
            var tours = app.WaitFor(() => app.CurrentPage?.BindingContext as TourSelectionPageViewModel);
            Assert.NotNull(tours);
            return tours;
        }

        /// <summary>Selects Tour A and taps Continue; the before-tour checks run on a background task.</summary>
        private static void ContinueWithTourA(AppHarness app, TourSelectionPageViewModel tours)
        {
            app.Invoke(() =>
            {
                // Single throws unless exactly one tour in the seed is named "Tour A".
                tours.SelectedTour = tours.Tours.Single(t => t.Name == "Tour A");
                // This is the Continue command. It returns before the checks finish, so callers
                // must wait for the dialog or page they expect.
                tours.ViewToursCommand.Execute();
            });
        }

        /// <summary>Tour A lists its counts and units; Continue opens the component list with its three due components.</summary>
        [Fact]
        public void Tours_SelectAndContinue_OpensTheComponentList()
        {
            using var app = AppHarness.StartCheckedOut();

            var tours = OpenTourSelection(app);
            var tour = app.Invoke(() => tours.Tours.Single(t => t.Name == "Tour A"));
            // Seeded Tour A has three components, none monitored yet, all in unit U1.
            Assert.Equal((3, 0, 3, "U1"), (tour.Count, tour.MonitoredCount, tour.RemainingCount, tour.LUnit));
            // Commands stay disabled until a tour is selected, which has not happened at this
            // point.
            Assert.False(app.Invoke(() => tours.CanExecuteCommands));
            ContinueWithTourA(app, tours);

            var list = app.WaitFor(() => app.CurrentPage?.BindingContext as ComponentListPageViewModel);
            Assert.NotNull(list);
            // All three due components must be loaded and the list must no longer be busy before
            // its rows are compared.
            Assert.True(app.WaitFor(() => !list.IsBusy && list.ViewedComponents.Count == 3));
            // Only the first two tags are compared against the seed's tag order.
            Assert.Equal(SeedDatabase.Tags.Take(2), app.Invoke(() => list.ViewedComponents.Select(c => c.Tag).Take(2)));
            // No alert may have been raised on the way to the list.
            Assert.Empty(app.Alerts);
        }

        /// <summary>The unit's safety notice is shown once before the tour and marked displayed today.</summary>
        [Fact]
        public void LUnitSafetyNotice_ShownBeforeTheTour_IsMarkedDisplayed()
        {
            // The setting switches the unit notice check on, and the notice row is keyed to unit
            // U1's id, looked up in the seed.
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("Safety - LUnit Notice", "Enabled", "True", "bool");
                db.Run(d => d.LunitSafetyNotices.InsertAllAsync(new List<LUnitSafetyNotice>
                {
                    new LUnitSafetyNotice { LocationUnitId = db.Lookup("LocationUnit", "U1").Value, SafetyNotice = "H2S area: wear a monitor" }
                }));
            });

            ContinueWithTourA(app, OpenTourSelection(app));

            Assert.True(app.WaitFor(() => app.TopDialog != null));
            // Describe gives title, message and visible buttons in tree order, so this pins the
            // notice dialog's exact content.
            Assert.Equal("LUnit safety notice / H2S area: wear a monitor / [Ok]", Describe(app));
            Assert.True(Tap(app, "Ok"));
            Assert.NotNull(app.WaitFor(() => app.CurrentPage?.BindingContext as ComponentListPageViewModel));
            // Reads the notice row back through the app's own mobile database; Result blocks until
            // the read completes.
            var shown = app.Invoke(() => app.Resolve<IDatabaseProvider>().GetMobileDatabase().LunitSafetyNotices.GetAsync(app.Database.Lookup("LocationUnit", "U1").Value).Result.LastDisplayed);
            // Only the date part is compared, so the time of day the notice was shown does not
            // matter.
            Assert.Equal(DateTime.Today, shown?.Date);
            // Running the same check again has to pass without a dialog, so the notice is not
            // repeated on the same day.
            Assert.True(RunCheckAgain<CyvoTro.Freedom.Controllers.BeforeNavigateToTour.LunitSafetyNoticeController>(app), "shown twice today");
        }

        /// <summary>
        /// A tour with a camera stream names today's sensitivity check (its camera serial),
        /// or says there is none (a battery change is no sensitivity check); the negative answer
        /// keeps the user on the tour selection.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CameraConfirmation_NegativeAnswer_CancelsTheTour(bool onlyBatteryChange)
        {
            // Marking every stream as a camera stream makes Tour A trigger the camera confirmation
            // dialog.
            using var app = AppHarness.StartCheckedOut(db => db.Execute("UPDATE Stream SET DetectorTypeName = 'Camera'"));
            if (onlyBatteryChange)
            {
                // Recording a battery change writes a check row, but it must not count as a
                // sensitivity check, which is why this case expects the no-check message.
                TapMenu(app, AppResources.OGICameraBetteryChange);
                Assert.True(app.WaitFor(() => app.Toasts.Contains(AppResources.BatteryChangeRecorded)));
            }
            else
            {
                // Stores a sensitivity check for today by the seeded technician, so the dialog is
                // expected to name its camera serial.
                app.Invoke(() => app.Resolve<IDatabaseProvider>().GetMobileDatabase().OgiSensitivityChecks.InsertOrUpdateAsync(
                    new OgiSensitivityCheck { Id = Guid.NewGuid(), TechId = SeedDatabase.AnnId, TechName = "Ann Lee", Timestamp = DateTime.UtcNow, CameraSerial = "SN-42" }).Wait());
            }
            var tours = OpenTourSelection(app);

            ContinueWithTourA(app, tours);

            Assert.True(app.WaitFor(() => app.TopDialog != null));
            // Each case expects a different message: the no-check text, or the recorded-check text
            // formatted with the serial.
            Assert.Contains(onlyBatteryChange ? AppResources.YouDoNotHaveSensitivityChecks : string.Format(AppResources.ASensitivityCheckForCameraHasBeenReorded, "SN-42"), Describe(app));
            // Both buttons are the negative answer, each worded for its own message.
            Assert.True(Tap(app, onlyBatteryChange ? AppResources.OopsLetMeTakeCareOfThat : AppResources.OopsWrongCameraLetMeTakeCare));
            // The tour must stop loading and the dialog must close without any navigation.
            Assert.True(app.WaitFor(() => !tours.Loading && app.TopDialog == null));
            Assert.IsType<TourSelectionPage>(app.CurrentPage);
        }

        /// <summary>NDE/CVS components in the tour bring up the background notice before the list.</summary>
        [Fact]
        public void NdeCvsBackground_TourWithNdeComponent_ShowsTheNotice()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                // The setting enables the NDE/CVS check, and flagging V-101 as having no
                // detectable emissions gives the tour one such component.
                db.AddSetting("NDE and CVS Background", "Enabled", "True", "bool");
                db.Execute("UPDATE Component SET NoDetectableEmissions_Val = 'True' WHERE Tag_Val = $t", ("$t", "V-101"));
            });

            ContinueWithTourA(app, OpenTourSelection(app));

            Assert.True(app.WaitFor(() => app.TopDialog != null));
            // The notice must show exactly its title, its message and one Confirm button.
            Assert.Equal($"{AppResources.NdeCvsBackground} / {AppResources.ThereAreNdeOrCvsComponentsInYourTour} / [{AppResources.Confirm}]", Describe(app));
            Assert.True(Tap(app, AppResources.Confirm));
            Assert.NotNull(app.WaitFor(() => app.CurrentPage?.BindingContext as ComponentListPageViewModel));
        }

        /// <summary>A DTM component brings up the quiz; the answer, score and signature are stored as today's result.</summary>
        [Fact]
        public void DtmQuiz_AnsweredAndSigned_StoresTheResult()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                // Enabling the DTM checklist and flagging V-101 as DTM makes the quiz run. The
                // single enabled question group has one true statement and no false ones.
                db.AddSetting("Safety - DTM Checklist", "Enabled", "True", "bool");
                db.Execute("UPDATE Component SET DTM_Val = 'True' WHERE Tag_Val = $t", ("$t", "V-101"));
                db.Run(d => d.DtmQuestions.InsertAllAsync(new List<DtmQuestionGroup>
                {
                    new DtmQuestionGroup { Id = Guid.NewGuid(), GroupName = "DTM", TrueStatement = "DTM parts need a permit", FalseStatements = "[]", Enabled = true }
                }));
            });

            ContinueWithTourA(app, OpenTourSelection(app));

            Assert.True(app.WaitFor(() => app.TopDialog != null));
            // Only the question text is checked; the dialog's other labels and buttons are left
            // out.
            Assert.Contains("DTM parts need a permit", Describe(app));
            // Answering False to the group's only true statement is a wrong answer, which gives
            // the 1 asked and 0 correct checked below.
            Assert.True(Tap(app, AppResources.False));
            Assert.True(Tap(app, AppResources.Sign));
            // After Sign, the dialog is expected to ask for a signature before it can be
            // completed.
            Assert.True(app.WaitFor(() => Describe(app).Contains(AppResources.PleaseSignYourName)));
            // Adds one stroke of two points to the first signature pad in the dialog, so that the
            // stored signature is not empty.
            app.Invoke(() => AppHarness.Descendants(app.TopDialogView).OfType<SignaturePad.Forms.SignaturePadView>().First().AddStroke(new[] { new Point(1, 1), new Point(20, 9) }));
            Assert.True(Tap(app, AppResources.Done));

            Assert.NotNull(app.WaitFor(() => app.CurrentPage?.BindingContext as ComponentListPageViewModel));
            // Exactly one result row must exist after a single quiz.
            var result = Assert.Single(app.Invoke(() => app.Resolve<IDatabaseProvider>().GetMobileDatabase().DtmQuestions.GetAllResultsAsync().Result));
            Assert.Equal((SeedDatabase.AnnId, 1, 0), (result.ChateauUserId, result.QuestionsAsked, result.QuestionsCorrect));
            Assert.NotEmpty(result.Signature);
            // A second run on the same day must pass silently, without asking the quiz again.
            Assert.True(RunCheckAgain<CyvoTro.Freedom.Controllers.BeforeNavigateToTour.DtmQuestionController>(app), "asked twice today");
        }

        /// <summary>With no DTM questions stored, the DTM check lets the tour open.</summary>
        [Fact]
        public void DtmQuiz_WithNoQuestions_OpensTheTour()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                // The checklist is on and V-101 is DTM, but no question groups are inserted, so
                // there is nothing to ask and the list has to open.
                db.AddSetting("Safety - DTM Checklist", "Enabled", "True", "bool");
                db.Execute("UPDATE Component SET DTM_Val = 'True' WHERE Tag_Val = $t", ("$t", "V-101"));
            });

            ContinueWithTourA(app, OpenTourSelection(app));

            Assert.NotNull(app.WaitFor(() => app.CurrentPage?.BindingContext as ComponentListPageViewModel));
        }

        /// <summary>Runs the app's before-tour check of that type again on Tour A; true when it passes without showing a dialog.</summary>
        private static bool RunCheckAgain<T>(AppHarness app)
        {
            // Picks the one registered check of type T from all before-tour checks; Single throws
            // if there are none or several. The cast back to the interface gives access to
            // PerformAction.
            var check = app.Resolve<IEnumerable<IBeforeNavigateToTourController>>().OfType<T>().Cast<IBeforeNavigateToTourController>().Single();
            var database = app.Resolve<IDatabaseProvider>().GetMobileDatabase();
            // Runs off the UI thread, as Continue does, and feeds the check Tour A's lite
            // components loaded from the app's database.
            var passed = System.Threading.Tasks.Task.Run(async () => await check.PerformAction(await database.Components.GetLiteForToursAsync(new[] { SeedDatabase.TourId })));
            // If the check does not finish within five seconds, done is false, and the
            // short-circuit below never reads Result, so the test does not block.
            var done = passed.Wait(TimeSpan.FromSeconds(5));
            // Lets any dialog the check queued reach the UI before TopDialog is inspected.
            app.WaitIdle();
            return done && passed.Result && app.TopDialog == null;
        }

        /// <summary>Opens Tour A's component list (no before-tour checks on) and waits for it to load.</summary>
        private static ComponentListPageViewModel OpenComponentList(AppHarness app)
        {
            ContinueWithTourA(app, OpenTourSelection(app));
            // Assumes no before-tour check is enabled in the seed; an enabled one would hold a
            // dialog over the list.
            var list = app.WaitFor(() => app.CurrentPage?.BindingContext as ComponentListPageViewModel);
            // Waits until at least one row is loaded. Tests that need all three rows wait for that
            // again themselves.
            Assert.True(app.WaitFor(() => list != null && !list.IsBusy && list.ViewedComponents.Count > 0));
            return list;
        }

        /// <summary>
        /// Snapshot of the visible tags in display order, read on the UI thread.
        /// </summary>
        private static string[] Shown(AppHarness app, ComponentListPageViewModel list) => app.Invoke(() => list.ViewedComponents.Select(c => c.Tag).ToArray());

        /// <summary>
        /// The status filter dialog adds monitored components to the unmonitored ones, the
        /// text filter narrows by tag.
        /// </summary>
        [Fact]
        public void ComponentList_StatusAndTextFilters_NarrowTheList()
        {
            // With its inspection reasons removed, P-200 is expected to leave the default
            // unmonitored view and come back only once monitored components are included.
            using var app = AppHarness.StartCheckedOut(db =>
                db.Execute("DELETE FROM InspectionWhy WHERE ComponentId IN (SELECT Id FROM Component WHERE Tag_Val = $t)", ("$t", "P-200")));
            var list = OpenComponentList(app);
            Assert.Equal(new[] { "V-100", "V-101" }, Shown(app, list));

            app.Invoke(() => list.ExecuteFilterCommand());
            var filter = app.WaitFor(() => app.TopDialog as FilterComponentStatusDialogViewModel);
            // The dialog opens with the unmonitored filter already on.
            Assert.True(app.Invoke(() => filter.FilterUnmonitored));
            app.Invoke(() =>
            {
                filter.FilterMonitored = true;
                filter.CloseCommand.Execute();
            });
            // Closing the dialog applies both filters, which brings the list back to three rows.
            Assert.True(app.WaitFor(() => app.TopDialog == null && list.ViewedComponents.Count == 3));
            Assert.Equal(new[] { "V-100", "V-101", "P-200" }, Shown(app, list));
            // The monitored P-200 is shown last, with status PASSED.
            Assert.Equal("PASSED", app.Invoke(() => list.ViewedComponents.Last().Status));

            app.Invoke(() => list.TextFilter = "V-101");
            // WaitFor returns null until exactly one row remains, so polling continues until the
            // text filter has been applied.
            Assert.Equal(new[] { "V-101" }, app.WaitFor(() => list.ViewedComponents.Count == 1 ? Shown(app, list) : null));
        }

        /// <summary>The list is in route sequence, or by unit and tag when Freedom/SortToursByTag is on.</summary>
        [Theory]
        [InlineData(null, new[] { "V-100", "V-101", "P-200" })]
        [InlineData("True", new[] { "P-200", "V-100", "V-101" })]
        public void ComponentList_Sort_FollowsTheSetting(string sortByTag, string[] expected)
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                // With null the setting is absent and the default route order applies. "True"
                // sorts by unit and then by tag, which puts P-200 first.
                if (sortByTag != null) db.AddSetting("Freedom", "SortToursByTag", sortByTag);
            });

            var list = OpenComponentList(app);

            // Compares the order only once all three rows are there.
            Assert.Equal(expected, app.WaitFor(() => list.ViewedComponents.Count == 3 ? Shown(app, list) : null));
        }

        /// <summary>Taps row <paramref name="index"/> of ComponentListPage's list, as the host's tap selects it; the list.</summary>
        private static CollectionView TapRow(AppHarness app, int index)
        {
            var page = app.CurrentPage;
            // The component page is expected to hold exactly one CollectionView.
            var rows = app.Invoke(() => AppHarness.Descendants(page).OfType<CollectionView>().Single());
            // Setting SelectedItem stands in for the host's tap and opens the component at that
            // index of the current view.
            app.Invoke(() => rows.SelectedItem = ((ComponentListPageViewModel)page.BindingContext).ViewedComponents[index]);
            return rows;
        }

        /// <summary>
        /// Tapping a component opens its page ("1 of 3", its last M21); Next/Previous
        /// step through the tour; a GPS fix and compass heading give distance and bearing to the component,
        /// and the heading stays current for the next one;
        /// the back key shows the tour's rows again, and a tap there opens the next component.
        /// </summary>
        [Fact]
        public void ComponentPage_NextPreviousAndDistanceToTheComponent()
        {
            // Seeds one inspection of V-100 from a year ago with a net reading of 12.35, which the
            // page shows as its last M21 reading.
            using var app = AppHarness.StartCheckedOut(db => db.Run(d => d.Inspections.InsertOrUpdateAsync(new ComponentInspection
                { Id = Guid.NewGuid(), ComponentId = SeedDatabase.ComponentIds[0], NetReading = 12.35f, SampleStartTime = DateTime.UtcNow.AddYears(-1) })));
            var list = OpenComponentList(app);

            var rows = TapRow(app, 0);
            var page = app.WaitFor(() => app.CurrentPage?.BindingContext as BasicComponentPageViewModel);
            Assert.NotNull(page);
            Assert.True(app.WaitFor(() => page.Tag == "V-100" && page.Status != null));
            // The first of three components has no previous one but has a next one.
            Assert.Equal(("1 of 3 Tags", false, true, "U1"), app.Invoke(() => (page.Status, page.HasPrevious, page.HasNext, page.LUnit)));
            // Some label must start with "M21 " and end with the seeded reading, ": 12.35".
            Assert.Contains(app.Invoke(() => AppHarness.Descendants(app.CurrentPage).OfType<Label>().ToList()), l => l.Text?.StartsWith("M21 ") == true && l.Text.EndsWith(": 12.35"));

            app.Invoke(() => page.NextCommand.Execute());
            Assert.True(app.WaitFor(() => page.Tag == "V-101"));
            Assert.Equal(("2 of 3 Tags", true, true), app.Invoke(() => (page.Status, page.HasPrevious, page.HasNext)));
            app.Invoke(() => page.PreviousCommand.Execute());
            // Previous returns to the first component, which again has no previous one.
            Assert.True(app.WaitFor(() => page.Tag == "V-100" && !page.HasPrevious));

            // 0.001 degrees of latitude south of V-100 (29.7600, -95.3600): about 111 m, due north of us.
            AndroidDevice.SetLocation(29.7590, -95.3600);
            // Facing east (90°) while the component is due north.
            AndroidDevice.SetHeading(90);
            Assert.True(app.WaitFor(() => page.HasDistance && page.HasBearing && page.BearingFromNorth != null));
            var (distance, bearing, fromNorth) = app.Invoke(() => (page.Distance, page.Bearing, page.BearingFromNorth));
            // 0.001° of latitude is about 111.2 m, so the range allows a little rounding.
            Assert.InRange(distance, 111, 111.4);
            // The bearing is taken relative to the heading: north (0°) minus a heading of 90° is
            // -90°, which is 270°.
            Assert.InRange(bearing, 269, 271);
            // The distance text uses the distance to one decimal place and the bearing from north.
            Assert.Equal(string.Format(AppResources.BearingInX, "111.2", fromNorth), app.Invoke(() => page.DistanceString));
            // A new heading is set just before moving on, so the next component must pick up the
            // current one.
            AndroidDevice.SetHeading(100);
            app.Invoke(() => page.NextCommand.Execute());
            Assert.True(app.WaitFor(() => page.Tag == "V-101" && !page.IsLoading));
            // HasBearing has to be true on the next component without any new heading event.
            Assert.True(app.Invoke(() => page.HasBearing), "the compass heading is not current for the next component");

            AndroidDevice.Back();
            // Back must return to the same list view model, with its rows visible and all three
            // loaded. This wait gets a longer limit because the list reloads.
            Assert.True(app.WaitFor(() => app.CurrentPage?.BindingContext == list && rows.IsVisible && !list.IsBusy && list.ViewedComponents.Count == 3, 20));
            TapRow(app, 1);
            Assert.True(app.WaitFor(() => app.CurrentPage?.BindingContext is BasicComponentPageViewModel next && next.Tag == "V-101", 20));
        }

        /// <summary>Taps the button once a dialog showing it is on top (dialogs of the before-tour checks come from a background task).</summary>
        private static bool Tap(AppHarness app, string text)
        {
            // Polls every 50 ms for up to ten seconds. On timeout it returns false rather than
            // throwing, so the caller's Assert reports the failure.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!app.TapDialogButton(text))
            {
                if (DateTime.UtcNow > deadline) return false;
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Walks the top dialog's element tree. Each label adds its text and each visible button
        /// adds its text in brackets, everything else is dropped, and the parts are joined with " /
        /// ", for example "Title / Message / [Ok]".
        /// </summary>
        private static string Describe(AppHarness app) => app.Invoke(() =>
            string.Join(" / ", AppHarness.Descendants(app.TopDialogView).Select(e => e is Label l ? l.Text : e is Button b && b.IsVisible ? "[" + b.Text + "]" : null).Where(t => t != null)));

        /// <summary>The sensitivity check page, filled in and saved, writes an OGISensitivityCheck row and returns home.</summary>
        [Fact]
        public void SensitivityCheck_SavedFromTheMenu_WritesTheCheck()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                // Each lookup gives one choice for its picker; the serial lookup is the one
                // checked below.
                db.AddLookup("CylinderID", "CYL-7");
                db.AddLookup("GasMixture", "Methane 95%");
                db.AddLookup("CameraMake", "FLIR");
                db.AddLookup("CameraModel", "GF320");
                db.AddLookup("CameraSerial", "SN-1");
            });

            TapMenu(app, AppResources.OGI_SensitivityCheck);
            var page = app.WaitFor(() => app.CurrentPage?.BindingContext as SensitivityCheckPageViewModel);
            Assert.NotNull(page);
            // The serial picker must list exactly the one seeded serial.
            Assert.Equal(new[] { "SN-1" }, app.Invoke(() => AppHarness.Descendants(app.CurrentPage).OfType<Picker>().Single(p => p.ItemsSource == page.CameraSerialNumbers).Items.ToArray()));
            app.Invoke(() =>
            {
                page.SelectedCylinderId = page.CylinderIds.First(c => c.Code == "CYL-7");
                page.SelectedGasMixture = page.GasMixtures.First(c => c.Code == "Methane 95%");
                page.SelectedCameraMake = page.CameraMakes.First(c => c.Code == "FLIR");
                page.SelectedCameraModel = page.CameraModels.First(c => c.Code == "GF320");
                page.SelectedCameraSerial = page.CameraSerialNumbers.First(c => c.Code == "SN-1");
                page.Temperature = 70;
                page.Pressure = 14.7;
                page.WindSpeed = 5;
                page.SelectedWindDirection = "N";
                page.SelectedCloudCover = page.CloudCoverChoices[0];
                page.SelectedMoisture = page.MoistureChoices[0];
                page.Distance = 10;
                page.CameraOn = page.LiveIRInViewfinder = page.NoErrors = page.FocusProperly = true;
                page.HighSensitivityWorks = page.EnhancedWorks = page.IRWorks = true;
                // Tagging the image brings up a dialog that has to be acknowledged with Ok before
                // saving. The test expects it to fill the image tag start and end read back below.
                page.TagImage.Execute(null);
            });
            app.WaitIdle();
            Assert.True(Tap(app, AppResources.Ok));
            // If saving is not allowed, the page's error message becomes the assertion message.
            Assert.True(app.Invoke(() => page.SaveCommand.CanExecute()), app.Invoke(() => page.ErrorMessage));
            app.Invoke(() => page.SaveCommand.Execute());

            // A successful save navigates back to HomePage.
            Assert.NotNull(app.WaitFor(() => app.CurrentPage as HomePage));
            var rows = app.Database.Query("SELECT CylinderID, CameraSerial, TechId, ImageTagStart, ImageTagEnd, FlowRate FROM OGISensitivityCheck",
                r => (Cylinder: r.GetString(0), Serial: r.GetString(1), Tech: r.GetString(2), Start: r.IsDBNull(3) ? null : r.GetValue(3), End: r.IsDBNull(4) ? null : r.GetValue(4), Flow: r.GetDouble(5)));
            var row = Assert.Single(rows);
            Assert.Equal("CYL-7", row.Cylinder);
            Assert.Equal("SN-1", row.Serial);
            // TechId is stored as text and parsed back to compare it with the seeded technician's
            // id.
            Assert.Equal(SeedDatabase.AnnId, Guid.Parse(row.Tech));
            Assert.NotNull(row.Start);
            Assert.NotNull(row.End);
            // The expected flow rate folds in the temperature of 70 and pressure of 14.7 entered
            // above, about 1.615 here, compared to six decimal places.
            Assert.Equal(22.035 * (459.67 + 70) / (14.7 * 491.67), row.Flow, 6);
            Assert.Contains(AppResources.OGISensitivityCheckSaved, app.Toasts);
        }

        /// <summary>The battery-change menu entry records a check row marked "Battery change".</summary>
        [Fact]
        public void BatteryChange_FromTheMenu_RecordsARow()
        {
            using var app = AppHarness.StartCheckedOut();

            TapMenu(app, AppResources.OGICameraBetteryChange);

            // WaitFor returns the toast list only once the battery-change toast is in it.
            Assert.Contains(AppResources.BatteryChangeRecorded, app.WaitFor(() => app.Toasts.Contains(AppResources.BatteryChangeRecorded) ? app.Toasts : null));
            // The battery-change row puts the BatteryChange resource text in TechName; it is found
            // by the technician id in text form.
            Assert.Equal(AppResources.BatteryChange, app.Database.Scalar("SELECT TechName FROM OGISensitivityCheck WHERE TechId = $t", ("$t", SeedDatabase.AnnId.ToString())));
        }
    }
}
