/*
 * Exercises search, the fix-tag grid and its reconciliation dialog, Smart Flags, hang tags and
 * document tags by driving a running app through AppHarness. Each test starts a checked-out app,
 * passing an optional seed callback that writes rows through SeedDatabase first. It then sets
 * view-model properties and executes commands inside app.Invoke, polls with app.WaitFor or
 * app.WaitIdle, and asserts on pages, dialogs, toasts and rows read back from app.Database. The
 * seed helpers build the data a test needs. TapMenu, FixTags and OpenFlag do the navigation, and
 * Page and Dialog poll for the current page's binding context or the top dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Flag;
using CyvoTro.Freedom.Resources;
using CyvoTro.Freedom.ViewModels;
using CyvoTro.Freedom.ViewModels.Core;
using CyvoTro.Freedom.ViewModels.Dialog;
using CyvoTro.Freedom.ViewModels.SmartFlag;
using CyvoTro.Freedom.Views;
using Telerik.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xunit;

namespace Freedom.Tests.App
{
    /// <summary>Search by tag, the fix-tag grid and its reconciliation, smart flags, hang tags and document tags.</summary>
    [Collection("Android device")]
    public sealed class SearchFixTagFlagTests
    {
        /// <summary>
        /// Fixed id, so the tour row and every ComponentTourMap and InspectionWhy row seeded for it
        /// point at the same tour.
        /// </summary>
        private static readonly Guid FixTourId = Guid.Parse("0b1e7c52-7a44-4c1e-9f0e-2d6a8c3b5a11");
        /// <summary>
        /// Fixed id shared by SeedFlag and the later queries that filter TagSequence and Component
        /// rows by FlagId.
        /// </summary>
        private static readonly Guid FlagId = Guid.Parse("f1a90000-0000-4000-8000-000000000001");

        /// <summary>A "Fix Tour" holding V-100 and V-101, due for an AVO with why "FixTag"; the lookups reconciliation reads.</summary>
        private static void SeedFixTagTour(SeedDatabase db)
        {
            // The returned FixTag why id is reused for both InspectionWhy rows; the edit test
            // later looks it up again by code to find the logged AVO.
            var fixTag = db.AddLookup("AvoWhy", "FixTag");
            db.AddLookup("Profile", "ReA", "Reactivated");
            db.AddLookup("ReactiveWhy", "FF", "Found");
            db.Execute("INSERT INTO Tour (Id, Name, Type) VALUES ($id, 'Fix Tour', 'AVO')", ("$id", FixTourId));
            // Covers SeedDatabase.ComponentIds indexes 0 and 1 only, which the fix-tag tests then
            // expect to see as the two grid rows V-100 and V-101.
            for (var i = 0; i < 2; i++)
            {
                // Each component gets two rows: a tour mapping and an InspectionWhy row tying it
                // to the same tour with the AVO inspection type and the FixTag why.
                db.Execute("INSERT INTO ComponentTourMap (Id, TourId, ComponentId) VALUES ($id, $t, $c)", ("$id", Guid.NewGuid()), ("$t", FixTourId), ("$c", SeedDatabase.ComponentIds[i]));
                db.Execute("INSERT INTO InspectionWhy (ComponentId, TourId, InspectionTypeId, WhyId) VALUES ($c, $t, $it, $w)",
                    ("$c", SeedDatabase.ComponentIds[i]), ("$t", FixTourId), ("$it", db.Lookup("InspectionType", "AVO")), ("$w", fixTag));
            }
        }

        /// <summary>The "Flag" component property Smart Flags needs; Type, ComponentSize and Area marked as flag properties.</summary>
        private static void SeedFlagProperty(SeedDatabase db)
        {
            // Inserted through the data layer's definition table rather than raw SQL; Type "Guid"
            // with Source "Flag" is what later lets a component carry a Flag_Val.
            db.Run(d => d.ComponentPropertyDefinitions.InsertAllAsync(new List<ComponentDefinitionProperty>
            {
                new ComponentDefinitionProperty { Id = Guid.NewGuid(), Name = "Flag", Type = "Guid", Source = "Flag", Label = "Flag", Group = "General", DisplayOrder = 50 }
            }));
            // Only updates definitions the base seed already holds; the add-flag test relies on
            // Type and ComponentSize then showing up as lookup flag fields.
            db.Execute("UPDATE ComponentDefinitionProperty SET IsFlagProperty = 1 WHERE Name IN ('Type', 'ComponentSize', 'Area')");
        }

        /// <summary>Flag "1" giving every required property (streams served as a picklist too), with tags T-001..T-002 hung.</summary>
        private static void SeedFlag(SeedDatabase db)
        {
            // Builds on SeedFlagProperty, so a seeded flag also has the "Flag" property Smart
            // Flags requires.
            SeedFlagProperty(db);
            db.AddLookup("ChangeWhy", "FlagUpdate");
            // Uses SeedDatabase.StreamId so the flag's Stream value below points at a real Stream
            // picklist item.
            db.Execute("INSERT INTO LookupItem (Id, Type, SysCode, Code, Description, Rank, IsNew, IsDeleted) VALUES ($id, 'Stream', 'Gas 1', 'Gas 1', 'Process gas', 1, 0, 0)", ("$id", SeedDatabase.StreamId));
            // Resolves a definition id by name; the scalar is turned into a string before parsing,
            // so the stored value must be a Guid-formatted text.
            Guid Definition(string name) => Guid.Parse(db.Scalar("SELECT Id FROM ComponentDefinitionProperty WHERE Name = $n", ("$n", name)).ToString());
            var now = DateTime.UtcNow;
            // TotalValves is 2, matching the two tags hung below; Comment is set to an empty
            // string rather than left null.
            var flag = new Flag { Id = FlagId, SysCode = "1", Code = "1", Description = "1", FlaggerId = SeedDatabase.AnnId, DateCreated = now, TotalValves = 2, Comment = "" };
            // Four lookup properties: three values taken from existing lookups by code, and Stream
            // from the item inserted above.
            foreach (var (name, value) in new[] { ("LocationUnit", db.Lookup("LocationUnit", "U1").Value), ("Type", db.Lookup("ComponentType", "Valve").Value), ("PhysicalState", db.Lookup("PhysicalState", "GV").Value), ("Stream", SeedDatabase.StreamId) })
            {
                flag.LookupProperties.Add(new FlagLookupProperty { Id = Guid.NewGuid(), FlagId = FlagId, ComponentPropertyDefinitionId = Definition(name), Value = value, HistoricalStart = now });
            }
            // This value is what the document-tags grid is expected to show in the
            // LocationDescription column of its first row.
            flag.StringProperties.Add(new FlagStringProperty { Id = Guid.NewGuid(), FlagId = FlagId, ComponentPropertyDefinitionId = Definition("LocationDescription"), Value = "Rack 4 north", HistoricalStart = now });
            flag.BooleanProperties.Add(new FlagBooleanProperty { Id = Guid.NewGuid(), FlagId = FlagId, ComponentPropertyDefinitionId = Definition("DTM"), Value = false, HistoricalStart = now });
            // The flag is written before its TagSequence, whose FlagId refers to it; both go
            // through the Flags repository.
            db.Run(async d =>
            {
                await d.Flags.InsertOrUpdateAsync(flag);
                // T-001 through T-002 with TotalTags 2 gives the document-tags grid exactly two
                // rows.
                await d.Flags.InsertOrUpdateAsync(new TagSequence { Id = Guid.NewGuid(), FlagId = FlagId, TaggerId = SeedDatabase.AnnId, DateCreated = now, FirstTag = "T-001", LastTag = "T-002", TotalTags = 2 });
            });
        }

        /// <summary>
        /// Selects a flyout menu entry by its localized title; First throws if no item has that
        /// title, and WaitIdle lets the navigation finish.
        /// </summary>
        private static void TapMenu(AppHarness app, string title)
        {
            app.Invoke(() =>
            {
                var menu = (MenuPageViewModel)((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Flyout.BindingContext;
                menu.SelectedMenuItem = menu.MenuItems.First(m => m.Title == title);
            });
            app.WaitIdle();
        }

        /// <summary>
        /// Polls until the current page's BindingContext is a T, returning that view model.
        /// </summary>
        private static T Page<T>(AppHarness app) where T : class => app.WaitFor(() => app.CurrentPage?.BindingContext as T);

        /// <summary>
        /// Polls until the topmost dialog is a T, returning it.
        /// </summary>
        private static T Dialog<T>(AppHarness app) where T : class => app.WaitFor(() => app.TopDialog as T);

        /// <summary>TourSelectionPage: select these tours, tap Fix Tags.</summary>
        private static void FixTags(AppHarness app, params string[] tourNames)
        {
            // Goes from the home page to tour selection, then ticks every tour whose name is
            // listed; names that match no tour are skipped without error.
            var home = Page<HomePageViewModel>(app);
            app.Invoke(() => home.ToursCommand.Execute(null));
            var tours = Page<TourSelectionPageViewModel>(app);
            app.Invoke(() =>
            {
                foreach (var tour in tours.Tours.Where(t => tourNames.Contains(t.Name)))
                {
                    tour.IsSelected = true;
                }
                // Runs in the same UI-thread call as the selection, so the command sees the tours
                // already selected.
                tours.FixTagCommand.Execute();
            });
            app.WaitIdle();
        }

        /// <summary>
        /// Expects exactly one flag in the list and opens it; the wait does not end while the count
        /// differs from one.
        /// </summary>
        private static FlagDetailsPageViewModel OpenFlag(AppHarness app)
        {
            TapMenu(app, AppResources.SmartFlags);
            var list = Page<FlagListPageViewModel>(app);
            app.WaitFor(() => list.Flags?.Count == 1);
            app.Invoke(() => list.SelectedFlag = list.Flags[0]);
            return Page<FlagDetailsPageViewModel>(app);
        }

        /// <summary>
        /// "0" lists prefix then contained matches; "previously failed" keeps the failed AVO;
        /// exact matching; a scanned tag not found is searched by hand, a found one opens its details;
        /// a tapped result opens BasicComponentPage.
        /// </summary>
        [Fact]
        public void Search_FiltersScansAndOpensComponents()
        {
            // Seeds a failed (Pass 0) AVO from three days ago on ComponentIds[2], using the
            // Routine why id for WhyId, TypeId and DetectorTypeId; this is the row "previously
            // failed" keeps.
            using var app = AppHarness.StartCheckedOut(db => db.Execute(
                "INSERT INTO AVOInspection (Id, ComponentId, TechId, WhyId, TypeId, TimeStamp, Pass, DetectorTypeId, ManualEntryGps, BarcodeScanned) VALUES ($id, $c, $t, $w, $w, $ts, 0, $w, 0, 0)",
                ("$id", Guid.NewGuid()), ("$c", SeedDatabase.ComponentIds[2]), ("$t", SeedDatabase.AnnId), ("$w", db.Lookup("AvoWhy", "Routine")), ("$ts", DateTime.UtcNow.AddDays(-3))));
            var home = Page<HomePageViewModel>(app);
            app.Invoke(() => home.SearchCommand.Execute(null));
            var search = Page<SearchPageViewModel>(app);
            // The search runs debounced off the main thread: wait until the list shows what is expected.
            string[] Results(params string[] expected) => app.WaitFor(() => search.SearchResults?.Select(r => r.Name).SequenceEqual(expected) == true ? expected : null) ?? search.SearchResults?.Select(r => r.Name).ToArray();

            // "0" appears in all three tags, and the list is expected in the order P-200, V-100,
            // V-101.
            app.Invoke(() => search.SearchTerm = "0");
            Assert.Equal(new[] { "P-200", "V-100", "V-101" }, Results("P-200", "V-100", "V-101"));
            // Turning on "previously failed" leaves only P-200, the component with the seeded
            // failed AVO.
            app.Invoke(() => search.ShowPreviouslyFailed = true);
            Assert.Equal(new[] { "P-200" }, Results("P-200"));
            // With exact matching on, the lowercase "v-101" still returns V-101, so the assertion
            // requires case-insensitive matching.
            app.Invoke(() => { search.ShowPreviouslyFailed = false; search.SearchExact = true; search.SearchTerm = "v-101"; });
            Assert.Equal(new[] { "V-101" }, Results("V-101"));

            // The queued scan "*X-1*" must end up as the search term "X-1", and since no component
            // has that tag a not-found toast is raised.
            ZXing.Mobile.MobileBarcodeScanner.QueueScan("*X-1*");
            app.Invoke(() => search.BarcodeCommand.Execute());
            Assert.Equal("X-1", app.WaitFor(() => search.SearchTerm == "X-1" ? "X-1" : null));
            Assert.Contains(string.Format(AppResources.CouldNotFindComponent, "X-1"), app.Toasts);
            app.Invoke(() => search.SearchTerm = "V-100");
            Assert.Equal(new[] { "V-100" }, Results("V-100"));
            // Selecting a search result opens BasicComponentPage.
            app.Invoke(() => search.SelectedSearchResult = search.SearchResults[0]);
            Assert.NotNull(app.WaitFor(() => app.CurrentPage as BasicComponentPage));

            // A scanned tag that does match a component, P-200 here, opens ComponentDetailsPage
            // instead of only filling the search term.
            ZXing.Mobile.MobileBarcodeScanner.QueueScan("*P-200*");
            app.Invoke(() => search.BarcodeCommand.Execute());
            Assert.NotNull(app.WaitFor(() => app.CurrentPage as ComponentDetailsPage));
        }

        /// <summary>
        /// A cell edit carried to the next row, applied there, and Done stamping the row and
        /// logging a passing AVO; then Copy adds a new component below the row.
        /// </summary>
        [Fact]
        public void FixTag_EditCarryApplyDoneAndCopy()
        {
            using var app = AppHarness.StartCheckedOut(SeedFixTagTour);
            FixTags(app, "Fix Tour");
            var fix = Page<FixTagPageViewModel>(app);
            // Waits until both seeded components are loaded, then checks their order by tag.
            Assert.Equal(new[] { "V-100", "V-101" }, app.WaitFor(() => fix.Components.Count == 2 ? fix.Components.Select(c => c.Tag).ToArray() : null));

            // Finds the grid's typed column for LocationDescription, so the edit command gets a
            // real cell of row 0.
            var column = app.Invoke(() => app.CurrentPage.FindByName<RadDataGrid>("FixTagGrid").Columns.OfType<DataGridTypedColumn>().Single(c => c.PropertyName == "LocationDescription"));
            app.Invoke(() => fix.EditCellCommand.Execute(new DataGridCellInfo(fix.Components[0], column)));
            var edit = Dialog<EditPrimitivePropertyDialogViewModel>(app);
            // The first change reason is picked, and CarryToNext keeps the edit so it can be
            // applied to another row.
            app.Invoke(() => { edit.NewValue = "Line 9 west"; edit.SelectedChangeReason = edit.ChangeReasons.First(); edit.CarryToNext = true; edit.SaveCommand.Execute(); });
            Assert.True(app.WaitFor(() => fix.HasCarriedEdits));
            app.Invoke(() => { fix.SelectedRow = fix.Components[1]; fix.ApplyCarriedEditsCommand.Execute(null); });
            Assert.True(app.WaitFor(() => fix.Components[1].LocationDescription == "Line 9 west"));
            // Marking the row Done is what stamps the component and logs the AVO checked below.
            app.Invoke(() => fix.Components[1].Done = true);

            // One parameter tuple, reused by the next two queries for V-101.
            var v101 = ("$id", (object)SeedDatabase.ComponentIds[1]);
            // Polls until exactly one passing AVO with the FixTag why exists for V-101.
            Assert.Equal(1L, app.WaitFor(() => app.Database.Scalar("SELECT count(*) FROM AVOInspection WHERE ComponentId = $id AND Pass = 1 AND WhyId = $w", v101, ("$w", app.Database.Lookup("AvoWhy", "FixTag"))) as long? == 1 ? 1L : (long?)null));
            // Two rows carry the new value: the row edited directly and the row the edit was
            // carried to.
            Assert.Equal(2L, app.Database.Scalar("SELECT count(*) FROM Component WHERE LocationDescription_Val = 'Line 9 west'"));
            // FixtagDoneTech is compared with the tech's Guid in upper-case string form.
            Assert.Equal(1L, app.Database.Scalar("SELECT FixtagDone FROM Component WHERE Id = $id AND FixtagDoneTech = $t", v101, ("$t", SeedDatabase.AnnId.ToString().ToUpperInvariant())));

            // Copying row 0 and choosing NewInstall inserts a new component right below it, at
            // index 1, tagged V-100x.
            app.Invoke(() => { fix.SelectedRow = fix.Components[0]; fix.CopyCommand.Execute(null); });
            var choice = Dialog<ChoiceDialogViewModel>(app);
            app.Invoke(() => choice.SelectedChoice = "NewInstall");
            Assert.Equal("V-100x", app.WaitFor(() => fix.Components.Count == 3 ? fix.Components[1].Tag : null));
        }

        /// <summary>A copied (new) component matched to its old record: its changes move over and it is deleted.</summary>
        [Fact]
        public void FixTagReconciliation_MatchMovesTheNewRecordOntoTheOld()
        {
            using var app = AppHarness.StartCheckedOut(SeedFixTagTour);
            FixTags(app, "Fix Tour");
            var fix = Page<FixTagPageViewModel>(app);
            app.WaitFor(() => fix.Components.Count == 2);
            app.Invoke(() => { fix.SelectedRow = fix.Components[0]; fix.CopyCommand.Execute(null); });
            var choice = Dialog<ChoiceDialogViewModel>(app);
            app.Invoke(() => choice.SelectedChoice = "NewInstall");
            // Guid.Empty keeps the wait going until the copied row has appeared.
            var copyId = app.WaitFor(() => fix.Components.Count == 3 ? fix.Components[1].Component.ComponentId : Guid.Empty);

            app.Invoke(() => fix.ReconcileCommand.Execute(null));
            var reconcile = Dialog<FixTagReconciliationDialogViewModel>(app);
            // The existing list holds both seeded components and the new list only the copy.
            Assert.Equal(new[] { "V-100", "V-101" }, app.Invoke(() => reconcile.ExistingComponents.Select(c => c.Tag).ToArray()));
            Assert.Equal(new[] { "V-100x" }, app.Invoke(() => reconcile.NewComponents.Select(c => c.Tag).ToArray()));
            // Matching the copy with V-100 is followed by a choice dialog, answered with
            // Correction.
            app.Invoke(() => { reconcile.SelectedExistingComponent = reconcile.ExistingComponents[0]; reconcile.SelectedNewComponent = reconcile.NewComponents[0]; reconcile.MatchCommand.Execute(null); });
            choice = Dialog<ChoiceDialogViewModel>(app);
            app.Invoke(() => choice.SelectedChoice = "Correction");
            // After the match the copy leaves the new list and V-100 leaves the existing list,
            // leaving one on each side gone.
            Assert.True(app.WaitFor(() => reconcile.NewComponents.Count == 0 && reconcile.ExistingComponents.Count == 1));

            // The copied component's row is deleted from the database.
            Assert.Equal(0L, app.Database.Scalar("SELECT count(*) FROM Component WHERE Id = $id", ("$id", copyId)));
            // The original component now holds the copy's tag, V-100x.
            Assert.Equal("V-100x", app.Database.Scalar("SELECT Tag_Val FROM Component WHERE Id = $id", ("$id", SeedDatabase.ComponentIds[0])));
            // Done closes the dialog, and the grid is back to the two seeded rows.
            app.Invoke(() => reconcile.DoneCommand.Execute(null));
            Assert.True(app.WaitFor(() => fix.Components.Count == 2 && app.TopDialog == null));
        }

        /// <summary>
        /// Add flag numbers it 1, a picked type and a size typed in (added to the picklist) are saved as Flag rows;
        /// the required yes/no DTM and a required whole number must be given first.
        /// </summary>
        [Fact]
        public void SmartFlags_AddFlagWithANewPicklistEntry()
        {
            // This seed adds no flags, so the list starts empty; DTM becomes a flag property and
            // LeakCount is a required whole-number flag property.
            using var app = AppHarness.StartCheckedOut(db =>
            {
                SeedFlagProperty(db);
                db.Execute("UPDATE ComponentDefinitionProperty SET IsFlagProperty = 1 WHERE Name = 'DTM'");
                db.Run(d => d.ComponentPropertyDefinitions.InsertAllAsync(new List<ComponentDefinitionProperty>
                {
                    new ComponentDefinitionProperty { Id = Guid.NewGuid(), Name = "LeakCount", Type = "int", Label = "Leak count", Group = "General", DisplayOrder = 51, IsRequired = true, IsFlagProperty = true }
                }));
            });
            TapMenu(app, AppResources.SmartFlags);
            var list = Page<FlagListPageViewModel>(app);
            // Waits for the list to finish loading before adding.
            app.WaitFor(() => !list.Loading);
            app.Invoke(() => list.AddFlagCommand.Execute());
            var add = Page<AddEditFlagPageViewModel>(app);
            // Finds a lookup field by definition name; Single throws if none or several match.
            FlagLookupPropertyViewModel Field(string name) => app.Invoke(() => add.FlagProperties.OfType<FlagLookupPropertyViewModel>().Single(p => p.Property.Name == name));

            // Selecting a field opens its edit dialog, where Valve is picked from the choices.
            app.Invoke(() => add.SelectedFlagProperty = Field("Type"));
            var pick = Dialog<SmartFlagPropertyEditDialogViewModel>(app);
            app.Invoke(() => pick.SelectedChoice = "Valve");
            var size = Field("ComponentSize");
            app.Invoke(() => add.SelectedFlagProperty = size);
            pick = Dialog<SmartFlagPropertyEditDialogViewModel>(app);
            // "3in" is typed rather than picked, so the app asks whether to add it to the
            // picklist; answering Yes adds it and sets the size.
            app.Invoke(() => { pick.TextEntry = "3in"; pick.OkCommand.Execute(); });
            Assert.NotNull(Dialog<SimpleDialogViewModel>(app));
            Assert.True(app.TapDialogButton(AppResources.Yes));
            Assert.True(app.WaitFor(() => size.Value?.Code == "3in"));
            // The first save is refused with RequiredDataMissing, because DTM is still unset.
            app.Invoke(() => add.SaveCommand.Execute());
            Assert.Equal(AppResources.RequiredDataMissing, Dialog<SimpleDialogViewModel>(app)?.Title);
            Assert.True(app.TapDialogButton("Ok"));
            app.Invoke(() => add.SelectedFlagProperty = Field("DTM"));
            pick = Dialog<SmartFlagPropertyEditDialogViewModel>(app);
            // DTM is given the localized "No" answer as its choice.
            app.Invoke(() => pick.SelectedChoice = AppResources.No);
            Assert.True(app.WaitFor(() => Field("DTM").Value?.Code == AppResources.No));
            app.Invoke(() => add.SaveCommand.Execute());
            // The second save is refused with a message naming the still-missing Leak count field.
            Assert.Equal("Leak count", Dialog<SimpleDialogViewModel>(app)?.Message);
            Assert.True(app.TapDialogButton("Ok"));
            // LeakCount is the only int? flag field, so Single finds it.
            app.Invoke(() => add.FlagProperties.OfType<FlagPropertyViewModel<int?>>().Single().Value = 3);
            app.Invoke(() => add.SaveCommand.Execute());

            // A successful save returns to the same list view model, which then shows one flag.
            Assert.True(app.WaitFor(() => app.CurrentPage?.BindingContext == list && list.Flags?.Count == 1));
            // The first flag added is numbered "1".
            Assert.Equal("1", app.Database.Scalar("SELECT SysCode FROM Flag WHERE FlaggerId = $t", ("$t", SeedDatabase.AnnId)));
            var size3 = app.Database.Lookup("Size", "3in");
            Assert.NotNull(size3);
            // The two lookup rows are the Valve type and the newly added 3in size.
            Assert.Equal(2L, app.Database.Scalar("SELECT count(*) FROM FlagLookupProperty WHERE Value IN ($v, $s)", ("$v", app.Database.Lookup("ComponentType", "Valve")), ("$s", size3)));
        }

        /// <summary>Hang tags on a flag: the dialog counts T-003..T-007 and saves a TagSequence for ann.</summary>
        [Fact]
        public void HangTags_AddsATagSequence()
        {
            using var app = AppHarness.StartCheckedOut(SeedFlag);
            var details = OpenFlag(app);
            app.Invoke(() => details.AddTagSequenceCommand.Execute());
            var sequence = Dialog<TagSequenceDialogViewModel>(app);
            app.Invoke(() => { sequence.FirstTag = "T-003"; sequence.LastTag = "T-007"; });
            // T-003 through T-007 counts both ends: 7 − 3 + 1 = 5.
            Assert.Equal(5, app.Invoke(() => sequence.TotalTags));
            app.Invoke(() => sequence.SaveCommand.Execute());
            // Polls until the saved sequence row exists for the flag and for ann.
            Assert.Equal(5L, app.WaitFor(() => app.Database.Scalar("SELECT TotalTags FROM TagSequence WHERE FlagId = $f AND FirstTag = 'T-003' AND LastTag = 'T-007' AND TaggerId = $t",
                ("$f", FlagId), ("$t", SeedDatabase.AnnId))));
        }

        /// <summary>
        /// The grid lists the flag's hung tags filled from its properties; T-002 re-tags V-100;
        /// both rows made ready and generated: T-001 a new component on the flag, V-100 suggestions.
        /// </summary>
        [Fact]
        public void DocumentTags_GenerateCreatesComponentsAndRetagSuggestions()
        {
            using var app = AppHarness.StartCheckedOut(SeedFlag);
            var details = OpenFlag(app);
            app.Invoke(() => details.BuildTagsCommand.Execute());
            var document = Page<DocumentTagsPageViewModel>(app);
            // Copies the rows once the table holds the two hung tags, T-001 and T-002.
            var rows = app.WaitFor(() => document.TagTable?.Rows.Count == 2 ? document.TagTable.Rows.Select(r => r).ToList() : null);
            Assert.Equal(new object[] { "T-001", "T-002" }, app.Invoke(() => rows.Select(r => r[document.TagLabel]).ToArray()));
            // The first row's location comes from the flag's LocationDescription string property.
            Assert.Equal("Rack 4 north", app.Invoke(() => rows[0][document.LocationDescriptionLabel]));

            // Giving row T-002 the old tag V-100 asks for confirmation; answering Yes makes that
            // row a re-tag of V-100.
            app.Invoke(() => document.EditField(rows[1].Expando, document.OldTagLabel));
            var oldTag = Dialog<SmartFlagPropertyEditDialogViewModel>(app);
            app.Invoke(() => oldTag.SelectedChoice = "V-100");
            Assert.NotNull(Dialog<SimpleDialogViewModel>(app));
            Assert.True(app.TapDialogButton(AppResources.Yes));
            // Each EditField call on the Ready column marks that row ready, and TotalReady must
            // reach 2.
            foreach (var row in rows)
            {
                app.Invoke(() => document.EditField(row.Expando, document.ReadyLabel));
            }
            Assert.True(app.WaitFor(() => document.TotalReady == 2));
            app.Invoke(() => document.GenerateTagsCommand.Execute());
            // The confirmation is formatted with 1 new component and 1 re-tag.
            Assert.Equal(string.Format(AppResources.AreYouSureYouWantToSaveNewCompsAndRetag, 1, 1), Dialog<SimpleDialogViewModel>(app).Message);
            Assert.True(app.TapDialogButton(AppResources.Ok));

            // T-001 becomes a component carrying the flag and mapped to the "New Components" tour.
            Assert.Equal(1L, app.WaitFor(() => app.Database.Scalar("SELECT count(*) FROM Component c JOIN ComponentTourMap m ON m.ComponentId = c.Id JOIN Tour t ON t.Id = m.TourId WHERE c.Tag_Val = 'T-001' AND c.Flag_Val = $f AND t.Name = 'New Components'", ("$f", FlagId)) as long? == 1 ? 1L : (long?)null));
            // V-100 (ComponentIds[0]) is not re-tagged directly; a Tag suggestion of T-002 is
            // stored for it.
            Assert.Equal("T-002", app.Database.Scalar("SELECT SuggestedValue FROM ComponentPropertySuggestion WHERE ComponentId = $c AND Name = 'Tag'", ("$c", SeedDatabase.ComponentIds[0])));
            // Exactly one DocumentTag_*.zip file is written anywhere under the app's data
            // directory.
            Assert.Single(System.IO.Directory.GetFiles(app.DataDirectory, "DocumentTag_*.zip", System.IO.SearchOption.AllDirectories));
            // The run ends with a message starting with TagsSavedE, which is then dismissed.
            Assert.True(app.WaitFor(() => (app.TopDialog as SimpleDialogViewModel)?.Message?.StartsWith(AppResources.TagsSavedE) == true));
            Assert.True(app.TapDialogButton(AppResources.Ok));
        }

        /// <summary>Fix Tags refuses a tour that is not a fix-tag tour; Smart Flags refuses without a "Flag" component property.</summary>
        [Fact]
        public void Gates_RefuseNonFixTagToursAndMissingFlagProperty()
        {
            // No seed callback, so no tour has FixTag whys and no "Flag" component property
            // exists.
            using var app = AppHarness.StartCheckedOut();
            FixTags(app, "Tour A");
            var refusal = Dialog<SimpleDialogViewModel>(app);
            Assert.Equal(AppResources.NotAFixTagTour, refusal?.Title);
            Assert.True(app.TapDialogButton(AppResources.Ok));
            // After the refusal the app stays on the tour selection page.
            Assert.IsType<TourSelectionPage>(app.CurrentPage);

            TapMenu(app, AppResources.SmartFlags);
            // Opening Smart Flags without the "Flag" property shows a refusal message instead of
            // the flag list.
            Assert.Equal(AppResources.FlagMustBeAFreedomComponent, Dialog<SimpleDialogViewModel>(app)?.Message);
            Assert.True(app.TapDialogButton(AppResources.Ok));
        }
    }
}
