/*
 * Drives MobileDatabase and its accessors against a real SQLite file. The tests cover schema
 * creation, a Component table whose columns grow with the property definitions, full and lite
 * reads of a component with its inspections, edit tracking, and the clean-up run before sync up.
 * Setup must go in order: store the definitions, call CreateAllTablesAsync, which builds the
 * Component columns from them, then seed the lookups. Db is fetched from the folder on every use,
 * and some reads go through a new MobileDatabase on MobileConnection, so the values checked come
 * from the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using Xunit;

namespace Freedom.Tests.Data
{
    /// <summary>
    /// The mobile database on a real SQLite file, through the accessors the app calls.
    /// </summary>
    public sealed class MobileDatabaseTests : IDisposable
    {
        /// <summary>
        /// Static, so all tests share one tech Id; it only has to match between an inspection and
        /// its read-back.
        /// </summary>
        private static readonly Guid TechId = Guid.NewGuid();
        private readonly TempFolder _folder = new TempFolder();
        /// <summary>
        /// Lookups seeded by CreateSchemaAsync. isNew false marks them as reference rows, which the
        /// sync-up clean-up removes.
        /// </summary>
        private readonly LookupItem _unit = Lookup("LocationUnit", "U1", false);
        private readonly LookupItem _avoType = Lookup("InspectionType", "AVO", false);
        private readonly LookupItem _m21Type = Lookup("InspectionType", "M21", false);

        private MobileDatabase Db => _folder.GetMobileDatabase();

        public void Dispose() => _folder.Dispose();

        [Fact]
        public async Task CreateAllTables_MakesTheWholeSchema_AndIsHarmlessTwice()
        {
            await Db.CreateAllTablesAsync();
            // The second call runs on an existing schema and must neither throw nor duplicate
            // tables.
            await Db.CreateAllTablesAsync();

            foreach (var table in new[] { "Component", "ComponentDefinitionProperty", "ComponentPropertySuggestion", "AVOInspection", "ComponentInspection", "InspectionWhy", "LookupItem", "Analyzer", "Flag", "TagSequence", "Tour", "ComponentTourMap", "SimpleSetting", "TrackingData" })
            {
                // Each table must appear exactly once in sqlite_master.
                Assert.Equal(1L, _folder.Scalar($"select count(*) from sqlite_master where type = 'table' and name = '{table}'"));
            }
            // The older row-per-property layout is not created, so the current accessor stays in use.
            Assert.Equal(0L, _folder.Scalar("select count(*) from sqlite_master where type = 'table' and name = 'ComponentProperty'"));
        }

        [Fact]
        public async Task ComponentTable_HasTwoColumnsPerDefinition_AddedWhenDefinitionsGrow()
        {
            await Db.ComponentPropertyDefinitions.CreateTablesAsync();
            // Definitions must exist before CreateAllTablesAsync, because that call reads them to
            // choose the Component columns.
            await Db.ComponentPropertyDefinitions.InsertAllAsync(new List<ComponentDefinitionProperty> { Definition("Tag", "string"), Definition("LocationUnit", "Guid") });
            await Db.CreateAllTablesAsync();
            // Each definition adds a _Val column for the current value and an _OVal column for the
            // original one. A string maps to nvarchar and a Guid to varchar(36).
            var columns = ComponentColumns();
            Assert.Equal("nvarchar", columns["Tag_Val"]);
            Assert.Equal("nvarchar", columns["Tag_OVal"]);
            Assert.Equal("varchar(36)", columns["LocationUnit_Val"]);
            Assert.True(columns.ContainsKey("RouteSequence_Val"), "required properties get columns without a definition");

            // New definitions followed by another CreateAllTablesAsync must add columns to the
            // existing table and keep the old ones. Both int and bool map to an integer column,
            // and a name with a space such as Leak Count is kept as it is.
            await Db.ComponentPropertyDefinitions.InsertAllAsync(new List<ComponentDefinitionProperty> { Definition("Leak Count", "int"), Definition("Repaired", "bool") });
            await Db.CreateAllTablesAsync();
            columns = ComponentColumns();
            Assert.Equal("integer", columns["Leak Count_Val"], ignoreCase: true);
            Assert.Equal("integer", columns["Repaired_OVal"], ignoreCase: true);
            Assert.Equal("nvarchar", columns["Tag_Val"]);
        }

        [Fact]
        public async Task Component_WithAvoAndM21Inspections_ReadsBackWhole()
        {
            await CreateSchemaAsync();
            // isNew is true so the read-back IsNew flag can be checked.
            var component = await SaveComponentAsync("T-100", isNew: true);
            var why = Guid.NewGuid();
            // One open reason per inspection type; the M21 reason's WhyId is the one the M21
            // inspection below records in M21Why.
            await Db.InspectionWhys.InsertAllAsync(new[]
            {
                new InspectionWhy { ComponentId = component.ComponentId, TourId = Guid.NewGuid(), InspectionTypeId = _m21Type.Id, WhyId = why },
                new InspectionWhy { ComponentId = component.ComponentId, TourId = Guid.NewGuid(), InspectionTypeId = _avoType.Id, WhyId = Guid.NewGuid() },
            });
            var avo = new AVOInspection { Id = Guid.NewGuid(), ComponentId = component.ComponentId, TechId = TechId, TimeStamp = new DateTime(2026, 3, 1, 8, 0, 0), Pass = false, Latitude = 29.5, Longitude = -95.25 };
            var m21 = new ComponentInspection
            {
                Id = Guid.NewGuid(), ComponentId = component.ComponentId, InspectorIdString = TechId.ToString(), IsLeak = false, MaxReading = 12.5f,
                UtcDateTime = new DateTime(2026, 3, 1, 9, 0, 0), SampleStartTime = new DateTime(2026, 3, 1, 8, 59, 0), M21Why = why, Instrument = "PHX-7",
            };
            // Both kinds of inspection go through the same InsertOrUpdateAsync and come back in
            // separate collections on the component.
            await Db.Inspections.InsertOrUpdateAsync(avo);
            await Db.Inspections.InsertOrUpdateAsync(m21);

            // A fresh MobileDatabase on the same connection, so the component is read from the
            // file and not reused from an earlier object.
            var read = await new MobileDatabase(_folder.MobileConnection).Components.GetAsync(component.ComponentId);

            Assert.Equal("T-100", read.Tag);
            Assert.True(read.IsNew);
            Assert.Equal(_unit.Id, read.GetGuidProperty("LocationUnit"));
            // Latitude is a decimal, so 29.76m must survive the SQLite round trip exactly.
            Assert.Equal(29.76m, read.Latitude);
            var readAvo = Assert.Single(read.AVOInspections);
            Assert.False(readAvo.Pass);
            Assert.Equal(-95.25, readAvo.Longitude);
            var readM21 = Assert.Single(read.ComponentInspections);
            Assert.Equal(12.5f, readM21.MaxReading);
            Assert.Equal(TechId, readM21.InspectorId);
            // LastM21Inspection must be the same object as the single ComponentInspections entry,
            // not a copy.
            Assert.Same(readM21, read.LastM21Inspection);
            // The M21 after the failed AVO passed, and the AVO reason is still open.
            Assert.False(read.IsLeaking);
            // Only the AVO reason remains: the M21 reason was answered by the M21 inspection that
            // names its WhyId.
            Assert.Equal(_avoType.Id, Assert.Single(read.InspectionWhys).InspectionTypeId);
            Assert.False(read.IsMonitored);

            // The lite header resolves the unit Guid to its lookup code and carries pass flags for
            // the latest AVO and M21 inspections.
            var header = Assert.Single(Db.Components.GetAllLite());
            Assert.Equal("T-100", header.Tag);
            Assert.Equal("U1", header.LocationUnit.Code);
            Assert.False(header.LastAvoPassed);
            Assert.True(header.LastM21Passed);
            Assert.False(header.IsLeaking);
        }

        [Fact]
        public async Task Component_EditedValues_ShowAsEditedAfterSave()
        {
            await CreateSchemaAsync();
            var component = await SaveComponentAsync("T-200", isNew: false);
            // SaveComponentAsync copies Value to OriginalValue, so a freshly saved component does
            // not count as edited.
            Assert.False(component.IsEdited);

            // Once the tag is changed, the old value T-200 stays as OriginalValue, which makes
            // IsEdited true after saving and reloading.
            component.EditProperty("Tag", "T-201");
            await Db.Components.InsertOrUpdateAsync(component);

            var read = await Db.Components.GetAsync(component.ComponentId);
            Assert.True(read.IsEdited);
            Assert.False(read.IsNew);
            // The lower-case key finds the Tag property, so lookups on the property dictionary
            // ignore case.
            Assert.Equal("T-200", read.ComponentProperties["tag"].OriginalValue);
            // A component that is edited but not new is still listed for sync up.
            Assert.Contains(component.ComponentId, await Db.Components.GetNewAndModifiedIdsAsync());
        }

        [Fact]
        public async Task CleanupForSyncUp_KeepsFieldData_DropsReferenceRows()
        {
            await CreateSchemaAsync();
            // A lookup with IsNew set was made on the device and must survive the clean-up.
            var local = Lookup("Size", "Local", true);
            await Db.Lookups.InsertAllAsync(new List<LookupItem> { local });
            var reference = await SaveComponentAsync("REF-1", isNew: false);
            var added = await SaveComponentAsync("NEW-1", isNew: true);
            await Db.Tours.InsertAllAsync(new[] { new Tour { Id = Guid.NewGuid(), Name = "Tour A", Type = "M21" } });
            await Db.SimpleSettings.InsertOrUpdateAsync(new SimpleSetting { Id = Guid.NewGuid(), PrimaryName = "Freedom", SecondaryName = "M21FailSafe", Value = "True", Type = "bool" });
            await Db.Analyzers.InsertOrUpdateAsync(new Analyzer { Id = Guid.NewGuid(), SerialNumber = "UNUSED" });
            await Db.Analyzers.InsertOrUpdateAsync(new Analyzer { Id = Guid.NewGuid(), SerialNumber = "USED" });
            // Four analyzers: one unused, one named by an inspection's Instrument, one with a
            // calibration log and one new on the device; the clean-up keeps all except the unused
            // one.
            await Db.Analyzers.InsertOrUpdateAsync(new Analyzer { Id = Guid.NewGuid(), SerialNumber = "LOGGED", CalibrationLog = new byte[] { 1 } });
            await Db.Analyzers.InsertOrUpdateAsync(new Analyzer { Id = Guid.NewGuid(), SerialNumber = "MINE", IsNew = true });
            await Db.Inspections.InsertOrUpdateAsync(new ComponentInspection { Id = Guid.NewGuid(), ComponentId = reference.ComponentId, Instrument = "USED", UtcDateTime = DateTime.UtcNow });
            await Db.Inspections.InsertOrUpdateAsync(new AVOInspection { Id = Guid.NewGuid(), ComponentId = reference.ComponentId, TimeStamp = DateTime.UtcNow, Pass = true });

            // Run twice to show the clean-up can repeat on an already cleaned database.
            await Db.CleanupDatabaseForSyncUp();
            await Db.CleanupDatabaseForSyncUp();

            Assert.Equal(new[] { local.Id }, (await new MobileDatabase(_folder.MobileConnection).Lookups.GetAllAsync()).Select(l => l.Id));
            // The reference component is deleted even though it has inspections; only the new
            // component is left.
            Assert.Equal(new[] { added.ComponentId }, await Db.Components.GetNewIdsAsync());
            Assert.Equal(1L, _folder.Scalar("select count(*) from Component"));
            // Tours and settings are reference data and are emptied.
            Assert.Equal(0L, _folder.Scalar("select count(*) from Tour"));
            Assert.Equal(0L, _folder.Scalar("select count(*) from SimpleSetting"));
            Assert.Equal(new[] { "LOGGED", "MINE", "USED" }, Db.Analyzers.GetAll().Select(a => a.SerialNumber).OrderBy(s => s));
            // Inspections are field data and stay, even though their component was removed.
            Assert.Single(await Db.Inspections.GetAllM21InspectionsAsync());
            Assert.Single(await Db.Inspections.GetAllAvoInspectionsAsync());
        }

        [Fact]
        public async Task CleanupForSyncUp_KeepsAnEditedComponent()
        {
            await CreateSchemaAsync();
            // The component is not new but has been edited, so the clean-up must keep it together
            // with its edited value.
            var edited = await SaveComponentAsync("T-300", isNew: false);
            edited.EditProperty("Tag", "T-301");
            await Db.Components.InsertOrUpdateAsync(edited);

            await Db.CleanupDatabaseForSyncUp();

            Assert.Equal("T-301", (await Db.Components.GetAsync(edited.ComponentId)).ComponentProperties["tag"].Value);
        }

        private async Task CreateSchemaAsync()
        {
            // The order matters: definitions first, then the schema built from them, then the
            // lookups that components point to.
            await Db.ComponentPropertyDefinitions.CreateTablesAsync();
            await Db.ComponentPropertyDefinitions.InsertAllAsync(new List<ComponentDefinitionProperty>
            {
                Definition("Tag", "string"), Definition("LocationUnit", "Guid"), Definition("Type", "Guid"),
            });
            await Db.CreateAllTablesAsync();
            await Db.Lookups.InsertAllAsync(new List<LookupItem> { _unit, _avoType, _m21Type });
        }

        /// <summary>
        /// A component made as the app makes one, its values given as the original ones.
        /// </summary>
        private async Task<Component> SaveComponentAsync(string tag, bool isNew)
        {
            // The component is built the way the app builds one, so the property dictionary
            // already has Tag and LocationUnit entries to fill.
            var component = new ComponentFactory(_folder).CreateNewComponent(TechId);
            component.ComponentProperties["Tag"].Value = tag;
            component.ComponentProperties["LocationUnit"].Value = _unit.Id.ToString();
            component.Latitude = 29.76m;
            component.IsNew = isNew;
            foreach (var property in component.ComponentProperties.Values)
            {
                // Copying every Value into OriginalValue makes the saved component start unedited.
                property.OriginalValue = property.Value;
            }
            await Db.Components.InsertOrUpdateAsync(component);
            return component;
        }

        private Dictionary<string, string> ComponentColumns()
        {
            using var command = _folder.MobileConnection.CreateCommand();
            command.CommandText = "PRAGMA table_info(Component);";
            using var reader = command.ExecuteReader();
            var columns = new Dictionary<string, string>();
            while (reader.Read())
            {
                columns[reader.GetString(1)] = reader.GetString(2);
            }
            return columns;
        }

        private static ComponentDefinitionProperty Definition(string name, string type) =>
            new ComponentDefinitionProperty { Id = Guid.NewGuid(), Name = name, Type = type, Label = name, Source = name, Group = "General" };

        private static LookupItem Lookup(string type, string code, bool isNew) =>
            new LookupItem { Id = Guid.NewGuid(), Type = type, SysCode = code, Code = code, Description = code, IsNew = isNew };
    }
}
