/*
 * Presents one component as a row of display values. Lookup fields are read from GUID-valued
 * component properties and resolved to lookup codes through the mobile database.
 * LocationDescription is read as text. LastMonitored is the later of two inspection timestamps,
 * converted to local time. The constructor fills these fields once, and UpdateProperties can later
 * refresh a single one by property name. Done starts from the component's "FixtagDone" flag;
 * changing it writes the new state through the done controller on a background task that nobody
 * awaits. IsEdited exposes a property's edit flag.
 */
using System;
using CyvoTro.Freedom.Controllers.FixTag;
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using Prism.Mvvm;

namespace CyvoTro.Freedom.ViewModels
{
    public class FixTagComponentRowViewModel : BindableBase
    {
        private readonly IDatabaseProvider _databaseProvider;
        private readonly FixTagDoneController _fixTagDoneController;
        public IComponent Component { get; }

        /// <summary>
        /// UpdateProperties(null) fills every displayed field. _done is then assigned directly
        /// rather than through Done, so building a row never triggers a write through the
        /// controller.
        /// </summary>
        internal FixTagComponentRowViewModel(IComponent component, IDatabaseProvider databaseProvider, FixTagDoneController fixTagDoneController)
        {
            _databaseProvider = databaseProvider;
            _fixTagDoneController = fixTagDoneController;
            Component = component;
            UpdateProperties();
            _done = component.GetBoolProperty("FixtagDone");
        }

        /// <summary>
        /// Returns a lookup Code for a property that holds a GUID. A parseable value is looked up,
        /// and a missing lookup yields null. A property with no value whose type name contains
        /// "guid" (case-insensitive) yields an empty string. Every other case, including an unknown
        /// property name or a non-GUID value, yields null.
        /// </summary>
        public string? GetLookupValue(string? propertyName)
        {
            if (!Component.ComponentProperties.TryGetValue(propertyName, out var componentProperty))
            {
                return null;
            }
            
            if (!string.IsNullOrWhiteSpace(componentProperty.Value) && Guid.TryParse(componentProperty.Value, out var id))
            {
                return _databaseProvider.GetMobileDatabase().Lookups.Get(id)?.Code;
            }
            if (componentProperty.Type.Contains("guid", StringComparison.OrdinalIgnoreCase) && (componentProperty.Value == null || componentProperty.Value == Guid.Empty.ToString()))
            {
                return string.Empty;
            }
            return null;
        }

        public void UpdateProperties(string? propertyName = null)
        {
            // A null name refreshes all fields at once. A name that matches no case leaves every
            // field untouched.
            switch (propertyName)
            {
                case null:
                    Type = GetLookupValue("Type");
                    SubType = GetLookupValue("SubType");
                    ComponentSize = GetLookupValue("ComponentSize");
                    ReferenceEquipmentNumber = GetLookupValue("ReferenceEquipmentNumber");
                    LocationDescription = Component.GetPropertyValueOrEmpty("LocationDescription");
                    // GetLastMonitored may return null, and the null-conditional call keeps
                    // LastMonitored null in that case.
                    LastMonitored = GetLastMonitored()?.ToLocalTime();
                    break;
                case "Type":
                    Type = GetLookupValue("Type");
                    break;
                case "SubType":
                    SubType = GetLookupValue("SubType");
                    break;
                case "ComponentSize":
                    ComponentSize = GetLookupValue("ComponentSize");
                    break;
                case "ReferenceEquipmentNumber":
                    ReferenceEquipmentNumber = GetLookupValue("ReferenceEquipmentNumber");
                    break;
                case "LocationDescription":
                    LocationDescription = Component.GetPropertyValueOrEmpty("LocationDescription");
                    break;
                case "LastMonitored":
                    LastMonitored = GetLastMonitored()?.ToLocalTime();
                    break;
            }
        }

        public string? Tag => Component.Tag;

        public string? Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public string? SubType
        {
            get => _subType;
            set => SetProperty(ref _subType, value);
        }

        public string? SubSubType
        {
            get => _subSubType;
            set => SetProperty(ref _subSubType, value);
        }

        public string? ComponentSize
        {
            get => _componentSize;
            set => SetProperty(ref _componentSize, value);
        }

        public string? ReferenceEquipmentNumber
        {
            get => _referenceEquipmentNumber;
            set => SetProperty(ref _referenceEquipmentNumber, value);
        }

        public string? LocationDescription
        {
            get => _locationDescription;
            set => SetProperty(ref _locationDescription, value);
        }

        public DateTime? LastMonitored
        {
            get => _lastMonitored;
            set => SetProperty(ref _lastMonitored, value);
        }

        /// <summary>
        /// Picks the most recent of the last M21 and last Avo inspection times. If only one exists,
        /// that one is returned. If neither exists, the result is null. Example: M21 at 09:00 and
        /// Avo at 14:00 gives 14:00.
        /// </summary>
        private DateTime? GetLastMonitored()
        {
            var jObservation = Component.LastM21Inspection?.UtcDateTime;
            var avoObservation = Component.LastAvoInspection?.TimeStamp;
            if (avoObservation == null && jObservation == null)
            {
                return null;
            }
            if (avoObservation == null)
            {
                return jObservation;
            }
            if (jObservation == null)
            {
                return avoObservation;
            }
            return jObservation > avoObservation ? jObservation : avoObservation;
        }

        public bool Done
        {
            get => _done;
            set
            {
                // Setting the current value again returns early, so no redundant write is sent to
                // the controller.
                if (value == _done)
                {
                    return;
                }
                SetProperty(ref _done, value);
                // The write is fire-and-forget: the setter returns immediately. The cast to the
                // concrete Component happens inside the task, so a failed cast or write does not
                // reach the caller of the setter.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await _fixTagDoneController.SetFixTagDone((Component)Component, value);
                });
            }
        }

        private bool _done;

        /// <summary>
        /// A null name, an unknown property or an unedited property all give false.
        /// </summary>
        public bool IsEdited(string? propertyName) => propertyName != null
                                                      && Component.ComponentProperties.TryGetValue(propertyName, out var componentProperty)
                                                      && componentProperty.IsEdited;

        private string? _type;
        private string? _subType;
        private string? _subSubType;
        private string? _componentSize;
        private string? _referenceEquipmentNumber;
        private string? _locationDescription;
        private DateTime? _lastMonitored;
    }
}
