/*
 * Marks a component's fix-tag as done or undone and records who set it and when. It can also stamp
 * the averaged device location as tracked edits, then saves the component to the mobile database.
 * When marking done, it adds a passing inspection record. SetFixTagDone drives the flow and uses
 * SetOrAddPropertyWithoutSuggestion to write the three flag properties into the component's
 * property dictionary before the single save. A one-slot semaphore serializes calls so two toggles
 * cannot interleave their writes, save and insert, and failures are logged and swallowed, so
 * callers never see an exception.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.DateTime;
using Cyvotro.Common.Services;
using Cyvotro.Common.Util;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Interfaces;

namespace CyvoTro.Freedom.Controllers.FixTag
{
    class FixTagDoneController
    {
        private readonly FreedomContext _freedomContext;
        private readonly ILocationService _locationService;
        private readonly EditComponentController _editController;
        private readonly ILoggingService _loggingService;
        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Initial and maximum count of one makes this a lock that can be held across awaits,
        /// shared by every SetFixTagDone call on this instance.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public FixTagDoneController(FreedomContext freedomContext, ILocationService locationService,
            EditComponentController editController, ILoggingService loggingService, IDatabaseProvider databaseProvider)
        {
            _freedomContext = freedomContext;
            _locationService = locationService;
            _editController = editController;
            _loggingService = loggingService;
            _databaseProvider = databaseProvider;
        }

        public async Task SetFixTagDone(Component component, bool value)
        {
            // Acquired before the try so the finally only releases a slot that was actually taken.
            await _semaphore.WaitAsync();

            try
            {
                var fixTagDone = component.GetBoolProperty("FixtagDone");
                // When the stored flag already equals the requested value nothing is written: the
                // tech and time are not refreshed and no inspection is added. This return still
                // passes through finally, which releases the semaphore.
                if (fixTagDone == value)
                {
                    return;
                }

                // These writes bypass the edit controller, unlike the location edits below, and
                // only change the in-memory component until InsertOrUpdateAsync persists them.
                SetOrAddPropertyWithoutSuggestion(component, "FixtagDone", "bool", value.ToString());
                SetOrAddPropertyWithoutSuggestion(component, "FixtagDoneTech", "Guid", _freedomContext.CurrentTech.Id.ToString());
                SetOrAddPropertyWithoutSuggestion(component, "FixtagDoneTime", "Datetime", DateTime.UtcNow.ToDateString());

                LocationInfo location = null;
                if (_locationService.HasLocationFix)
                {
                    // Location is captured only when there is both a fix and a last change reason,
                    // because each edit needs a reason id; otherwise location stays null and the
                    // inspection gets null coordinates and accuracy.
                    if (_freedomContext.LastChangeReasonId.HasValue)
                    {
                        location = _locationService.AverageLocation;

                        // this ensures that the change is tracked 
                        _editController.ApplyPropertyEdit(component, "Latitude",
                            location.Latitude.ToString(CultureInfo.InvariantCulture),
                            _freedomContext.LastChangeReasonId.Value);
                        _editController.ApplyPropertyEdit(component, "Longitude",
                            location.Longitude.ToString(CultureInfo.InvariantCulture),
                            _freedomContext.LastChangeReasonId.Value);
                        _editController.ApplyPropertyEdit(component, "Altitude",
                            location.Altitude.ToString(CultureInfo.InvariantCulture),
                            _freedomContext.LastChangeReasonId.Value);
                    }
                }

                //this implicitly saves changes that were made above
                await _databaseProvider.GetMobileDatabase().Components.InsertOrUpdateAsync(component);

                //add avo if should
                if (value)
                {
                    var detectorTypes = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.DetectorType);
                    // Example: with 'Other' at rank 1 and 'none' at rank 3, 'Other' sorts first
                    // and is chosen. With neither present, the first lookup of the unsorted list
                    // is used, and an empty list makes First throw, which the catch logs.
                    var defaultDetectorType = detectorTypes.OrderBy(l => l.Rank).ThenBy(l => l.SysCode, new NaturalComparer()).FirstOrDefault(d => d.SysCode == "none" || d.SysCode == "Other") ??
                                              detectorTypes.First();
                    var whyTypes = await _databaseProvider.GetMobileDatabase().Lookups.GetAllAsync(KnownPicklist.AvoWhy);
                    // First throws when no lookup has SysCode FixTag; the component was already
                    // saved above, so it stays marked done without an inspection.
                    var why = whyTypes.First(t => t.SysCode == "FixTag");

                    var avo = new AVOInspection
                    {
                        Id = Guid.NewGuid(),
                        ComponentId = component.ComponentId,
                        Pass = true,
                        TimeStamp = DateTime.UtcNow,
                        TechId = _freedomContext.CurrentTech.Id,
                        DetectorTypeId = defaultDetectorType.Id,
                        WhyId = why.Id,
                        Latitude = location?.Latitude,
                        Longitude = location?.Longitude,
                        Accuracy = location?.Accuracy
                    };
                    await _databaseProvider.GetMobileDatabase().Inspections.InsertOrUpdateAsync(avo);
                }
            }
            catch (Exception e)
            {
                _loggingService.Error("Error setting FixTag done.", e);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Writes straight into the component's dictionary without the edit controller. A new
        /// property gets a fresh PropertyId and an OriginalValue equal to Value, so it starts out
        /// unchanged. An existing property has only Value replaced, keeping its Type, PropertyId
        /// and OriginalValue. The stored property is returned either way.
        /// </summary>
        public ComponentProperty SetOrAddPropertyWithoutSuggestion(IComponent component, string propertyName, string propertyType, string value)
        {
            if (!component.ComponentProperties
                .TryGetValue(propertyName, out var property))
            {
                property = new ComponentProperty
                {
                    Id = component.ComponentId,
                    Value = value,
                    Name = propertyName,
                    Type = propertyType,
                    PropertyId = Guid.NewGuid(),
                    OriginalValue = value
                };

                component.ComponentProperties.Add(propertyName, property);
            }
            else
            {
                property.Value = value;
            }

            return property;
        }
    }
}
