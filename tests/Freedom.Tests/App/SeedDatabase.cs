/*
 * Builds a SQLite file shaped like a mobile database from the back office: the schema is created
 * by the app's own data layer and filled through its accessors, so tests start from what the app
 * itself would write. Create first writes the component property definitions, then reopens the
 * data layer to build the remaining tables, the lookups, a tour, its three components and their
 * due reasons. Tests and seed callbacks then add rows with AddLookup, AddSetting, Execute or Run,
 * and check results with Scalar, Lookup and Query. SeedServerFolder puts the same file, next to a
 * technicians list, in the folder layout the stub server reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Core;
using CyvoTro.Freedom.Data.Models;
using Microsoft.Data.Sqlite;
using Stream = CyvoTro.Freedom.Data.Models.Stream;

namespace Freedom.Tests.App
{
    /// <summary>
    /// A mobile database file as the back office serves it: the app's own tables (created by the
    /// data layer), filled through the app's accessors with a small plant: technician ann, one
    /// tour "Tour A" with three due components in unit "U1" (V-100, V-101: M21 Annual; P-200: AVO Routine), a stream, the lookups the pickers
    /// read and the inspection defaults. Also gives parameterized SQL on the file for asserts.
    /// </summary>
    public sealed class SeedDatabase
    {
        /// <summary>
        /// Also the file name under "databases" that SeedServerFolder writes.
        /// </summary>
        public const string DatabaseName = "Plant1";
        public const string UserName = "ann";
        public const string Password = "pw1";
        /// <summary>
        /// The only technician inserted into the database; BobId appears just in the server's
        /// technicians list.
        /// </summary>
        public static readonly Guid AnnId = Guid.Parse("5d3c8a4e-1f6b-4a52-9a1e-0c7d2b9e4f01");
        public static readonly Guid BobId = Guid.Parse("7a1f2c3d-4e5b-4c6d-8e7f-9a0b1c2d3e02");
        public static readonly Guid TourId = Guid.Parse("0b1e7c52-7a44-4c1e-9f0e-2d6a8c3b5a10");
        public static readonly Guid StreamId = Guid.Parse("1c2d3e4f-5a6b-4c7d-8e9f-a0b1c2d3e4f5");
        /// <summary>
        /// Index order matches Tags: 0 is V-100, 1 is V-101, 2 is P-200; the fix-tag and flag tests
        /// depend on this order.
        /// </summary>
        public static readonly Guid[] ComponentIds =
        {
            Guid.Parse("c0000000-0000-4000-8000-000000000001"),
            Guid.Parse("c0000000-0000-4000-8000-000000000002"),
            Guid.Parse("c0000000-0000-4000-8000-000000000003")
        };
        public static readonly string[] Tags = { "V-100", "V-101", "P-200" };

        public SeedDatabase(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>Runs <paramref name="work"/> on the app's own data layer opened on this file.</summary>
        public void Run(Func<MobileDatabase, Task> work)
        {
            using var connection = new MobileDatabaseConnection(Path);
            // Blocks on the task so seeding finishes before the caller goes on, and the connection
            // is disposed only after the work has completed.
            work(new MobileDatabase(connection)).GetAwaiter().GetResult();
        }

        public int Execute(string sql, params (string Name, object Value)[] args)
        {
            // Each call opens and disposes its own connection, so nothing holds the file between
            // statements while the app is running.
            using var connection = Open();
            using var command = Command(connection, sql, args);
            return command.ExecuteNonQuery();
        }

        public object Scalar(string sql, params (string Name, object Value)[] args)
        {
            using var connection = Open();
            using var command = Command(connection, sql, args);
            var value = command.ExecuteScalar();
            // DBNull becomes null so callers can test for a missing value with == null, as Lookup
            // does.
            return value is DBNull ? null : value;
        }

        public List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] args)
        {
            using var connection = Open();
            using var command = Command(connection, sql, args);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                rows.Add(read(reader));
            }
            return rows;
        }

        /// <summary>Id of the LookupItem of that type and code (null if none).</summary>
        public Guid? Lookup(string type, string sysCode)
        {
            var id = Scalar("SELECT Id FROM LookupItem WHERE Type = $t AND SysCode = $c", ("$t", type), ("$c", sysCode));
            // The Id is parsed from its text form, so it works whether the column comes back as
            // text or as another value.
            return id == null ? (Guid?)null : Guid.Parse(id.ToString());
        }

        public Guid AddLookup(string type, string sysCode, string description = null, Guid? parentId = null)
        {
            // Rank is always 1 here, unlike in Create, where it counts up within each type; Code
            // repeats SysCode and Description falls back to it.
            var item = new LookupItem { Id = Guid.NewGuid(), Type = type, SysCode = sysCode, Code = sysCode, Description = description ?? sysCode, Rank = 1, ParentId = parentId };
            Run(db => db.Lookups.InsertAllAsync(new List<LookupItem> { item }));
            return item.Id;
        }

        /// <summary>A SimpleSetting row, e.g. ("Safety - Confined Space", "Enabled", "True").</summary>
        public void AddSetting(string primaryName, string secondaryName, string value, string type = "string")
        {
            Run(db => db.SimpleSettings.InsertAllAsync(new List<SimpleSetting>
            {
                new SimpleSetting { Id = Guid.NewGuid(), PrimaryName = primaryName, SecondaryName = secondaryName, Value = value, Type = type }
            }));
        }

        private SqliteConnection Open()
        {
            // Pooling is off, so disposing the connection really closes the file; DefaultTimeout
            // is the command timeout in seconds.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path, Pooling = false, DefaultTimeout = 30 }.ToString());
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object Value)[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in args)
            {
                // A null argument is sent as SQL NULL; names keep their "$" prefix to match the
                // placeholders in the SQL.
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// Writes a back-office data folder for stubs/FreedomServer: technicians.json (ann/pw1,
        /// Approver; bob/pw2) and databases/Plant1.sqlite seeded as above, then <paramref name="seed"/>.
        /// For a manual run: call this from any console, then start the server with --data DIR.
        /// </summary>
        public static SeedDatabase SeedServerFolder(string dataDir, Action<SeedDatabase> seed = null)
        {
            // CreateDirectory also creates dataDir and does nothing if the folders already exist.
            Directory.CreateDirectory(System.IO.Path.Combine(dataDir, "databases"));
            // Only this JSON carries the login details; the database's Technicians table holds no
            // passwords.
            File.WriteAllText(System.IO.Path.Combine(dataDir, "technicians.json"), JsonSerializer.Serialize(new[]
            {
                new { Id = AnnId, FirstName = "Ann", LastName = "Lee", UserName, Password, Roles = "Approver", Email = "ann@example.com" },
                new { Id = BobId, FirstName = "Bob", LastName = "Ray", UserName = "bob", Password = "pw2", Roles = "", Email = "bob@example.com" }
            }));
            // The seed callback runs after the base plant exists, so it can refer to its lookups
            // and ids.
            var database = Create(System.IO.Path.Combine(dataDir, "databases", DatabaseName + ".sqlite"));
            seed?.Invoke(database);
            return database;
        }

        /// <summary>Creates the app's schema in <paramref name="path"/> and fills it with the minimal plant.</summary>
        public static SeedDatabase Create(string path)
        {
            var database = new SeedDatabase(path);
            var lookups = new List<LookupItem>();
            // Collects lookups in memory, because the LookupItem table does not exist until the
            // second Run; Rank counts within the type, so Annual, New and Retest under M21Why get
            // 1, 2 and 3.
            Guid L(string type, string sysCode, string description = null)
            {
                var item = new LookupItem { Id = Guid.NewGuid(), Type = type, SysCode = sysCode, Code = sysCode, Description = description ?? sysCode, Rank = lookups.Count(l => l.Type == type) + 1 };
                lookups.Add(item);
                return item.Id;
            }

            // Only ids that are referenced later are kept; the other entries exist so the pickers
            // and why lists have choices.
            var m21 = L("InspectionType", "M21");
            var avo = L("InspectionType", "AVO");
            var annual = L("M21Why", "Annual");
            L("M21Why", "New");
            L("M21Why", "Retest");
            var routine = L("AvoWhy", "Routine");
            L("AvoWhy", "AvoRetest");
            L("AvoWhy", "External");
            L("AvoType", "Visual");
            L("AvoType", "Audible");
            var unit = L("LocationUnit", "U1", "Unit 1");
            var valve = L("ComponentType", "Valve");
            var pump = L("ComponentType", "Pump");
            var size = L("Size", "2in");
            var active = L("Profile", "Act", "Active");
            L("Profile", "DeA", "Deactivated");
            var gas = L("PhysicalState", "GV", "Gas/Vapor");
            L("PhysicalState", "LL", "Light Liquid");
            L("ChangeWhy", "Correction");
            L("ActiveWhy", "NewInstall");
            L("DeactivatedWhy", "Removed");
            L("ProfileChangeWhy", "Correction");
            L("DetectorType", "FID");
            L("AnalyzerModel", "phx42");
            L("UnmonitoredReasons", "Inaccessible");
            L("UTMWhy", "Hot");
            L("WorkPerformed", "Routine");

            // Lookup-valued properties name their picklist in Source (PickListHelper).
            var definitions = new (string Name, string Type, string Source, bool Required)[]
            {
                (KnownProperty.Tag, "string", null, true),
                (KnownProperty.LocationUnit, "Guid", "LocationUnit", true),
                (KnownProperty.Type, "Guid", "ComponentType", true),
                (KnownProperty.SubType, "Guid", "ComponentType", false),
                (KnownProperty.ComponentSize, "Guid", "Size", false),
                (KnownProperty.Profile, "Guid", "Profile", true),
                (KnownProperty.PhysicalState, "Guid", "PhysicalState", true),
                (KnownProperty.Stream, "Guid", "Stream", true),
                (KnownProperty.Area, "string", null, false),
                (KnownProperty.LocationDescription, "string", null, true),
                (KnownProperty.RouteSequence, "decimal", null, false),
                (KnownProperty.Latitude, "decimal", null, false),
                (KnownProperty.Longitude, "decimal", null, false),
                (KnownProperty.Altitude, "decimal", null, false),
                (KnownProperty.DTM, "bool", null, true),
                (KnownProperty.CVS, "bool", null, false),
                (KnownProperty.NDE, "bool", null, false)
            };

            database.Run(async db =>
            {
                // The definition table is created and filled on its own first, since the Component
                // table's shape depends on these rows.
                await db.ComponentPropertyDefinitions.CreateTablesAsync();
                // The array index becomes both DisplayOrder and Rank, so properties keep the order
                // listed above.
                await db.ComponentPropertyDefinitions.InsertAllAsync(definitions.Select((d, i) => new ComponentDefinitionProperty
                {
                    Id = Guid.NewGuid(), Name = d.Name, Type = d.Type, Source = d.Source, IsRequired = d.Required, Label = d.Name, Group = "General", DisplayOrder = i, Rank = i
                }).ToList());
            });
            // A fresh data layer, so the Component table is built from the definitions above.
            database.Run(async db =>
            {
                // Creates every other table, including Component, from the definitions stored by
                // the first Run.
                await db.CreateAllTablesAsync();
                await db.Lookups.InsertAllAsync(lookups);
                await db.Technicians.InsertAllAsync(new[]
                {
                    new ChateauUser { Id = AnnId, FirstName = "Ann", LastName = "Lee", UserName = UserName, Email = "ann@example.com", Active = true, Roles = "Approver" }
                });
                await db.Streams.InsertAllAsync(new List<Stream> { new Stream { Id = StreamId, Name = "Gas 1", Desc = "Process gas", DetectorTypeName = "FID" } });
                await db.CommonInspectionElements.InsertAllAsync(new[] { new CommonInspectionElements { Id = Guid.NewGuid(), DefaultSampleTime = 4, DeflectionPpm = 500, DwellTime = 2 } });
                // Tour "Tour A" is of type M21, which is why Fix Tags refuses it.
                await db.Tours.InsertAllAsync(new[] { new Tour { Id = TourId, Name = "Tour A", Type = "M21", SafetyEquipment = "" } });
                // ComponentTourMap rows are inserted through the Tours accessor, and all three
                // components go into "Tour A".
                await db.Tours.InsertAllAsync(ComponentIds.Select(c => new ComponentTourMap { Id = Guid.NewGuid(), TourId = TourId, ComponentId = c }).ToList());
                // One due reason each: the valves an M21 (Annual), the pump an AVO (Routine).
                await db.InspectionWhys.InsertAllAsync(ComponentIds.Select((c, i) => i < 2
                    ? new InspectionWhy { ComponentId = c, TourId = TourId, InspectionTypeId = m21, WhyId = annual }
                    : new InspectionWhy { ComponentId = c, TourId = TourId, InspectionTypeId = avo, WhyId = routine }).ToList());

                // SubType and Altitude are defined but left without values for every component.
                var components = ComponentIds.Select((id, i) =>
                {
                    var values = new Dictionary<string, string>
                    {
                        [KnownProperty.Tag] = Tags[i],
                        [KnownProperty.LocationUnit] = unit.ToString(),
                        [KnownProperty.Type] = (i < 2 ? valve : pump).ToString(),
                        [KnownProperty.ComponentSize] = size.ToString(),
                        [KnownProperty.Profile] = active.ToString(),
                        [KnownProperty.PhysicalState] = gas.ToString(),
                        [KnownProperty.Stream] = StreamId.ToString(),
                        [KnownProperty.Area] = "North",
                        [KnownProperty.LocationDescription] = $"Line {i + 1} east flange",
                        [KnownProperty.RouteSequence] = ((i + 1) * 10).ToString(),
                        [KnownProperty.Latitude] = (29.7600 + i * 0.0001).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        [KnownProperty.Longitude] = (-95.3600 - i * 0.0001).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        [KnownProperty.DTM] = "False",
                        [KnownProperty.CVS] = "False",
                        [KnownProperty.NDE] = "False"
                    };
                    var component = new Component();
                    // Id is not among the definitions, so it is added on its own property entry.
                    component.ComponentProperties[KnownProperty.Id] = new ComponentProperty { PropertyId = Guid.NewGuid(), Id = id, Name = KnownProperty.Id, Type = "Guid", Value = id.ToString(), OriginalValue = id.ToString() };
                    foreach (var (name, value) in values)
                    {
                        // First throws if a value is given for a name that has no definition.
                        var type = definitions.First(d => d.Name == name).Type;
                        // Value equals OriginalValue, so every seeded component starts with no
                        // pending changes.
                        component.ComponentProperties[name] = new ComponentProperty { PropertyId = Guid.NewGuid(), Id = id, Name = name, Type = type, Value = value, OriginalValue = value };
                    }
                    return component;
                }).ToList();
                await db.Components.InsertOrUpdateAsync(components);
            });
            return database;
        }
    }
}
