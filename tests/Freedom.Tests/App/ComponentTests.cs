using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using CyvoTro.Freedom.Controllers;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.NavigationParameters;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Controls;
using CyvoTro.Freedom.ViewModels.Dialog;
using CyvoTro.Freedom.Views.Controls;
using Telerik.XamarinForms.DataGrid;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>
    /// A component's context menu (deviation, leak details/images, tour path, untoured
    /// tags, field events), ComponentDetailsPage view and edit, new components.
    /// </summary>
    [Collection("Android device")]
    public sealed class ComponentTests
    {
        /// <summary>
        /// Runs the title bar's context menu item with this title on the main loop (a tap runs it
        /// on a pool thread, where a page reload such as Copy to add's races the headless layout).
        /// </summary>
        private static void TapMenu(AppHarness app, string title)
        {
            var bar = app.Resolve<TitleBarViewModel>();
            var item = app.WaitFor(() => bar.ContextMenuItems?.FirstOrDefault(i => i.Title == title));
            Assert.True(item != null, $"no menu item {title}: {string.Join(", ", app.Invoke(() => bar.ContextMenuItems?.Select(i => i.Title) ?? new string[0]))}\n{app.Log()}");
            app.Invoke(() => item.Command.Execute());
            app.WaitIdle();
        }

        /// <summary>The shown updatable dialog's package once <paramref name="ready"/> holds for it.</summary>
        private static UpdatableDialogPackage Step(AppHarness app, Func<UpdatableDialogPackage, bool> ready, string what)
        {
            var package = app.WaitFor(() => app.TopDialog is UpdatableDialogViewModel d && d.Package != null && ready(d.Package) ? d.Package : null);
            Assert.True(package != null, $"no step {what}; top {app.Invoke(() => (app.TopDialog as UpdatableDialogViewModel)?.Package?.MessageTop ?? app.TopDialog?.GetType().Name)}; alerts {string.Join("; ", app.Alerts)}\n{app.Log()}");
            return package;
        }

        /// <summary>Picks <paramref name="choice"/> in the updatable dialog's list once it is offered.</summary>
        private static void Pick(AppHarness app, string choice)
        {
            var package = Step(app, p => p.ChoiceSelectedCommand != null && p.Choices != null && p.Choices.Contains(choice), "choice " + choice);
            app.Invoke(() => package.SelectedChoice = choice);
            app.WaitIdle();
        }

        /// <summary>Presses the updatable dialog's button with this text once it is shown and enabled.</summary>
        private static void Button(AppHarness app, string text)
        {
            var package = Step(app, p => p.PositiveButtonText == text && p.IsPositiveButtonVisible && p.IsPositiveButtonEnabled
                || p.NegativeButtonText == text && p.IsNegativeButtonVisible && p.IsNegativeButtonEnabled, "button " + text);
            app.Invoke(() => (package.PositiveButtonText == text ? package.PositiveCommand : package.NegativeCommand).Execute());
            app.WaitIdle();
        }

        /// <summary>Record deviation takes the text and writes an OGIDeviation row for ann.</summary>
        [Fact]
        public void RecordDeviation_WritesTheDeviation()
        {
            using var app = AppHarness.StartCheckedOut();
            app.OpenComponent(0);

            TapMenu(app, AppResources.RecordDeviation);
            var entry = app.Next<TextEntryDialogViewModel>();
            app.Invoke(() => { entry.Text = "Camera fogged"; entry.OkCommand.Execute(); });

            Assert.True(app.WaitFor(() => app.Toasts.Contains(AppResources.DeviationRecorded)), string.Join("; ", app.Toasts) + app.Log());
            var row = Assert.Single(app.Database.Query("SELECT TechId, DeviationText FROM OGIDeviation", r => (Tech: r.GetString(0), Text: r.GetString(1))));
            Assert.Equal(SeedDatabase.AnnId, Guid.Parse(row.Tech));
            Assert.Equal("Camera fogged", row.Text);
        }
        /// <summary>A leaking component with a work order, a leak photo and a tour-path image offers all three views.</summary>
        [Fact]
        public void LeakDetailsImagesAndTourPath_ShowWhatTheDatabaseHolds()
        {
            var picture = new byte[] { 1, 2, 3, 4 };
            using var app = AppHarness.StartCheckedOut(db =>
            {
                var document = Guid.NewGuid();
                db.Run(d => d.Documents.InsertAsync(new Document { Id = document, contentBytes = picture }));
                db.Run(d => d.LeakImages.InsertAsync(new LeakImage { Id = Guid.NewGuid(), ComponentId = SeedDatabase.ComponentIds[0], InspectionId = Guid.NewGuid(), Image = new byte[] { 9 }, DateAdded = DateTime.UtcNow }));
                db.Execute("UPDATE Component SET LeakWorkOrder = 'WO-17', OGITourPathDocumentId = $d WHERE Id = $c",
                    ("$d", document.ToString()), ("$c", SeedDatabase.ComponentIds[0].ToString()));
            });
            app.OpenComponent(0);

            TapMenu(app, AppResources.LeakDetails);
            Assert.Equal($"Leak Details | {AppResources.WorkOrder}: WO-17", app.Press(AppResources.Ok));

            TapMenu(app, AppResources.LeakImages);
            var images = app.Next<LeakImageDialogViewModel>();
            Assert.Equal(new byte[] { 9 }, Assert.Single(app.Invoke(() => images.LeakImages)).Image);
            app.Invoke(() => images.CloseCommand.Execute());

            TapMenu(app, AppResources.TourPath);
            var image = app.Next<ImageDialogViewModel>();
            Assert.Equal(picture, app.Invoke(() => image.Image));
        }

        /// <summary>Search untoured tags opens SearchPage; with DatabaseGenerationPolicy "None" the item is not offered.</summary>
        [Fact]
        public void SearchUntouredTags_OpensSearchUnlessThePolicyIsNone()
        {
            using var app = AppHarness.StartCheckedOut();
            app.OpenComponent(0);

            TapMenu(app, AppResources.SearchUnTouredTags);
            Assert.NotNull(app.WaitFor(() => app.CurrentPage?.BindingContext as SearchPageViewModel));

            app.Database.AddSetting("Freedom", "DatabaseGenerationPolicy", "None");
            app.OpenComponent(1);
            var bar = app.Resolve<TitleBarViewModel>();
            Assert.Contains(AppResources.RecordDeviation, app.Invoke(() => bar.ContextMenuItems.Select(i => i.Title).ToList()));
            Assert.DoesNotContain(AppResources.SearchUnTouredTags, app.Invoke(() => bar.ContextMenuItems.Select(i => i.Title).ToList()));
        }
        /// <summary>Report safety issue (its setting on) writes the typed issue with ann and the fix.</summary>
        [Fact]
        public void ReportSafetyIssue_WritesTheIssue()
        {
            using var app = AppHarness.StartCheckedOut(db => db.AddSetting("Safety - Safety Moment", "Enabled", "True", "bool"));
            AndroidDevice.SetLocation(29.7602, -95.3602, 3);
            app.OpenComponent(0);

            TapMenu(app, AppResources.ReportSafetyIssue);
            var entry = app.Next<TextEntryDialogViewModel>();
            app.Invoke(() => { entry.Text = "Loose grating"; entry.OkCommand.Execute(); });

            var row = app.WaitFor(() => app.Database.Query("SELECT ChateauUserId, Issue, Latitude FROM ReportedSafetyIssue", r => (Tech: r.GetString(0), Issue: r.GetString(1), Lat: r.GetDouble(2))).FirstOrDefault());
            Assert.Equal(SeedDatabase.AnnId, Guid.Parse(row.Tech));
            Assert.Equal("Loose grating", row.Issue);
            Assert.Equal(29.7602, row.Lat, 4);
        }

        /// <summary>
        /// The menu items that ask one question: Did not monitor stores the chosen
        /// reason; Missing tag stores the tag after OK; neither is offered while its setting is off.
        /// </summary>
        [Fact]
        public void DidNotMonitorAndMissingTag_WriteTheirRows()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("MOC - Did Not Monitor", "Enabled", "True", "bool");
                db.AddSetting("MOC - Missing Tags", "Enabled", "False", "bool");
            });
            app.OpenComponent(0);
            Assert.DoesNotContain(AppResources.MissingTag, app.Invoke(() => app.Resolve<TitleBarViewModel>().ContextMenuItems.Select(i => i.Title).ToList()));

            TapMenu(app, AppResources.DidNotMonitor);
            var choice = app.Next<ChoiceDialogViewModel>();
            app.Invoke(() => choice.SelectedChoice = "Inaccessible");
            app.Press(AppResources.Ok);
            var reason = app.Database.Scalar("SELECT UnmonitoredReasonId FROM UnmonitoredComponent WHERE ComponentId = $c AND ReportedById = $t",
                ("$c", SeedDatabase.ComponentIds[0].ToString()), ("$t", SeedDatabase.AnnId.ToString()));
            Assert.Equal(app.Database.Lookup("UnmonitoredReasons", "Inaccessible"), Guid.Parse((string)reason));

            app.Database.Execute("UPDATE SimpleSetting SET Value = 'True' WHERE PrimaryName = 'MOC - Missing Tags'");
            app.OpenComponent(1);
            TapMenu(app, AppResources.MissingTag);
            app.Press(AppResources.Ok);
            Assert.Equal(SeedDatabase.ComponentIds[1].ToString(), app.WaitFor(() => (string)app.Database.Scalar("SELECT ComponentId FROM MissingTag")), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The short guided reports: Suspect VOC tag (location description kept,
        /// count) and Unknown component (count, reference location) write their rows.
        /// </summary>
        [Fact]
        public void SuspectTagAndUnknownComponent_WriteTheirRows()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("MOC - Suspect Tags", "Enabled", "True", "bool");
                db.AddSetting("MOC - Unknown Component", "Enabled", "True", "bool");
            });
            app.OpenComponent(0);

            TapMenu(app, AppResources.SuspectNonn + " VOC");
            app.Press(AppResources.Ok);
            Button(app, AppResources.LooksGood);
            Pick(app, "3");
            Button(app, AppResources.Ok);
            var suspect = app.WaitFor(() => app.Database.Query("SELECT ComponentId, NumberOfComponents FROM SuspectTag", r => (Guid.Parse(r.GetString(0)), r.GetString(1))).SingleOrDefault());
            Assert.Equal((SeedDatabase.ComponentIds[0], "3"), suspect);

            TapMenu(app, AppResources.UnknownComponent);
            app.Press(AppResources.Ok);
            Pick(app, ">5");
            var reference = Step(app, p => p.IsTextEntryVisible, "reference location");
            app.Invoke(() => reference.TextEntry = "Two metres north");
            Button(app, AppResources.Ok);
            var unknown = app.WaitFor(() => app.Database.Query("SELECT ReferenceComponentId, NumberOfComponents, ReferenceLocation FROM UnknownComponent", r => (Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2))).SingleOrDefault());
            Assert.Equal((SeedDatabase.ComponentIds[0], ">5", "Two metres north"), unknown);
        }

        /// <summary>ComponentDetailsPage from BasicComponentPage's Full, its property control's view model.</summary>
        private static (ComponentDetailsPageViewModel Page, ComponentDetailsControlViewModel Control) OpenDetails(AppHarness app, int index)
        {
            var basic = app.OpenComponent(index);
            app.Invoke(() => basic.FullCommand.Execute());
            var page = app.WaitFor(() => app.CurrentPage?.BindingContext is ComponentDetailsPageViewModel m && m.Component?.ComponentId == SeedDatabase.ComponentIds[index] ? m : null, 20);
            Assert.NotNull(page);
            return (page, Control(app));
        }

        /// <summary>The property control's view model of the details page on screen.</summary>
        private static ComponentDetailsControlViewModel Control(AppHarness app)
        {
            var control = app.WaitFor(() => app.CurrentPage.LogicalChildren.Count > 0
                ? AppHarness.Descendants(app.CurrentPage).OfType<ComponentDetailsControl>().FirstOrDefault()?.BindingContext as ComponentDetailsControlViewModel : null);
            Assert.NotNull(control);
            return control;
        }

        /// <summary>The row of that property on the control's tabs, with its tab (read on the main loop).</summary>
        private static (ComponentDetailsPropertyTabViewModel Tab, ComponentDetailsPropertyViewModel Row) Row(ComponentDetailsControlViewModel control, string name) =>
            control.ComponentPropertyTabs.SelectMany(t => t.Properties.Select(p => (t, p))).FirstOrDefault(x => x.p.Name == name);

        /// <summary>Taps the property's row (edit mode, the last edit done) and returns the editor it opens.</summary>
        private T Edit<T>(AppHarness app, ComponentDetailsControlViewModel control, string name) where T : class
        {
            var (tab, row) = app.WaitFor(() => !control.IsBusy ? Row(control, name) : default);
            Assert.True(row != null, $"no row {name} (or still busy)\n{app.Log()}");
            app.Invoke(() => tab.SelectedProperty = row);
            return app.Next<T>();
        }

        /// <summary>Picks the choice shown as <paramref name="choice"/> in the lookup (or yes/no) editor of that property and saves.</summary>
        private void EditLookup(AppHarness app, ComponentDetailsControlViewModel control, string name, string choice)
        {
            var edit = Edit<EditLookupPropertyDialogViewModel>(app, control, name);
            app.Invoke(() => { edit.NewValue = edit.ValueChoices.Single(c => c.DisplayValue == choice); edit.SaveCommand.Execute(); });
        }

        /// <summary>
        /// In edit mode, tapping Area opens the primitive editor; ann (approver) saves the value with a
        /// reason, and her approved suggestion replaces bob's pending one.
        /// </summary>
        [Fact]
        public void DetailsEdit_ApproverWritesTheNewValue()
        {
            using var app = AppHarness.StartCheckedOut(db => db.Run(d => d.Components.InsertOrUpdateSuggestionAsync(new ComponentPropertySuggestion
            {
                ComponentId = SeedDatabase.ComponentIds[0], SuggestionId = Guid.NewGuid(), Name = KnownProperty.Area, Type = "string",
                SuggestedValue = "North", SuggesterId = SeedDatabase.BobId, SuggestionEnteredById = SeedDatabase.BobId, SuggestedDate = DateTime.UtcNow
            })));
            var (page, control) = OpenDetails(app, 0);

            app.Invoke(() => page.EditCommand.Execute());
            Assert.True(app.WaitFor(() => control.IsEdit));
            var edit = Edit<EditPrimitivePropertyDialogViewModel>(app, control, "Area");
            app.Invoke(() =>
            {
                edit.NewValue = "South";
                edit.SelectedChangeReason = edit.ChangeReasons.Single(r => r.SysCode == "Correction");
                edit.SaveCommand.Execute();
            });

            Assert.Equal("South", app.WaitFor(() => (string)app.Database.Scalar("SELECT Area_Val FROM Component WHERE Id = $c", ("$c", SeedDatabase.ComponentIds[0].ToString())) == "South" ? "South" : null));
            Assert.True(app.WaitFor(() => app.Database.Scalar("SELECT count(*) FROM ComponentPropertySuggestion WHERE ApprovedDate IS NOT NULL") is 1L), app.Log());
            Assert.Equal(new[] { "South" }, app.Database.Query("SELECT SuggestedValue FROM ComponentPropertySuggestion", r => r.GetString(0)));
        }

        /// <summary>In the primitive editor on top, picks the first change reason and types <paramref name="text"/>, as the host's pick and type do.</summary>
        private static void EditTo(AppHarness app, string text)
        {
            var view = app.TopDialogView;
            app.Invoke(() => AppHarness.Descendants(view).OfType<Picker>().Single().SelectedIndex = 0);
            app.Invoke(() => AppHarness.Descendants(view).OfType<Entry>().Single().Text = text);
            app.WaitIdle();
        }

        /// <summary>RouteSequence's editor keeps Save off for "twelve" and turns it on for "12.5" typed next.</summary>
        [Fact]
        public void DetailsEdit_SaveFollowsTheTypedValuesCheck()
        {
            using var app = AppHarness.StartCheckedOut();
            var (page, control) = OpenDetails(app, 0);
            app.Invoke(() => page.EditCommand.Execute());
            Assert.True(app.WaitFor(() => control.IsEdit));
            Edit<EditPrimitivePropertyDialogViewModel>(app, control, KnownProperty.RouteSequence);
            EditTo(app, "twelve");
            Assert.False(app.TapDialogButton(AppResources.Save));
            EditTo(app, "12.5");
            Assert.True(app.TapDialogButton(AppResources.Save));
        }

        /// <summary>V-100's AVO tab reads Already inspected right after a Pass, Not scheduled once History deletes it.</summary>
        [Fact]
        public void AvoTabHeader_FollowsAPassAndItsDelete()
        {
            using var app = AppHarness.StartCheckedOut();
            AndroidDevice.SetLocation(29.7602, -95.3602, 3);
            OpenDetails(app, 0);
            var tabs = app.Invoke(() => AppHarness.Descendants(app.CurrentPage).OfType<RadTabView>().SelectMany(t => t.Items.Select(i => (t, i))).ToList());
            bool Shows(string why) => app.WaitFor(() => tabs.Any(x => x.i.HeaderText == $"AVO ({why})"));
            View Select(string tab) => app.Invoke(() => tabs.Where(x => x.i.HeaderText.StartsWith(tab)).Select(x => x.t.SelectedItem = x.i).Single().Content);
            void Tap(View tab, string text) => Assert.True(app.WaitFor(() => AppHarness.Descendants(tab).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisible)) is IButtonController b && app.Invoke(() => { b.SendClicked(); return true; }));

            Tap(Select("AVO"), AppResources.Pass);
            app.Choose("Routine");
            Assert.True(Shows(AppResources.AlreadyInspected), app.Log());
            var history = Select(AppResources.History);
            var grid = app.WaitFor(() => AppHarness.Descendants(history).OfType<RadDataGrid>().FirstOrDefault(g => g.ItemsSource is System.Collections.IList l && l.Count == 1));
            app.Invoke(() => grid.TapCell(((System.Collections.IList)grid.ItemsSource)[0], grid.Columns[0]));
            Tap(history, AppResources.DeleteInspection);
            Assert.True(app.TapDialogButton(AppResources.Ok));
            Assert.True(Shows(AppResources.NotScheduled), app.Log());
        }

        /// <summary>
        /// The location description editor: opened from the primitive editor it
        /// shows its code-built sections below the XAML's controls, and Done saves the description
        /// in the LocationDescription text format.
        /// </summary>
        [Fact]
        public void LocationDescriptionEditor_ShowsItsSectionsAndSavesTheDescription()
        {
            using var app = AppHarness.StartCheckedOut();
            var component = app.Invoke(() => app.Resolve<IDatabaseProvider>().GetMobileDatabase().Components.GetAsync(SeedDatabase.ComponentIds[0]).Result);
            var editor = app.Resolve<EditComponentController>();
            var edit = System.Threading.Tasks.Task.Run(() => editor.EditComponentProperty(component, KnownProperty.LocationDescription,
                EditComponentController.EditComponentPropertyDialogOptions.AllowLocationDescriptionEditor));
            var primitive = app.Next<EditPrimitivePropertyDialogViewModel>();
            Assert.True(app.Invoke(() => primitive.ShowLocationDescriptionEditorButton));
            app.Invoke(() => primitive.EditInLocEditorCommand.Execute());

            var dialog = app.Next<LocationDescriptionEditorDialogViewModel>();
            var root = (StackLayout)app.Invoke(() => ((Frame)app.TopDialogView).Content);
            var buttons = app.Invoke(() => AppHarness.Descendants(root).OfType<Button>().Select(b => b.Text).ToList());
            Assert.Equal(6 + 3, app.Invoke(() => root.Children.Count));
            Assert.Contains("Ground", buttons);
            app.Invoke(() =>
            {
                dialog.LocationDescriptionString = "REN: P-101 (10ft N)";
                dialog.SelectedChangeReason = dialog.ChangeReasons.Single(r => r.SysCode == "Correction");
            });
            app.Invoke(() => dialog.UniquifierCommand.Execute("Top"));
            Assert.True(app.TapDialogButton("Done"));

            Assert.True(edit.Wait(10000) && edit.Result.Edited, app.Log());
            var saved = (string)app.Database.Scalar("SELECT LocationDescription_Val FROM Component WHERE Id = $c", ("$c", SeedDatabase.ComponentIds[0].ToString()));
            Assert.Equal("REN: P-101 (10ft N); UNIQ: Top", saved);
        }
        /// <summary>Ids of the components that are IsNew.</summary>
        private static List<Guid> NewComponents(AppHarness app) =>
            app.Database.Query("SELECT Id FROM Component WHERE IsNew = 1", r => Guid.Parse(r.GetString(0)));

        /// <summary>
        /// The menu's Add new component from scratch (ann is an approver) asks the active
        /// why and unit, stores an active component on the "New Components" tour and opens it in
        /// edit mode on ComponentDetailsPage.
        /// </summary>
        [Fact]
        public void AddFromScratch_CreatesTheComponentOnTheNewComponentsTour()
        {
            using var app = AppHarness.StartCheckedOut();
            AndroidDevice.SetLocation(29.7605, -95.3605, 3);
            var page = AddFromScratch(app);
            var id = Assert.Single(NewComponents(app));
            Assert.Equal(id, app.Invoke(() => page.Component.ComponentId));
            Assert.True(app.Invoke(() => page.IsEdit));
            var row = app.Database.Query("SELECT LocationUnit_Val, ComponentProfile_Val, Latitude_Val FROM Component WHERE Id = $c",
                r => (Unit: Guid.Parse(r.GetString(0)), Profile: Guid.Parse(r.GetString(1)), Lat: r.GetDouble(2)), ("$c", id.ToString())).Single();
            Assert.Equal((app.Database.Lookup("LocationUnit", "U1"), app.Database.Lookup("Profile", "Act")), (row.Unit, row.Profile));
            Assert.Equal(29.7605, row.Lat, 4);
            Assert.Equal("New Components", app.Database.Scalar("SELECT t.Name FROM ComponentTourMap m JOIN Tour t ON t.Id = m.TourId WHERE m.ComponentId = $c", ("$c", id.ToString())));
            Assert.Equal(1L, app.Database.Scalar("SELECT count(*) FROM InspectionWhy WHERE ComponentId = $c", ("$c", id.ToString())));
        }

        /// <summary>
        /// The menu's Add new component from scratch (NewInstall, U1): its details page once loaded
        /// (the menu is on the page on top, which may be a modal one).
        /// </summary>
        private ComponentDetailsPageViewModel AddFromScratch(AppHarness app)
        {
            var menu = app.Invoke(() =>
            {
                var main = Xamarin.Forms.Application.Current.MainPage;
                return (MenuPageViewModel)((FlyoutPage)(main.Navigation.ModalStack.LastOrDefault() ?? main)).Flyout.BindingContext;
            });
            app.Invoke(() => menu.SelectedMenuItem = menu.MenuItems.Single(i => i.Title == AppResources.AddNewComponentFromScratch));
            app.Choose("NewInstall");
            app.Choose("U1");
            var page = app.WaitFor(() => app.CurrentPage?.BindingContext is ComponentDetailsPageViewModel m && m.Component != null && !m.IsLoading ? m : null, 20);
            Assert.True(page != null, app.Log());
            return page;
        }

        /// <summary>The back key, and the page it leads to once shown.</summary>
        private static Page Back(AppHarness app)
        {
            var from = app.CurrentPage;
            AndroidDevice.Back();
            return app.WaitFor(() => app.CurrentPage != from ? app.CurrentPage : null, 20);
        }

        /// <summary>
        /// A component added from scratch gets type, physical state, stream,
        /// location description and DTM saved and shown, and stays when left complete (back: Home);
        /// the next one, left with required values missing, is deleted with its tour map and why.
        /// </summary>
        [Fact]
        public void AddFromScratch_FillAndLeave()
        {
            using var app = AppHarness.StartCheckedOut(db => db.AddLookup("Stream", "Gas 1"));
            var page = AddFromScratch(app);
            var control = Control(app);
            var id = app.Invoke(() => page.Component.ComponentId);

            var type = Edit<EditTypePropertiesDialogViewModel>(app, control, KnownProperty.Type);
            app.Invoke(() => { type.NewType = type.AvailableTypes.Single(t => t.DisplayValue == "Valve"); type.SaveCommand.Execute(); });
            EditLookup(app, control, KnownProperty.PhysicalState, "GV");
            EditLookup(app, control, KnownProperty.Stream, "Gas 1");
            EditLookup(app, control, KnownProperty.DTM, "Yes");
            var text = Edit<EditPrimitivePropertyDialogViewModel>(app, control, KnownProperty.LocationDescription);
            app.Invoke(() => { text.NewValue = "Line 9 west flange"; text.SaveCommand.Execute(); });

            var names = new[] { KnownProperty.Type, KnownProperty.PhysicalState, KnownProperty.Stream, KnownProperty.DTM, KnownProperty.LocationDescription };
            var shown = new[] { "Valve", "GV", "Gas 1", "True", "Line 9 west flange" };
            Assert.True(app.WaitFor(() => names.Select(n => Row(control, n).Row?.Value).SequenceEqual(shown)), app.Log());
            var db = app.Database;
            var row = db.Query("SELECT Type_Val, PhysicalState_Val, Stream_Val, DTM_Val, LocationDescription_Val FROM Component WHERE Id = $c",
                r => (Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), Guid.Parse(r.GetString(2)), r.GetInt64(3), r.GetString(4)), ("$c", id.ToString())).Single();
            Assert.Equal((db.Lookup("ComponentType", "Valve").Value, db.Lookup("PhysicalState", "GV").Value, db.Lookup("Stream", "Gas 1").Value, 1L, "Line 9 west flange"), row);

            Assert.IsType<CyvoTro.Freedom.Views.HomePage>(Back(app));
            Assert.Equal(new[] { id }, NewComponents(app));

            var second = AddFromScratch(app);
            var incomplete = app.Invoke(() => second.Component.ComponentId);
            Assert.IsType<CyvoTro.Freedom.Views.HomePage>(Back(app));
            Assert.True(app.WaitFor(() => NewComponents(app).SequenceEqual(new[] { id })), app.Log());
            foreach (var table in new[] { "ComponentTourMap", "InspectionWhy" })
            {
                Assert.Equal(0L, db.Scalar($"SELECT count(*) FROM {table} WHERE ComponentId = $c", ("$c", incomplete.ToString())));
            }
        }

        /// <summary>
        /// A details page opened after another one (V-100's, left for the menu's Add new
        /// component from scratch) saves and shows an edit without an error.
        /// </summary>
        [Fact]
        public void SecondDetailsPage_SavesItsEdit()
        {
            using var app = AppHarness.StartCheckedOut();
            OpenDetails(app, 0);
            AddFromScratch(app);
            var control = Control(app);

            var type = Edit<EditTypePropertiesDialogViewModel>(app, control, KnownProperty.Type);
            app.Invoke(() => { type.NewType = type.AvailableTypes.Single(t => t.DisplayValue == "Valve"); type.SaveCommand.Execute(); });

            Assert.True(app.WaitFor(() => Row(control, KnownProperty.Type).Row?.Value == "Valve"), app.Log());
            var error = app.WaitFor(() => app.TopDialog as SimpleDialogViewModel, 2);
            Assert.True(error == null, app.Invoke(() => error?.Message) + app.Log());
        }

        /// <summary>
        /// Copy to add on V-100's details makes a new component on its tour and "New
        /// Components"; Delete new component keeps it when the answer is No and deletes it on Yes.
        /// </summary>
        [Fact]
        public void CopyToAddThenDeleteNewComponent()
        {
            using var app = AppHarness.StartCheckedOut();
            var (page, _) = OpenDetails(app, 0);

            TapMenu(app, AppResources.CopyToAdd);
            app.Choose("NewInstall");
            var copy = app.WaitFor(() => NewComponents(app).SingleOrDefault());
            Assert.NotEqual(Guid.Empty, copy);
            var tours = app.Database.Query("SELECT t.Name FROM ComponentTourMap m JOIN Tour t ON t.Id = m.TourId WHERE m.ComponentId = $c ORDER BY t.Name", r => r.GetString(0), ("$c", copy.ToString()));
            Assert.Equal(new[] { "New Components", "Tour A" }, tours);
            Assert.True(app.WaitFor(() => page.Component?.ComponentId == copy && !page.IsLoading));

            TapMenu(app, AppResources.DeleteNewCompoent);
            app.Press(AppResources.No);
            Assert.Equal(new[] { copy }, NewComponents(app));
            TapMenu(app, AppResources.DeleteNewCompoent);
            app.Press(AppResources.Yes);
            Assert.True(app.WaitFor(() => NewComponents(app).Count == 0), app.Log());
        }
        /// <summary>
        /// A guided report with suggestions: Bad route (ConfirmRen on) lets ann correct the
        /// location description and assign a REN, both saved as approved suggestions, then the route.
        /// </summary>
        [Fact]
        public void BadRoute_SavesTheCorrectionsAndTheRoute()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("MOC - Bad Routes", "Enabled", "True", "bool");
                db.AddSetting("MOC - Bad Routes", "ConfirmRen", "True", "bool");
                db.AddLookup("ChangeWhy", "Other");
                db.AddLookup("REN", "P-101");
            });
            app.OpenComponent(0);

            TapMenu(app, app.Resolve<CyvoTro.Freedom.Controllers.FieldEvents.BadRouteController>().MenuLabel);
            app.Press(AppResources.Ok);
            Button(app, AppResources.IWantToChangeIt);
            var text = Step(app, p => p.IsTextEntryVisible, "location description");
            app.Invoke(() => text.TextEntry = "Line 1 west flange");
            Button(app, AppResources.SaveChange);
            Pick(app, "2");
            Button(app, AppResources.Yes);
            Pick(app, "P-101");
            Button(app, AppResources.Ok);

            var route = app.WaitFor(() => app.Database.Query("SELECT ComponentId, NumberOfComponents FROM BadRoute", r => (Guid.Parse(r.GetString(0)), r.GetString(1))).SingleOrDefault());
            Assert.Equal((SeedDatabase.ComponentIds[0], "2"), route);
            var suggestions = app.Database.Query("SELECT Name, SuggestedValue, ApproverId FROM ComponentPropertySuggestion WHERE ComponentId = $c ORDER BY Name",
                r => (r.GetString(0), r.GetString(1), Guid.Parse(r.GetString(2))), ("$c", SeedDatabase.ComponentIds[0].ToString()));
            Assert.Equal(new[]
            {
                (KnownProperty.LocationDescription, "Line 1 west flange", SeedDatabase.AnnId),
                ("ReferenceEquipmentNumber", app.Database.Lookup("REN", "P-101").ToString(), SeedDatabase.AnnId)
            }, suggestions);
        }
        /// <summary>
        /// The step-by-step report: Open-ended line on V-100 (not double blocked, cap
        /// replaced, leaker tag hung, reported to the unit contact) stores those answers.
        /// </summary>
        [Fact]
        public void OpenEndedLine_StoresTheAnswers()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                foreach (var name in new[] { "Enabled", "AskIfDoubleBlocked", "DisplayReplaceCap", "HangLeakerTag" })
                {
                    db.AddSetting("MOC - Open Ended Line", name, "True", "bool");
                }
                db.AddSetting("MOC - Open Ended Line", "ReportTo", "Unit Contact");
                db.AddSetting("MOC - Open Ended Line", "RequireSignature", "False", "bool");
            });
            app.OpenComponent(0);

            TapMenu(app, app.Resolve<CyvoTro.Freedom.Controllers.FieldEvents.OpenEndedLineController>().MenuLabel);
            Button(app, AppResources.LooksGood);
            Button(app, AppResources.Nope);
            Pick(app, AppResources.ReplacedCapLabel);
            Button(app, AppResources.DidIt);
            Button(app, string.Format(AppResources.Notified, AppResources.TheUnitContact));

            var row = app.WaitFor(() => app.Database.Query("SELECT ComponentId, DoubleBlockedAndClosed, CapMissing, CapInstalled, ReportedTo FROM OpenEndedLine",
                r => (Guid.Parse(r.GetString(0)), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetString(4))).SingleOrDefault());
            Assert.Equal((SeedDatabase.ComponentIds[0], 0L, 1L, 1L, AppResources.TheUnitContact), row);
        }
        /// <summary>
        /// A report that describes a new component: AVO not tagged beside V-100 (AVO type,
        /// V-100 as reference, where it is, type and size) stores the untagged leak.
        /// </summary>
        [Fact]
        public void AvoNotTagged_StoresTheUntaggedLeak()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                db.AddSetting("MOC - AVO", "Enabled", "True", "bool");
                db.AddSetting("MOC - AVO", "ReportTo", "");
            });
            app.OpenComponent(0);

            TapMenu(app, AppResources.AVONotTagged);
            Pick(app, "Audible");
            Button(app, AppResources.Yes);
            Button(app, AppResources.LooksGood);
            var text = Step(app, p => p.IsTextEntryVisible, "reference location");
            app.Invoke(() => text.TextEntry = "Below the flange");
            Button(app, AppResources.Ok);
            Pick(app, "Pump");
            Pick(app, "2in");

            var row = app.WaitFor(() => app.Database.Query("SELECT ReferenceComponentId, ReferenceLocation, AvoTypeId, ComponentTypeId, ComponentSizeId FROM MocAvoNotTagged",
                r => (Guid.Parse(r.GetString(0)), r.GetString(1), Guid.Parse(r.GetString(2)), Guid.Parse(r.GetString(3)), Guid.Parse(r.GetString(4)))).SingleOrDefault());
            Assert.Equal((SeedDatabase.ComponentIds[0], "Below the flange", app.Database.Lookup("AvoType", "Audible").Value,
                app.Database.Lookup("ComponentType", "Pump").Value, app.Database.Lookup("Size", "2in").Value), row);
        }
        /// <summary>
        /// Open-ended line not tagged beside V-100 (reference, type, size, maybe VOC, not
        /// double blocked, plug missing) stores the untagged line with those answers.
        /// </summary>
        [Fact]
        public void OpenEndedLineNotTagged_StoresTheUntaggedLine()
        {
            using var app = AppHarness.StartCheckedOut(db =>
            {
                foreach (var name in new[] { "Enabled", "AskIfDoubleBlocked", "DisplayReplaceCap" })
                {
                    db.AddSetting("MOC - Open Ended Line", name, "True", "bool");
                }
                db.AddSetting("MOC - Open Ended Line", "ReportTo", "");
            });
            app.OpenComponent(0);

            TapMenu(app, AppResources.OpenEndedLineNotTagged);
            Button(app, AppResources.Yes);
            var text = Step(app, p => p.IsTextEntryVisible, "reference location");
            app.Invoke(() => text.TextEntry = "Next to the drain");
            Button(app, AppResources.Ok);
            Pick(app, "Valve");
            Pick(app, "2in");
            Button(app, AppResources.YesMightBeVOC);
            Button(app, AppResources.Nope);
            Pick(app, AppResources.PlugMissingLabel);

            var row = app.WaitFor(() => app.Database.Query("SELECT ReferenceComponentId, ReferenceLocation, ComponentTypeId, PotentialVocLine, DoubleBlockedAndClosed, PlugMissing, PlugInstalled FROM OpenEndedLineNotTagged",
                r => (Guid.Parse(r.GetString(0)), r.GetString(1), Guid.Parse(r.GetString(2)), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6))).SingleOrDefault());
            Assert.Equal((SeedDatabase.ComponentIds[0], "Next to the drain", app.Database.Lookup("ComponentType", "Valve").Value, 1L, 0L, 1L, 0L), row);
        }
    }
}
