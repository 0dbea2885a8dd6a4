/*
 * Stores components as sets of name/value rows in the SQLite ComponentProperty table, along with
 * their inspections, attempts, inspection reasons, suggestions and tour mappings, and assembles
 * them back into Component objects. It also keeps in-memory caches: one lightweight
 * ComponentHeader per component (a list plus a map by Id), the tour summaries, and the inspection
 * reasons not yet satisfied. RefreshCache rebuilds every cache from the database. Most
 * single-component writes then call UpdateCache, which re-runs the tour queries and rebuilds just
 * that component's header. Header and tour reads are served only from these caches, so
 * RefreshCache must run before them. Full Component reads go through Get, which queries each table
 * separately.
 */
namespace CyvoTro.Freedom.Data.Repositories
{
    using Cyvotro.Common.Extensions.Enumerable;
    using Cyvotro.Common.Services;
    using Cyvotro.Common.Util.Comparers;
    using CyvoTro.Freedom.Data.DataAccessors;
    using CyvoTro.Freedom.Data.Models;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Repository over the ComponentProperty table. The component id is stored in each property
    /// row's Id column, which is why Get, HeaderQuery and the delete statements all filter
    /// properties by Id.
    /// </summary>
    public class ComponentRepository2
        : SqLiteRepository<ComponentProperty>
        , ICachedRepository
    {
        /// <summary>
        /// Supplies the LUnit picklist items that GetComponentHeaders maps each LocationUnit value
        /// onto.
        /// </summary>
        private readonly ILookupRepository _lookupRepository;

        /// <summary>
        /// Turns the one-row-per-property layout into one row per component, using a self-join for
        /// each named property. Only components with both a 'Tag' row and a 'LocationUnit' row
        /// appear, because LocationUnit is an inner join. IsLeaking uses the latest M21 and the
        /// latest AVO inspection. For example, if the latest M21 passed at 10:00 and the latest AVO
        /// failed at 11:00, IsLeaking is 1 because the AVO is later. The text ends in a where
        /// clause so that callers can append " and ..." filters.
        /// </summary>
        private const string HeaderQuery =
            @"select
	tag.[Id],
	tag.[Value] as [Tag],
	inew.[Value] as [IsNew],
	lu.[Value] as [LUnit],
	dtm.[Value] as [DTM],
	cvs.[Value] as [CVS],
	nde.[Value] as [NDE],
	strm.[Value] as [Stream],
	ld.[Value] as [LocationDescription],
	rtsq.[Value] as [RouteSequence],
	case when ed.Id is null and sug.SuggestionId is null then 0 else 1 end as [IsEdited],
	case when r.ComponentId is null then 1 when r.Remaining = 0 then 1 else 0 end as [IsMonitored],
	case when m21Repaired.Id is not null or avoRepaired.Id is not null then 1 else 0 end as [IsRepaired],
	case 
		when (ci.Id is not null and ci.IsLeak = 1) 
			or (avo.Id is not null and avo.Pass = 0 and (ci.Id is null or avo.Timestamp > ci.UtcDateTime)) 
		then 1
		else 0
	end as [IsLeaking],
    case when ci.Id is null then null when ci.IsLeak = 1 then 'False' else 'True' end as [LastM21Passed],
	case when avo.Id is null then null when avo.Pass = 1 then 'True' else 'False' end as [LastAvoPassed]
from ComponentProperty tag
	inner join ComponentProperty lu on tag.[Id] = lu.[Id] and lu.[Name] = 'LocationUnit'
	left join ComponentProperty inew  on tag.[Id] = inew.[Id] and inew.[Name] = 'IsNew'
	left join ComponentProperty dtm  on tag.[Id] = dtm.[Id] and dtm.[Name] = 'DTM'
	left join ComponentProperty cvs  on tag.[Id] = cvs.[Id] and cvs.[Name] = 'ClosedVentSystem'
	left join ComponentProperty nde  on tag.[Id] = nde.[Id] and nde.[Name] = 'NoDetectableEmissions'
	left join ComponentProperty strm  on tag.[Id] = strm.[Id] and strm.[Name] = 'Stream'
	left join ComponentProperty ld  on tag.[Id] = ld.[Id] and ld.[Name] = 'LocationDescription'
	left join ComponentProperty rtsq  on tag.[Id] = rtsq.[Id] and rtsq.[Name] = 'RouteSequence'
	
	left join (
		select distinct Id from ComponentProperty 
		where [Value] != [OriginalValue]
			and Name != 'Latitude'
			and Name != 'Longitude'
			and Name != 'Altitude'
	) ed on tag.Id = ed.Id
	
	left join ComponentPropertySuggestion sug on sug.SuggestionId = (
			select sug2.SuggestionId
			from ComponentPropertySuggestion sug2
			where sug2.ComponentId = tag.Id
			limit 1
		)
		
	left join (
		select iw.ComponentId, count(iw.WhyId) as [Remaining]
		from InspectionWhy iw
			left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and avo.TypeId = iw.InspectionTypeId
			left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
		where avo.Id is null and m21.Id is null
		group by iw.ComponentId
	) r on tag.Id = r.ComponentId
	
	left join ComponentInspection m21Repaired on m21Repaired.Id = (
		select ri.Id
		from ComponentInspection ri
			inner join Attempt att on att.ComponentId = ri.ComponentId
				and att.DatePerformed > ri.UtcDateTime
			inner join ComponentInspection rci on rci.ComponentId = ri.ComponentId
				and rci.UtcDateTime > ri.UtcDateTime
				and rci.IsLeak = 0
			left join AvoInspection af on af.ComponentId = ri.ComponentId
				and af.Pass = 0
				and af.Timestamp > rci.UtcDateTime
		where ri.ComponentId = tag.Id 
			and ri.IsLeak = 1
			and af.Id is null
		order by ri.UtcDateTime Desc
		limit 1
	)
	
	left join AvoInspection avoRepaired on avoRepaired.Id = (
		select ri.Id
		from AvoInspection ri
			inner join Attempt att on att.ComponentId = ri.ComponentId
				and att.DatePerformed > ri.Timestamp
			left join AvoInspection rci on rci.ComponentId = ri.ComponentId
				and rci.Timestamp > ri.Timestamp
				and rci.Pass = 1
			left join ComponentInspection mrci on mrci.ComponentId = ri.ComponentId
				and mrci.UtcDateTime > ri.Timestamp
				and mrci.IsLeak = 0
			left join ComponentInspection lmrci on lmrci.ComponentId = ri.ComponentId
				and (
					(rci.Id is not null and lmrci.UtcDateTime > rci.Timestamp)
					or (mrci.Id is not null and lmrci.UtcDateTime > mrci.UtcDateTime)
				)
				and lmrci.IsLeak = 1
		where ri.ComponentId = tag.Id 
			and ri.Pass = 0
			and (rci.Id is not null or mrci.Id is not null)
			and lmrci.Id is null
		order by ri.Timestamp Desc
		limit 1
	)
	
	left join ComponentInspection ci on ci.Id = (
			select ci2.Id
			from ComponentInspection ci2
			where ci2.ComponentId = tag.Id
			order by ci2.UtcDateTime desc
			limit 1
		)
		
	left join AvoInspection avo on avo.Id = (
			select avo2.Id
			from AvoInspection avo2
			where avo2.ComponentId = tag.Id
			order by avo2.Timestamp Desc
			limit 1
		)
where tag.[Name] = 'Tag'";
        /// <summary>
        /// Returns one row per tour that has at least one ComponentTourMap row, because of the
        /// inner join. Count is the number of mapping rows. FixTag is 1 when any InspectionWhy on
        /// the tour uses the 'FixTag' reason. Remaining counts the tour's InspectionWhy rows that
        /// have no matching AVO or M21 inspection, and Monitored is Count minus Remaining. For
        /// example, Count 10 with Remaining 3 gives Monitored 7.
        /// </summary>
        private const string TourQuery =
            @"select s1.*
	, coalesce(s2.FixTag, 0) as [FixTag]
	, coalesce(s3.Remaining, 0) as [Remaining]
	, s1.[Count] - coalesce(s3.Remaining, 0) as [Monitored]
from
	(select t.*, count(ctm.ComponentId) as [Count] from Tour t
		inner join ComponentTourMap ctm on t.Id = ctm.TourId
		group by t.Id
	) s1
	
	left join (
		select distinct t.Id, case when l.id is null then 0 else 1 end as [FixTag] from Tour t
		inner join InspectionWhy iw on t.Id = iw.TourId
		inner join LookupItem l on iw.WhyId = l.Id and l.SysCode = 'FixTag'
	) s2 on s1.Id = s2.Id
	
	left join (
		select iw.TourId
			, count(iw.ComponentId) as [Remaining]
		from InspectionWhy iw
			left join AVOInspection avo on avo.ComponentId = iw.ComponentId 
				and avo.WhyId = iw.WhyId
				
			left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId 
				and m21.M21Why = iw.WhyId
		where avo.Id is null and m21.Id is null
		group by iw.TourId
	) s3 on s1.Id = s3.TourId";
        /// <summary>
        /// Selects InspectionWhy rows that have not been satisfied. The AVO join only applies when
        /// the row's type is AVO, and the M21 join only when it is M21. A row of any other type
        /// therefore never matches either join and always stays in the result. IsTourComplete reads
        /// the cached copy of this result.
        /// </summary>
        private const string RemainingInspectionsQuery =
            @"select iw.*
from InspectionWhy iw
left join AVOInspection avo on avo.ComponentId = iw.ComponentId and avo.WhyId = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'AVO')
left join ComponentInspection m21 on m21.ComponentId = iw.ComponentId and m21.M21Why = iw.WhyId and iw.InspectionTypeId = (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21')
where avo.Id is null and m21.Id is null";
        /// <summary>
        /// The guard flag and _cacheLock keep two RefreshCache calls from overlapping. The header
        /// cache fields are replaced and mutated while holding the lock.
        /// </summary>
        private bool _isCacheRefreshing;
        /// <summary>
        /// Replaced wholesale by RefreshTours on each full or per-component refresh, and read by
        /// GetAllTours.
        /// </summary>
        private List<TourExt> _toursCache;
        /// <summary>
        /// Mirrors _componentHeaderCache, keyed by component Id, so that GetLite(Guid) can look up
        /// a header directly. UpdateCache and RemoveAsync change both collections together inside
        /// _cacheLock.
        /// </summary>
        private Dictionary<Guid, ComponentHeader> _componentHeaderMapCache;
        /// <summary>
        /// Ordered list of headers. The tag searches, the tour filters and GetAllLite scan it.
        /// </summary>
        private List<ComponentHeader> _componentHeaderCache;
        /// <summary>
        /// Unsatisfied inspection reasons from RemainingInspectionsQuery, used by IsTourComplete.
        /// </summary>
        private List<InspectionWhy> _remainingInspections;
        private readonly object _cacheLock = new object();

        /// <summary>
        /// For each component and property name, keeps the suggestion or suggestions with the
        /// latest SuggestedDate; equal dates yield several rows. The trailing "where 1 = 1" lets
        /// SearchAsync append the " and ..." fragments produced by CreateWhereClause.
        /// </summary>
        private const string LastSuggestionSql =
            @"select ps.* from ComponentPropertySuggestion ps
inner join (
	select ComponentId, Name, max(SuggestedDate) as [SuggestedDate] from ComponentPropertySuggestion
	group by ComponentId, [Name]
	order by SuggestedDate asc
) ss on ps.ComponentId = ss.ComponentId and ps.Name = ss.Name and ps.SuggestedDate = ss.SuggestedDate where 1 = 1";

        public ComponentRepository2(
            DatabaseSettings databaseSettings,
            ILoggingService loggingService,
            ILookupRepository lookupRepository
        ) : base(databaseSettings) {
            _lookupRepository = lookupRepository;
        }

        /// <summary>
        /// Creates a table for each stored model, then adds an index on ComponentProperty.Id, the
        /// column that every per-component property lookup and header join filters on.
        /// </summary>
        protected override void CreateTables(RepoConnection connection) {
            connection.CreateTable<Attempt>();
            connection.CreateTable<AVOInspection>();
            connection.CreateTable<ComponentInspection>();
            connection.CreateTable<InspectionWhy>();
            connection.CreateTable<ComponentTourMap>();
            connection.CreateTable<ComponentProperty>();
            connection.CreateTable<ComponentPropertySuggestion>();
            connection.CreateTable<ComponentTourMap>();
            connection.CreateTable<Tour>();

            connection.CreateIndex(
                $"ComponentIdIndex",
                nameof(ComponentProperty),
                false,
                new[] {
                    nameof(ComponentProperty.Id)
                }
            );
        }

        /// <summary>
        /// Rebuilds all caches from the database. If a refresh is already running, a second caller
        /// returns at once without waiting and keeps whatever the caches hold.
        /// </summary>
        public void RefreshCache() {
            lock (_cacheLock) {
                if (_isCacheRefreshing) {
                    return;
                }
                // The flag is checked and set under the same lock, so only one caller can get past
                // this point at a time.
                _isCacheRefreshing = true;
            }
            try {
                var sw = Stopwatch.StartNew();
                using (var connection = CreateConnection()) {
                    // Tours and remaining inspections are refreshed first, and outside _cacheLock.
                    // Only the header fields below are swapped under the lock.
                    RefreshTours(connection);
                    var headers = GetComponentHeaders(connection);
                    lock (_cacheLock) {
                        // Headers are null when the LUnit picklist is unavailable. The caches are
                        // then reset to empty instead of staying null, so list readers such as
                        // GetAllLite see no components.
                        if (headers != null) {
                            // ToList enumerates the deferred header query here, inside the
                            // connection's using block. This is where the SQL runs and where any
                            // parse exception from building the headers is raised.
                            _componentHeaderCache = headers.ToList();
                            _componentHeaderMapCache = _componentHeaderCache.ToDictionary(ch => ch.Id);
                        }
                        else {
                            _componentHeaderCache = new List<ComponentHeader>();
                            _componentHeaderMapCache = new Dictionary<Guid, ComponentHeader>();
                        }
                    }
                }
                sw.Stop();
            }
            finally {
                // Runs even when a query or parse throws, so a failed refresh does not block later
                // ones.
                lock (_cacheLock) {
                    _isCacheRefreshing = false;
                }
            }
        }

        /// <summary>
        /// Re-runs both tour-level queries in full. Because UpdateCache calls this after every
        /// single-component write, each save also recomputes every tour's counts.
        /// </summary>
        private void RefreshTours(RepoConnection connection) {
            _toursCache = connection.Query<TourExt>(TourQuery);
            _remainingInspections = connection.Query<InspectionWhy>(RemainingInspectionsQuery);
        }

        /// <summary>
        /// Recomputes one component's header after a write. The header list and map must already
        /// exist, which RefreshCache guarantees.
        /// </summary>
        private void UpdateCache(RepoConnection connection, Guid componentId) {
            RefreshTours(connection);
            // If the component no longer has a 'Tag' or 'LocationUnit' row, this is null, and the
            // component is dropped from both caches.
            var newComponentHeader = GetComponentHeaders(connection, componentId).FirstOrDefault();
            lock (_cacheLock) {
                // An index of -1 means the component is not yet cached. The null branch below uses
                // that to skip the list removal, and the add branch uses it to append.
                var index = _componentHeaderCache.IndexOf(ch => ch.Id == componentId);
                if (newComponentHeader == null) {
                    if (index > -1) {
                        _componentHeaderCache.RemoveAt(index);
                    }
                    _componentHeaderMapCache.Remove(componentId);
                    return;
                }
                // An existing header is replaced in place, which keeps list order. A component
                // seen for the first time is appended to the end.
                if (index > -1) {
                    _componentHeaderCache[index] = newComponentHeader;
                }
                else {
                    _componentHeaderCache.Add(newComponentHeader);
                }
                _componentHeaderMapCache[componentId] = newComponentHeader;
            }
        }

        /// <summary>
        /// Builds headers for every component, or for just one when componentId is given. Returns
        /// null if the LUnit lookup returns null. Otherwise the result is deferred: the header SQL
        /// and the parsing below run only when the caller enumerates it.
        /// </summary>
        private IEnumerable<ComponentHeader> GetComponentHeaders(
            RepoConnection connection,
            Guid? componentId = null
        ) {
            // return lite headers as all props are not needed
            var lunits = _lookupRepository.GetAll(KnownPicklist.LUnit, true)?.ToDictionary(lu => lu.Id);
            if (lunits == null) {
                return null;
            }
            // Tour mappings are loaded up front and matched in memory to each header row, narrowed
            // to the one component when an id is given.
            var tourMappingWhere = componentId.HasValue
                ? $"select * from ComponentTourMap where ComponentId = '{componentId.Value}'"
                : "select * from ComponentTourMap";
            var tourMappings = connection.Query<ComponentTourMap>(tourMappingWhere);

            // Appended directly after HeaderQuery's closing "where tag.[Name] = 'Tag'", which
            // narrows the result to the one component.
            var addendum = componentId.HasValue
                ? $@" and tag.[Id] = '{componentId.Value}'"
                : string.Empty;
            // IsRepaired is 1 in either of two cases. The first is a leaking M21 inspection that
            // is followed by a repair Attempt and a later passing M21, with no failed AVO after
            // that pass. The second is a failed AVO that is followed by an Attempt and a later
            // passing AVO or M21, with no leaking M21 after it.
            var headersResult = connection.UnderlyingConnection.CreateCommand(HeaderQuery + addendum)
                .ExecuteDeferredQuery<ComponentHeaderQueryStub>();
            // For a full refresh, every header row scans the whole mapping list, so the work grows
            // with headers times mappings. If a component's LUnit value is not in the picklist,
            // the dictionary indexer throws KeyNotFoundException; a malformed GUID makes
            // Guid.Parse throw. TourIds is left null rather than empty when there are no mappings,
            // which is why every tour filter checks it for null.
            var headers = headersResult.Select(stub => new {
                stub = stub,
                tourIds = tourMappings
                    .Where(tm => tm.ComponentId == stub.Id)
                    .Select(tm => tm.TourId)
                    .Distinct()
                    .ToList(),
            }).Select(a => new ComponentHeader {
                Id = a.stub.Id,
                Tag = a.stub.Tag,
                IsNew = BooleanParse(a.stub.IsNew),
                LocationUnit = lunits[Guid.Parse(a.stub.LUnit)],
                Dtm = BooleanParse(a.stub.Dtm),
                Cvs = BooleanParse(a.stub.Cvs),
                Nde = BooleanParse(a.stub.Nde),
                StreamId = GuidParse(a.stub.Stream),
                LocationDescription = a.stub.LocationDescription,
                RouteSequence = DecimalParse(a.stub.RouteSequence),
                TouredComponent = a.tourIds.Any(),
                TourIds = a.tourIds.Any() ? a.tourIds : null,
                IsEdited = a.stub.IsEdited > 0,
                IsMonitored = a.stub.IsMonitored > 0,
                IsRepaired = a.stub.IsRepaired > 0,
                IsLeaking = a.stub.IsLeaking > 0,
                LastM21Passed = NullableBooleanParse(a.stub.LastM21Passed),
                LastAvoPassed = NullableBooleanParse(a.stub.LastAvoPassed),
            });
            return headers;
        }

        /// <summary>
        /// Converts stored flag text to a bool. Blank gives false. bool.TryParse accepts "true" or
        /// "false" in any case. "Yes" and "No" are matched case-insensitively. Anything else
        /// throws. For example, "YES" gives true, while "1" throws.
        /// </summary>
        private bool BooleanParse(string s) {
            if (string.IsNullOrWhiteSpace(s)) {
                return false;
            }
            if (bool.TryParse(s, out var result)) {
                return result;
            }
            if (string.Equals(s, "No", StringComparison.InvariantCultureIgnoreCase)) {
                return false;
            }
            if (string.Equals(s, "Yes", StringComparison.InvariantCultureIgnoreCase)) {
                return true;
            }
            throw new Exception($"Failed to parse string '{s}' to a boolean.");
        }
        
        /// <summary>
        /// Blank text gives zero; anything else goes through decimal.Parse with the current culture
        /// and throws if it cannot be parsed. RouteSequence uses this, so a component with no
        /// RouteSequence row sorts as 0.
        /// </summary>
        private decimal DecimalParse(string s) {
            return string.IsNullOrWhiteSpace(s)
                ? decimal.Zero
                : decimal.Parse(s);
        }
        
        /// <summary>
        /// A missing or blank Stream value gives Guid.Empty rather than an exception.
        /// </summary>
        private Guid GuidParse(string s) {
            return string.IsNullOrWhiteSpace(s)
                ? Guid.Empty
                : Guid.Parse(s);
        }

        /// <summary>
        /// Used for LastM21Passed and LastAvoPassed, which the header query emits only as null,
        /// 'True' or 'False'. Null means the component has no inspection of that kind.
        /// </summary>
        private bool? NullableBooleanParse(string s) {
            return string.IsNullOrWhiteSpace(s) ? (bool?)null : bool.Parse(s);
        }
        
        public int RefreshOrder => 100;

        public Task SaveAsync(Component component) {
            return SaveAsync(new[] {component});
        }

        /// <summary>
        /// Validates and writes each component in turn on one connection. A failing check throws
        /// inside the task, and by then the components before it are already written and cached.
        /// Values are trimmed on the caller's own objects, so " PV-1 " is stored and left as
        /// "PV-1".
        /// </summary>
        public Task SaveAsync(IEnumerable<Component> components) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    foreach (var component in components) {
                        if (component.ComponentId == Guid.Empty) {
                            throw new Exception(
                                $"Invalid component: must have a componentId!"
                            );
                        }

                        // ComponentProperties is keyed by property name, and each property's Id
                        // must equal the component id, because that column is what ties a property
                        // row to its component.
                        var mismatchedProperties = component.ComponentProperties
                            .Where(p => p.Value.Id != component.ComponentId)
                            .ToList();
                        if (mismatchedProperties.Any()) {
                            throw new Exception(
                                $"Invalid component: All properties must have the same component id {component.ComponentId}: {string.Join(", ", mismatchedProperties.Select(p => p.Value.Name))} \n{string.Join("\n\t", mismatchedProperties.Select(p => p.Value.Id))}"
                            );
                        }
                        // IsUnSaved is cleared before any row is written, so it is already false
                        // if a later insert fails.
                        component.IsUnSaved = false;
                        foreach (var prop in component.ComponentProperties.Values) {
                            if (!string.IsNullOrEmpty(prop.Value)) {
                                prop.Value = prop.Value.Trim();
                            }
                            if (!string.IsNullOrEmpty(prop.OriginalValue)) {
                                prop.OriginalValue = prop.OriginalValue.Trim();
                            }
                            connection.InsertOrReplace(prop);
                        }
                        // Suggestions may be null here, unlike in InsertAll. Each name's list is
                        // flattened and every suggestion is upserted.
                        if (component.Suggestions != null) {
                            foreach (var suggestion in component.Suggestions.Values.SelectMany(i => i)) {
                                if (!string.IsNullOrEmpty(suggestion.SuggestedValue)) {
                                    suggestion.SuggestedValue = suggestion.SuggestedValue.Trim();
                                }
                                connection.InsertOrReplace(suggestion);
                            }
                        }
                        UpdateCache(connection, component.ComponentId);
                    }
                }
            });
        }

        /// <summary>
        /// Inserts an M21 inspection reason with the 'New' why for the component on the given tour.
        /// The type and why ids are resolved by subselects on LookupItem. No check for an existing
        /// identical row is made, so each call adds another row.
        /// </summary>
        public Task AddNewInspectionWhy(Guid componentId, Guid tourId) {
            return Task.Run(() => {
                var cmd = $@"insert into InspectionWhy (ComponentId, TourId, InspectionTypeId, WhyId)
values ('{componentId}', '{tourId}', (select Id from LookupItem where Type = 'InspectionType' and SysCode = 'M21'), (select Id from LookupItem where Type = 'M21Why' and SysCode = 'New'))";
                using (var connection = CreateConnection()) {
                    connection.Execute(cmd);
                    UpdateCache(connection, componentId);
                }
            });
        }

        /// <summary>
        /// prop.Id is the owning component's id, so this rebuilds that component's header.
        /// </summary>
        public Task SaveAsync(ComponentProperty prop) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.InsertOrReplace(prop);
                    UpdateCache(connection, prop.Id);
                }
            });
        }

        public Task SaveAsync(ComponentPropertySuggestion suggestion) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.InsertOrReplace(suggestion);
                    UpdateCache(connection, suggestion.ComponentId);
                }
            });
        }

        /// <summary>
        /// All suggestions are written first, and then each affected component is refreshed once.
        /// For example, three suggestions across two components lead to two cache updates.
        /// </summary>
        public Task SaveAsync(List<ComponentPropertySuggestion> suggestions) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    foreach (var suggestion in suggestions) {
                        connection.InsertOrReplace(suggestion);
                    }
                    var cids = suggestions.Select(s => s.ComponentId).Distinct();
                    foreach (var cid in cids) {
                        UpdateCache(connection, cid);
                    }
                }
            });
        }

        public Task SaveAsync(Attempt attempt) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.InsertOrReplace(attempt);
                    UpdateCache(connection, attempt.ComponentId);
                }
            });
        }

        public Task SaveAsync(AVOInspection inspection) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.InsertOrReplace(inspection);
                    UpdateCache(connection, inspection.ComponentId);
                }
            });
        }

        public Task SaveAsync(ComponentInspection inspection) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.InsertOrReplace(inspection);
                    UpdateCache(connection, inspection.ComponentId);
                }
            });
        }

        /// <summary>
        /// The component ids are not de-duplicated, so a component with two new mappings is
        /// refreshed twice. With updateCache false, the headers' TourIds and the tour caches stay
        /// as they were until the next RefreshCache.
        /// </summary>
        public Task InsertMappingsAsync(List<ComponentTourMap> mappings, bool updateCache = true) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.InsertAll(mappings);
                    if (updateCache) {
                        var cids = mappings.Select(m => m.ComponentId);
                        foreach (var cid in cids) {
                            UpdateCache(connection, cid);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Deletes the component's rows from every table, refreshes the tour caches, and then drops
        /// its header directly instead of calling UpdateCache. The statements run one after another
        /// on the same connection.
        /// </summary>
        public Task RemoveAsync(Component component) {
            return Task.Run(() => {
                var cid = component.ComponentId;
                var queries = new[] {
                    $"delete from Attempt where ComponentId = '{cid}';",
                    $"delete from AVOInspection where ComponentId = '{cid}';",
                    $"delete from ComponentInspection where ComponentId = '{cid}';",
                    $"delete from InspectionWhy where ComponentId = '{cid}';",
                    $"delete from ComponentTourMap where ComponentId = '{cid}';",
                    $"delete from ComponentProperty where Id = '{cid}';",
                    $"delete from ComponentPropertySuggestion where ComponentId = '{cid}';",
                };
                using (var connection = CreateConnection()) {
                    foreach (var query in queries) {
                        connection.Execute(query);
                    }
                    RefreshTours(connection);
                }
                lock (_cacheLock) {
                    _componentHeaderCache.RemoveAll(ch => ch.Id == cid);
                    if (_componentHeaderMapCache.ContainsKey(cid)) {
                        _componentHeaderMapCache.Remove(cid);
                    }
                }
            });
        }

        /// <summary>
        /// Deletes a single AVO inspection by its Id, then recomputes the owning component's header
        /// so that flags such as IsLeaking and LastAvoPassed reflect the removal.
        /// </summary>
        public Task RemoveAsync(AVOInspection inspection) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.Execute($"delete from AVOInspection where Id = '{inspection.Id}'");
                    UpdateCache(connection, inspection.ComponentId);
                }
            });
        }

        /// <summary>
        /// Same as the AVO removal above, but for an M21 inspection; LastM21Passed and IsRepaired
        /// are recomputed.
        /// </summary>
        public Task RemoveAsync(ComponentInspection inspection) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.Execute($"delete from ComponentInspection where Id = '{inspection.Id}'");
                    UpdateCache(connection, inspection.ComponentId);
                }
            });
        }

        /// <summary>
        /// Deletes every ComponentProperty row whose Id equals the argument. In this table that
        /// column holds the component id. The caches are not updated.
        /// </summary>
        public Task RemoveProperty(Guid propertyId) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.Execute($"delete from ComponentProperty where Id = '{propertyId}'");
                }
            });
        }

        public Task InsertAllAsync(IComponent[] components) {
            return Task.Run(() => {
                InsertAll(components);
            });
        }

        /// <summary>
        /// Bulk-inserts properties and suggestions without trimming or validation, and without
        /// touching the caches. Every component's Suggestions must be non-null here. The SelectMany
        /// queries are enumerated by InsertAll inside the using block.
        /// </summary>
        public void InsertAll(IComponent[] components) {
            var properties = components.SelectMany(c => c.ComponentProperties.Values);
            var suggestions = components.SelectMany(
                c => c.Suggestions.Values.SelectMany(
                    i => i
                )
            );
            using (var connection = CreateConnection()) {
                connection.InsertAll(properties);
                connection.InsertAll(suggestions);
            }
        }

        /// <summary>
        /// Writes the tours only; _toursCache keeps its old contents until the next RefreshCache or
        /// per-component update.
        /// </summary>
        public Task InsertAllAsync(List<Tour> tours) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.InsertAll(tours);
                }
            });
        }

        /// <summary>
        /// Returns a full Component for every property row named 'FixtagDone' whose value equals
        /// 'True' exactly, since SQLite's = compares text case-sensitively by default. Each
        /// component is loaded by Get on the same connection.
        /// </summary>
        public List<IComponent> GetFixtagDone() {
            using (var connection = CreateConnection()) {
                connection.EnableAsync = true;
                var sql =
                    @"select *
from ComponentProperty prop
where prop.Name = 'FixtagDone' and prop.Value = 'True'";
                var result = connection.Query<ComponentProperty>(sql);
                var toReturn = new List<IComponent>();
                foreach (var cp in result) {
                    // ReSharper disable once PossibleInvalidOperationException
                    toReturn.Add(
                        // ReSharper disable once AssignNullToNotNullAttribute
                        Get(cp.Id, connection)
                    );
                }
                return toReturn;
            }
        }

        /// <summary>
        /// Any component with an 'IsNew' row is returned, whatever that row's value is. The header,
        /// by contrast, parses the value, so "False" there gives IsNew false.
        /// </summary>
        public List<IComponent> GetNew() {
            using (var connection = CreateConnection()) {
                connection.EnableAsync = true;
                var sql = @"select *
from ComponentProperty prop
where prop.Name = 'IsNew'";
                var result = connection.Query<ComponentProperty>(sql);
                var toReturn = new List<IComponent>();
                foreach (var cp in result) {
                    toReturn.Add(
                        Get(cp.Id, connection)
                    );
                }
                return toReturn;
            }
        }

        /// <summary>
        /// Returns tagged components that have no IsNew row and either a changed property or any
        /// suggestion. Unlike HeaderQuery's IsEdited, changes to Latitude, Longitude or Altitude
        /// count here. A row whose Value or OriginalValue is null gives a null result for != and so
        /// does not count as edited.
        /// </summary>
        public List<IComponent> GetEdited() {
            using (var connection = CreateConnection()) {
                connection.EnableAsync = true;
                var sql =
                    @"select tag.*
from ComponentProperty tag
	left join ComponentProperty isNew  on tag.[Id] = isNew.[Id] and isNew.[Name] = 'IsNew'
	left join (
		select distinct Id from ComponentProperty 
		where [Value] != [OriginalValue]
	) ed on tag.Id = ed.Id
	left join ComponentPropertySuggestion sug on sug.SuggestionId = (
		select sug2.SuggestionId
		from ComponentPropertySuggestion sug2
		where sug2.ComponentId = tag.Id
		limit 1
	)
where tag.[Name] = 'Tag' 
	and isNew.Id is null 
	and (ed.Id is not null or sug.SuggestionId is not null)";
                var result = connection.Query<ComponentProperty>(sql);
                var toReturn = new List<IComponent>();
                foreach (var cp in result) {
                    toReturn.Add(
                        // ReSharper disable once PossibleInvalidOperationException
                        // ReSharper disable once AssignNullToNotNullAttribute
                        Get(cp.Id, connection)
                    );
                }
                return toReturn;
            }
        }

        /// <summary>
        /// Returns the ids of tagged components that are new, edited or have a suggestion, using
        /// the same edited test as GetEdited. Distinct keeps each id once.
        /// </summary>
        public List<Guid> GetNewAndModifiedComponentIds() {
            using (var connection = CreateConnection()) {
                connection.EnableAsync = true;
                var sql =
                    @"select tag.*
from ComponentProperty tag
	left join ComponentProperty isNew  on tag.[Id] = isNew.[Id] and isNew.[Name] = 'IsNew'
	left join (
		select distinct Id from ComponentProperty 
		where [Value] != [OriginalValue]
	) ed on tag.Id = ed.Id
	left join ComponentPropertySuggestion sug on sug.SuggestionId = (
		select sug2.SuggestionId
		from ComponentPropertySuggestion sug2
		where sug2.ComponentId = tag.Id
		limit 1
	)
where tag.[Name] = 'Tag' 
	and (isNew.Id is not null 
	    or ed.Id is not null 
        or sug.SuggestionId is not null)";
                var result = connection.Query<ComponentProperty>(sql)
                    .Select(p => p.Id);
                return result.Distinct().ToList();
            }
        }

        /// <summary>
        /// Returns ids from the 'Tag' rows only, so components without a Tag property are left out.
        /// </summary>
        public List<Guid> GetAllComponentIds() {
            using (var connection = CreateConnection()) {
                connection.EnableAsync = true;
                var sql =
                    @"select tag.*
from ComponentProperty tag
where tag.[Name] = 'Tag'";
                var result = connection.Query<ComponentProperty>(sql)
                    .Select(p => p.Id);
                return result.Distinct().ToList();
            }
        }

        /// <summary>
        /// Requires an 'IsNew' row through the inner join; its value is not checked.
        /// </summary>
        public List<Guid> GetNewComponentIds() {
            using (var connection = CreateConnection()) {
                connection.EnableAsync = true;
                var sql =
                    @"select tag.*
from ComponentProperty tag
	inner join ComponentProperty isNew  on tag.[Id] = isNew.[Id] and isNew.[Name] = 'IsNew'
where tag.[Name] = 'Tag'";
                var result = connection.Query<ComponentProperty>(sql)
                    .Select(p => p.Id);
                return result.Distinct().ToList();
            }
        }

        /// <summary>
        /// Matches tags in the header cache with an ordinal, case-sensitive comparison. Each match
        /// is then loaded in turn by GetAsync(Guid), which opens its own connection.
        /// </summary>
        [Obsolete("Tags are not unique. Use a search instead.")]
        public Task<List<Component>> GetAsync(string tag) {
            return Task.Run(async () => {
                var result = new List<Component>();
                var cids = _componentHeaderCache.Where(ch => string.Equals(ch.Tag, tag)).Select(ch => ch.Id);
                foreach (var cid in cids) {
                    result.Add(await GetAsync(cid));
                }
                return result;
            });
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException if two cached headers share both the
        /// tag and the location unit. No match returns null.
        /// </summary>
        [Obsolete("Tags are not unique. Use a search instead.")]
        public Task<Component> GetAsync(string tag, Guid locationUnitId) {
            return Task.Run(async () => {
                var cid = _componentHeaderCache
                    .SingleOrDefault(ch => 
                        string.Equals(ch.Tag, tag)
                        && ch.LocationUnit.Id == locationUnitId
                    )?.Id;
                if (cid == null) {
                    return null;
                }
                return await GetAsync(cid.Value);
            });
        }

        /// <summary>
        /// Returns the first cached match, or null, without touching the database.
        /// </summary>
        [Obsolete("Tags are not unique. Use a search instead.")]
        public ComponentHeader GetLite(string tag, Guid locationUnitId) {
            return _componentHeaderCache.FirstOrDefault(ch => ch.LocationUnit.Id == locationUnitId && ch.Tag == tag);
        }

        public Task<Component> GetAsync(Guid componentId) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    return Get(componentId, connection);
                }
            });
        }

        /// <summary>
        /// Builds a full Component from six per-table queries. An empty Guid, or a component with
        /// no property rows, returns null. Suggestions are grouped by name, with each list ordered
        /// newest SuggestedDate first.
        /// </summary>
        private Component Get(Guid componentId, RepoConnection connection) {
            if (componentId == default(Guid)) {
                return null;
            }
            var properties = connection.Query<ComponentProperty>(
                $"select * from ComponentProperty where Id = '{componentId}'"
            ).ToDictionary(c => c.Name, new CaseInsensitiveComparer());
            if (!properties.Any()) {
                return null;
            }
            var iwResult = connection.Query<InspectionWhy>(
                $"select * from InspectionWhy where ComponentId = '{componentId}'"
            );
            var avoResult = connection.Query<AVOInspection>(
                $"select * from AVOInspection where ComponentId = '{componentId}'"
            );
            // intentionally leaving this as a variable here for easier debug comparison reference
            // ReSharper disable once UseObjectOrCollectionInitializer
            var inspections = connection.Query<ComponentInspection>(
                $"select * from ComponentInspection where ComponentId = '{componentId}'"
            );
            var attempts = connection.Query<Attempt>(
                $"select * from Attempt where ComponentId = '{componentId}'"
            );
            var suggestions = connection.Query<ComponentPropertySuggestion>(
                $"select * from ComponentPropertySuggestion where ComponentId = '{componentId}'"
            );
            return new Component {
                ComponentProperties = properties,
                InspectionWhys = iwResult,
                AVOInspections = avoResult,
                ComponentInspections = inspections,
                Attempts = attempts,
                Suggestions = suggestions
                    .GroupBy(s => s.Name)
                    .ToDictionary(
                        k => k.Key,
                        v => v.OrderByDescending(s => s.SuggestedDate).ToList(),
                        new CaseInsensitiveComparer()
                    ),
            };
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an id that is not cached,
        /// including every id before RefreshCache has run.
        /// </summary>
        public ComponentHeader GetLite(Guid componentId) {
            return _componentHeaderMapCache[componentId];
        }

        /// <summary>
        /// Collects matching component ids from properties and/or suggestions into one set, then
        /// loads each with Get. Every criterion is ANDed against a single row, and a row holds one
        /// property name, so criteria naming different properties together match no row. A
        /// component found only through a suggestion and with no property rows comes back as a null
        /// entry.
        /// </summary>
        public Task<List<Component>> SearchAsync(SearchScopes scope, params SearchCriteria[] criteria) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    var cids = new HashSet<Guid>();
                    if (scope.HasFlag(SearchScopes.Properties)) {
                        var sqlBldr = new StringBuilder();
                        sqlBldr.Append("select * from ComponentProperty where 1 = 1");
                        foreach (var c in criteria) {
                            sqlBldr.Append(
                                CreateWhereClause(c, "[Name]", "[Value]")
                            );
                        }
                        var propResult = connection.Query<ComponentProperty>(sqlBldr.ToString());
                        cids.AddRange(propResult.Select(i => i.Id));
                    }
                    // When AllSuggestions is set, LastSuggestion is ignored because of the
                    // else-if.
                    if (scope.HasFlag(SearchScopes.AllSuggestions)) {
                        var sqlBldr = new StringBuilder();
                        sqlBldr.Append("select * from ComponentPropertySuggestion where 1 = 1");
                        foreach (var c in criteria) {
                            sqlBldr.Append(
                                CreateWhereClause(c, "[Name]", "[SuggestedValue]")
                            );
                        }
                        var suggestResult = connection.Query<ComponentPropertySuggestion>(sqlBldr.ToString());
                        cids.AddRange(suggestResult.Select(s => s.ComponentId));
                    }
                    else if (scope.HasFlag(SearchScopes.LastSuggestion)) {
                        var sqlBldr = new StringBuilder();
                        sqlBldr.Append(LastSuggestionSql);
                        foreach (var c in criteria) {
                            sqlBldr.Append(
                                CreateWhereClause(c, "ps.[Name]", "[SuggestedValue]")
                            );
                        }
                        var suggestResult = connection.Query<ComponentPropertySuggestion>(sqlBldr.ToString());
                        cids.AddRange(suggestResult.Select(s => s.ComponentId));
                    }
                    return cids.Select(componentId => Get(componentId, connection)).ToList();
                }
            });
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside the SQL string literal; for example,
        /// O'Brien becomes O''Brien.
        /// </summary>
        private static string EscapeSqlLiteral(object value) {
            return Convert.ToString(value)?.Replace("'", "''");
        }

        /// <summary>
        /// Returns a fragment that starts with " and ", ready to append after "where 1 = 1".
        /// COLLATE NOCASE applies only to the value comparison, not to the name. For example,
        /// Contains with Property "Tag" and Value "PV-1" gives " and [Name] = 'Tag' and [Value]
        /// like '%PV-1%'". A % or _ inside the value still acts as a LIKE wildcard. An unknown
        /// MatchType throws ArgumentOutOfRangeException.
        /// </summary>
        private string CreateWhereClause(SearchCriteria criterion, string nameColumn, string valueColumn) {
            var caseInsensitive = criterion.CaseInsensitive ? " COLLATE NOCASE" : string.Empty;
            var property = EscapeSqlLiteral(criterion.Property);
            var value = EscapeSqlLiteral(criterion.Value);
            switch (criterion.MatchType) {
                case MatchType.Exact:
                    return
                        $" and {nameColumn} = '{property}' and {valueColumn} = '{value}'{caseInsensitive}";
                case MatchType.Contains:
                    return
                        $" and {nameColumn} = '{property}' and {valueColumn} like '%{value}%'{caseInsensitive}";
                case MatchType.StartsWith:
                    return
                        $" and {nameColumn} = '{property}' and {valueColumn} like '{value}%'{caseInsensitive}";
                case MatchType.EndsWith:
                    return
                        $" and {nameColumn} = '{property}' and {valueColumn} like '%{value}'{caseInsensitive}";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The result is a lazy filter over the live cache list, so it is evaluated when the caller
        /// enumerates it. Headers with null TourIds, meaning no mappings, never match.
        /// </summary>
        public IEnumerable<ComponentHeader> GetLiteForTours(IEnumerable<Guid> tourIds) {
            return _componentHeaderCache
                .Where(
                    c => c.TourIds != null
                         && c.TourIds.Any(tourIds.Contains)
                );
        }

        public IEnumerable<ComponentHeader> GetAllLite() {
            return _componentHeaderCache.AsEnumerable();
        }

        /// <summary>
        /// Collects every stored tag value followed by every suggested tag, using a separate
        /// connection for each query. Duplicates are kept.
        /// </summary>
        public Task<List<string>> GetAllComponentTags() {
            return Task.Run(() => {
                var toReturn = new List<string>();
                var sql =
                    @"select tag.*
from ComponentProperty tag
where tag.[Name] = 'Tag'";
                using (var cprtConn = CreateConnection()) {
                    cprtConn.EnableAsync = true;
                    toReturn
                        .AddRange(
                            cprtConn.Query<ComponentProperty>(sql)
                                .Select(p => p.Value)
                        );
                }
                sql =
                    @"select *
from ComponentPropertySuggestion sug
where sug.Name = 'Tag'";
                using (var cpstConn = CreateConnection()) {
                    cpstConn.EnableAsync = true;
                    toReturn
                        .AddRange(
                            cpstConn.Query<ComponentPropertySuggestion>(sql)
                                .Select(p => p.SuggestedValue)
                        );
                }
                return toReturn;
            });
        }

        public IEnumerable<TourExt> GetAllTours() {
            return _toursCache.AsEnumerable();
        }

        /// <summary>
        /// Finds the matching component ids in the header cache, then loads each with Get on the
        /// one connection. ToList completes inside the using block, before the connection is
        /// disposed.
        /// </summary>
        public Task<List<Component>> GetByTourIdsAsync(List<Guid> toursIds) {
            return Task.Run(() => {
                using (var connection = CreateConnection()) {
                    connection.EnableAsync = true;
                    return _componentHeaderCache
                        .Where(ch =>
                            ch.TourIds != null
                            && ch.TourIds.Any(toursIds.Contains)
                        )
                        .Select(ch => ch.Id)
                        .Distinct()
                        .Select(cid => Get(cid, connection))
                        .AsParallel()
                        .ToList();
                }
            });
        }

        /// <summary>
        /// Returns true when the cached unsatisfied reasons contain none for this component on any
        /// of the given tours; an empty tourIds list always gives true. The answer reflects the
        /// last RefreshTours call.
        /// </summary>
        public bool IsTourComplete(Guid componentId, List<Guid> tourIds) {
            return !_remainingInspections.Any(iw => iw.ComponentId == componentId && tourIds.Contains(iw.TourId));
        }

        /// <summary>
        /// Rewrites every property value and suggested value that equals the old id's text in
        /// Guid's default hyphenated format. Values stored in any other format are left unchanged.
        /// The caches are not updated, so headers holding the old id keep it until RefreshCache
        /// runs.
        /// </summary>
        public void ReplacePropertyValueId(Guid oldId, Guid newId) {
            var sql1 = $"update ComponentProperty set Value = '{newId}' where Value = '{oldId}'";
            var sql2 = $"update ComponentPropertySuggestion set SuggestedValue = '{newId}' where SuggestedValue = '{oldId}'";
            using (var connection = CreateConnection()) {
                connection.Execute(sql1);
                connection.Execute(sql2);
            }
        }
    }
}
