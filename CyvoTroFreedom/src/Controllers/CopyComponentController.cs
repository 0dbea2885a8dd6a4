/*
 * Creates a new component by copying an existing one, for use when a technician adds equipment
 * similar to something already recorded. CopyToAdd first checks that the current technician may
 * suggest or approve components. It then builds the copy's property set from the source, gives it
 * a tag not yet used in its location unit, and resets the fields that describe a new record. It
 * fills any remaining gaps from the factory's blank component and saves the copy to the mobile
 * database. Finally it links the copy to the source's tours plus the new-component tour and queues
 * an M21 inspection reason for each tour.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.DateTime;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Extensions;
using CyvoTro.Freedom.Services.Interfaces;
using Prism.Services.Dialogs;

namespace CyvoTro.Freedom.Controllers
{
    internal class CopyComponentController
    {
        /// <summary>
        /// Names of source properties left out of the copy, compared case-sensitively with each
        /// property key. "Id" must stay in this list because CopyToAdd later calls Add for a fresh
        /// "Id" entry, which would collide with a copied one. The other names hold inspection and
        /// availability history, which the new component starts without.
        /// </summary>
        private static readonly string[] DoNotCopyProperties =
        {
            "Id",
            "Last External Inspection Date",
            "LastAVODate",
            "LastAVOPassed",
            "LastAVOWhy",
            "LastM21Date",
            "LastM21Passed",
            "LastM21Why",
            "TUDateAvailable",
            "TUSource"
        };

        private readonly ILoggingService _loggingService;
        private readonly FreedomContext _freedomContext;
        private readonly IDialogService _dialogService;
        private readonly ILocationService _locationService;
        private readonly ComponentFactory _componentFactory;
        private readonly IDatabaseProvider _databaseProvider;

        /// <summary>
        /// Stores the injected services; CopyToAdd reads the current technician from the context on
        /// every call, so permissions reflect whoever is signed in at that moment.
        /// </summary>
        public CopyComponentController(ILoggingService loggingService, FreedomContext freedomContext, IDialogService dialogService,
            ILocationService locationService, ComponentFactory componentFactory, IDatabaseProvider databaseProvider)
        {
            _loggingService = loggingService;
            _freedomContext = freedomContext;
            _dialogService = dialogService;
            _locationService = locationService;
            _componentFactory = componentFactory;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Returns the saved copy, or null after showing a "Not Authorized" dialog when there is no
        /// current technician or the technician is neither approver nor suggester. activeWhy is
        /// optional, and when given it becomes the copy's profile change reason.
        /// </summary>
        public async Task<IComponent> CopyToAdd(IComponent sourceComponent, ILookupItem activeWhy = null)
        {
            _loggingService.Info("CopyToAdd started");

            if (_freedomContext.CurrentTech != null && (_freedomContext.CurrentTech.IsApprover || _freedomContext.CurrentTech.IsSuggester))
            {
                // One new id shared by every property of the copy, which groups them under the new
                // component.
                var componentId = Guid.NewGuid();
                var copyToComponent = new Component();
                // Each copied property gets its own PropertyId, and OriginalValue is set equal to
                // Value, so the copy starts with no pending edits against its own baseline.
                foreach (var k in sourceComponent.ComponentProperties.Keys)
                    if (!DoNotCopyProperties.Contains(k))
                        copyToComponent.ComponentProperties.Add(k, new ComponentProperty
                        {
                            PropertyId = Guid.NewGuid(),
                            Id = componentId,
                            Name = k,
                            OriginalValue = sourceComponent.ComponentProperties[k].Value,
                            Value = sourceComponent.ComponentProperties[k].Value,
                            Type = sourceComponent.ComponentProperties[k].Type,
                            LookupType = sourceComponent.ComponentProperties[k].LookupType
                        });

                // This reads the copied "Tag" and later "ComponentProfile" entries through the
                // indexer, so the source is expected to carry both.
                var newTag = copyToComponent.ComponentProperties["Tag"].Value;
                var criteria = new[] {new SearchCriteria {CaseInsensitive = true, MatchType = MatchType.Exact, Property = "Tag"}};
                
                // ReSharper disable once LoopVariableIsNeverChangedInsideLoop
                do
                {
                    // Appends at least one "x", then keeps appending while any component with that
                    // exact tag, ignoring case, sits in the same LocationUnit. For example,
                    // "P-100" becomes "P-100x", or "P-100xx" if "P-100x" already exists in that
                    // unit. A matching tag in a different unit does not force another "x".
                    newTag += "x";
                    criteria[0].Value = newTag;
                } while ((await _databaseProvider.GetMobileDatabase().Components.SearchAsync(SearchScopes.AllComponents, criteria))
                    .Any(m => m.GetGuidProperty("LocationUnit") == copyToComponent.GetGuidProperty("LocationUnit")));

                copyToComponent.ComponentProperties["Tag"].Value = newTag;
                copyToComponent.ComponentProperties["Tag"].OriginalValue = newTag;

                // first profile.
                var actProfile = await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(KnownPicklist.Profile, "Act");
                // Every copy starts in the "Act" profile, whatever profile the source had.
                copyToComponent.ComponentProperties["ComponentProfile"].Value = actProfile.Id.ToString();
                copyToComponent.ComponentProperties["ComponentProfile"].OriginalValue = actProfile.Id.ToString();

                // profile change reason
                if (activeWhy != null)
                {
                    // The reason property is created on demand because the source may not have
                    // one.
                    if (!copyToComponent.ComponentProperties.ContainsKey("ProfileChangeReasonId"))
                        copyToComponent.ComponentProperties.Add("ProfileChangeReasonId", new ComponentProperty
                            {PropertyId = Guid.NewGuid(), Id = componentId, Name = "ProfileChangeReasonId", Type = "Guid"});

                    copyToComponent.ComponentProperties["ProfileChangeReasonId"].Value = activeWhy.Id.ToString();
                    copyToComponent.ComponentProperties["ProfileChangeReasonId"].OriginalValue = activeWhy.Id.ToString();
                }

                // increment route sequence
                if (copyToComponent.IsPropertyValid("RouteSequence"))
                    try
                    {
                        // Adds 0.001 to the source's route sequence so the copy orders just after
                        // it: "12.5" becomes 12.501. If the value cannot be converted, the error
                        // is logged and the copy keeps the source's sequence.
                        var seq = Convert.ToDecimal(copyToComponent.ComponentProperties["RouteSequence"].Value) + 0.001m;
                        copyToComponent.ComponentProperties["RouteSequence"].Value = seq.ToString();
                        copyToComponent.ComponentProperties["RouteSequence"].OriginalValue = seq.ToString();
                    }
                    catch (Exception e)
                    {
                        _loggingService.Error("Could not set RouteSequence on Copy", e);
                    }


                // Set dates;
                var utcNow = DateTime.UtcNow.ToDateTimeString();
                // DateAdded and ComponentProfileStartDate are both set to the same UTC timestamp,
                // either overwriting copied values or adding the property.
                if (copyToComponent.ComponentProperties.ContainsKey("DateAdded"))
                {
                    copyToComponent.ComponentProperties["DateAdded"].Value = utcNow;
                    copyToComponent.ComponentProperties["DateAdded"].OriginalValue = utcNow;
                }
                else
                {
                    copyToComponent.ComponentProperties.Add("DateAdded", new ComponentProperty
                        {PropertyId = Guid.NewGuid(), Id = componentId, Name = "DateAdded", OriginalValue = utcNow, Value = utcNow, Type = "DateTime"});
                }

                if (copyToComponent.ComponentProperties.ContainsKey("ComponentProfileStartDate"))
                {
                    copyToComponent.ComponentProperties["ComponentProfileStartDate"].Value = utcNow;
                    copyToComponent.ComponentProperties["ComponentProfileStartDate"].OriginalValue = utcNow;
                }
                else
                {
                    copyToComponent.ComponentProperties.Add("ComponentProfileStartDate", new ComponentProperty
                        {PropertyId = Guid.NewGuid(), Id = componentId, Name = "ComponentProfileStartDate", OriginalValue = utcNow, Value = utcNow, Type = "DateTime"});
                }

                // is new?
                if (!copyToComponent.ComponentProperties.ContainsKey("IsNew"))
                    copyToComponent.ComponentProperties.Add("IsNew",
                        new ComponentProperty
                        {
                            PropertyId = Guid.NewGuid(), Id = componentId, Name = "IsNew", Type = "bool", OriginalValue = "true", Value = "true"
                        });
                else
                {
                    // Marks the copy as new whether or not the source already carried an IsNew
                    // flag.
                    copyToComponent.ComponentProperties["IsNew"].Value = "true";
                    copyToComponent.ComponentProperties["IsNew"].OriginalValue = "true";
                }

                // add identity property 
                copyToComponent.ComponentProperties.Add("Id", new ComponentProperty
                {
                    PropertyId = Guid.NewGuid(), Id = componentId, Name = "Id", Type = "Guid", OriginalValue = componentId.ToString(), Value = componentId.ToString()
                });
                // The current technician becomes the suggester, replacing any suggester copied
                // from the source.
                if (!copyToComponent.ComponentProperties.ContainsKey("Suggester"))
                    copyToComponent.ComponentProperties.Add("Suggester", new ComponentProperty
                    {
                        PropertyId = Guid.NewGuid(),
                        Id = componentId,
                        Name = "Suggester",
                        Type = "string",
                        OriginalValue = _freedomContext.CurrentTech.Id.ToString(),
                        Value = _freedomContext.CurrentTech.Id.ToString()
                    });
                else
                {
                    copyToComponent.ComponentProperties["Suggester"].Value = _freedomContext.CurrentTech.Id.ToString();
                    copyToComponent.ComponentProperties["Suggester"].OriginalValue = _freedomContext.CurrentTech.Id.ToString();
                }


                // Map Geo-coordinates.
                if (_locationService.HasLocationFix)
                {
                    // Coordinates come from the device's averaged fix rather than from the source.
                    // Without a fix, Latitude and Longitude are not assigned here, and altitude is
                    // written only when the copy has a valid Altitude property.
                    var averageLocation = _locationService.AverageLocation;
                    copyToComponent.Latitude = Convert.ToDecimal(averageLocation.Latitude);
                    copyToComponent.Longitude = Convert.ToDecimal(averageLocation.Longitude);

                    if (copyToComponent.IsPropertyValid("Altitude"))
                        copyToComponent.ComponentProperties["Altitude"].Value = averageLocation.Altitude.ToString();
                }

                // Flags the in-memory component as not yet saved, which the insert below does not
                // clear.
                copyToComponent.IsUnSaved = true;

                // add the ones that are not there.
                var newComponent = _componentFactory.CreateNewComponent(_freedomContext.CurrentTech.Id);
                // Only keys the copy still lacks are taken from the factory's blank component, so
                // copied and explicitly set values always win over defaults.
                foreach (var c in newComponent.ComponentProperties.Keys)
                    if (!copyToComponent.ComponentProperties.ContainsKey(c))
                        copyToComponent.ComponentProperties.Add(c,
                            new ComponentProperty
                            {
                                PropertyId = Guid.NewGuid(),
                                Id = componentId,
                                Name = c,
                                OriginalValue = newComponent.ComponentProperties[c].Value,
                                Value = newComponent.ComponentProperties[c].Value,
                                Type = newComponent.ComponentProperties[c].Type,
                                LookupType = newComponent.ComponentProperties[c].LookupType
                            });

                // add tours. 
                // Source component tours
                var tourMaps = await _databaseProvider.GetMobileDatabase().Tours.GetByComponentIdAsync(sourceComponent.ComponentId);
                // The source's tour memberships carry over to the copy.
                var tourIds = tourMaps.Select(t => t.TourId).ToList();

                // New Component Tour
                var newTour = await _databaseProvider.GetMobileDatabase().Tours.GetNewComponentTourAsync();
                // The new-component tour is added once, so the list holds no duplicate for it and
                // is never empty after this step.
                if (!tourIds.Contains(newTour.Id))
                    tourIds.Add(newTour.Id);

                // save the component
                await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(copyToComponent);

                if (tourIds.Any())
                {
                    // The component is saved before its tour maps, and each map gets its own id.
                    var tourMappings = tourIds.Select(t => new ComponentTourMap
                        {TourId = t, ComponentId = copyToComponent.ComponentId, Id = Guid.NewGuid()}).ToList();

                    await _databaseProvider.GetMobileDatabase().Tours.InsertAllAsync(tourMappings);

                    // Both lookups are fetched once and reused for every tour rather than per
                    // mapping.
                    var m21InspectionType = (await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(KnownPicklist.InspectionType, "M21")).Id;
                    var m21Why = (await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(KnownPicklist.M21Why, "New")).Id;
                    // One M21 inspection reason of "New" per tour the copy belongs to. The Select
                    // is lazy and is enumerated when InsertAllAsync consumes it.
                    var whyList = tourMappings.Select(ctm =>
                        new InspectionWhy
                        {
                            ComponentId = ctm.ComponentId,
                            TourId = ctm.TourId,
                            InspectionTypeId = m21InspectionType,
                            WhyId = m21Why
                        });
                    
                    await _databaseProvider.GetMobileDatabase().InspectionWhys.InsertAllAsync(whyList);
                }

                return copyToComponent;
            }

            // Reached only when the permission check at the top fails; nothing has been read or
            // written by then.
            _loggingService.Info("User does not have permissions to CopyToAdd");
            await _dialogService.ShowOkAsync("Not Authorized", "You must be a suggester or approver to add new components");
            
            return null;
        }
    }
}
