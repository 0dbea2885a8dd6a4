using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cyvotro.Common.Util.Comparers;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// A component: its values are the ComponentProperties, keyed by property name (case is
    /// ignored), with its inspections, suggestions and the inspection reasons still open.
    /// </summary>
    public class Component : IComponent
    {
        public Dictionary<string, ComponentProperty> ComponentProperties { get; set; } = new Dictionary<string, ComponentProperty>(new CaseInsensitiveComparer());
        public Dictionary<string, List<ComponentPropertySuggestion>> Suggestions { get; set; } = new Dictionary<string, List<ComponentPropertySuggestion>>(new CaseInsensitiveComparer());
        public List<AVOInspection> AVOInspections { get; set; } = new List<AVOInspection>();
        public List<ComponentInspection> ComponentInspections { get; set; } = new List<ComponentInspection>();
        public List<InspectionWhy> InspectionWhys { get; set; } = new List<InspectionWhy>();
        public List<Attempt> Attempts { get; set; } = new List<Attempt>();
        /// <summary>
        /// Comments on the open leak, oldest first; no stored column fills them.
        /// </summary>
        public List<string> LeakComments { get; set; } = new List<string>();
        public bool IsUnSaved { get; set; }
        public bool IsSubTypeRequired { get; set; }

        public Guid ComponentId => GetGuidPropertyOrDefault(KnownProperty.Id);
        public string Tag => GetPropertyValueOrEmpty(KnownProperty.Tag);
        public string UnitId => GetPropertyValueOrEmpty(KnownProperty.LocationUnit);
        public double Sequence => (double)ParseDecimal(KnownProperty.RouteSequence);
        public Guid Type => GetGuidPropertyOrDefault(KnownProperty.Type);
        public Guid? SubType => NullIfEmpty(GetGuidPropertyOrDefault(KnownProperty.SubType));
        public Guid? SubSubType => NullIfEmpty(GetGuidPropertyOrDefault(KnownProperty.SubSubType));
        public string LeakWorkOrder => GetPropertyValueOrEmpty(KnownProperty.LeakWorkOrder);
        public Guid OGITourPathDocumentId => GetGuidPropertyOrDefault(KnownProperty.OGITourPathDocumentId);
        public decimal TriggerPpm => ParseDecimal(KnownProperty.TriggerPpm);
        public string ComponentProfile => GetPropertyValueOrEmpty(KnownProperty.Profile);
        public string LocationDescription => GetPropertyValueOrEmpty(KnownProperty.LocationDescription);
        public string ProfileChangeReasonId => GetPropertyValueOrEmpty(KnownProperty.ProfileChangeReasonId);
        public string PendingComponentProfileChangeReasonId => GetPropertyValueOrEmpty(KnownProperty.PendingComponentProfileChangeReasonId);
        public string PendingComponentProfileDate => GetPropertyValueOrEmpty(KnownProperty.PendingComponentProfileDate);
        public string PendingComponentProfileId => GetPropertyValueOrEmpty(KnownProperty.PendingComponentProfileId);

        public Guid ImageDocumentId
        {
            get => GetGuidPropertyOrDefault(KnownProperty.ImageDocumentId);
            set => SetProperty(KnownProperty.ImageDocumentId, "guid", value.ToString());
        }

        /// <summary>
        /// A component read from the database carries an IsNew property only when it is new.
        /// </summary>
        public bool IsNew
        {
            get => GetBoolProperty(KnownProperty.IsNew);
            set => SetProperty(KnownProperty.IsNew, "bool", value.ToString());
        }

        public decimal Latitude
        {
            get => ParseDecimal(KnownProperty.Latitude);
            set => SetProperty(KnownProperty.Latitude, "decimal", value.ToString(CultureInfo.InvariantCulture));
        }

        public decimal Longitude
        {
            get => ParseDecimal(KnownProperty.Longitude);
            set => SetProperty(KnownProperty.Longitude, "decimal", value.ToString(CultureInfo.InvariantCulture));
        }

        public bool IsEdited => ComponentProperties.Values.Any(p => p.IsEdited);

        /// <summary>
        /// Monitored once no inspection reason is left open.
        /// </summary>
        public bool IsMonitored => !InspectionWhys.Any();

        /// <summary>
        /// Leaking when the last M21 found a leak, or the last AVO failed after the last M21.
        /// </summary>
        public bool IsLeaking => LastM21Inspection?.IsLeak == true
                                 || (LastAvoInspection is { Pass: false } avo && (LastM21Inspection == null || avo.TimeStamp > LastM21Inspection.UtcDateTime));

        /// <summary>
        /// Repaired when it no longer leaks but an earlier inspection found a leak and a repair
        /// attempt followed it.
        /// </summary>
        public bool IsRepaired => !IsLeaking
                                  && ComponentInspections.Where(i => i.IsLeak == true).Select(i => i.UtcDateTime)
                                      .Concat(AVOInspections.Where(i => !i.Pass).Select(i => (DateTime?)i.TimeStamp))
                                      .Any(leak => Attempts.Any(a => a.DatePerformed > leak));

        public AVOInspection LastAvoInspection => AVOInspections.OrderBy(i => i.TimeStamp).LastOrDefault();

        public ComponentInspection LastM21Inspection => ComponentInspections.OrderBy(i => i.UtcDateTime).LastOrDefault();

        public IComponent GetCopy()
        {
            return new Component
            {
                ComponentProperties = ComponentProperties.Values.ToDictionary(p => p.Name, p => new ComponentProperty
                {
                    PropertyId = p.PropertyId, Id = p.Id, Name = p.Name, Type = p.Type, Value = p.Value,
                    OriginalValue = p.OriginalValue, LookupType = p.LookupType, LookupLabel = p.LookupLabel,
                }, new CaseInsensitiveComparer()),
                Suggestions = Suggestions.ToDictionary(s => s.Key, s => s.Value.ToList(), new CaseInsensitiveComparer()),
                AVOInspections = AVOInspections.ToList(),
                ComponentInspections = ComponentInspections.ToList(),
                InspectionWhys = InspectionWhys.ToList(),
                Attempts = Attempts.ToList(),
                LeakComments = LeakComments.ToList(),
                IsUnSaved = IsUnSaved,
                IsSubTypeRequired = IsSubTypeRequired,
            };
        }

        public void AddProperty(string name, string type, string value)
        {
            ComponentProperties.Add(name, new ComponentProperty
            {
                PropertyId = Guid.NewGuid(), Id = ComponentId, Name = name, Type = type, Value = value,
            });
        }

        public void EditProperty(string name, string value) => ComponentProperties[name].Value = value;

        /// <summary>
        /// Throws KeyNotFoundException for a property the component does not have.
        /// </summary>
        public string GetPropertyValue(string name) => ComponentProperties[name].Value;

        public string GetPropertyValueOrEmpty(string name) =>
            ComponentProperties.TryGetValue(name, out var p) ? p.Value ?? string.Empty : string.Empty;

        public string GetPropertyType(string name) => ComponentProperties[name].Type;

        /// <summary>
        /// True when the component has the property, whether or not it holds a value.
        /// </summary>
        public bool IsPropertyValid(string name) => ComponentProperties.ContainsKey(name);

        public Guid GetGuidProperty(string name) =>
            Guid.TryParse(GetPropertyValue(name), out var id) ? id : Guid.Empty;

        public Guid GetGuidPropertyOrDefault(string name) =>
            Guid.TryParse(GetPropertyValueOrEmpty(name), out var id) ? id : Guid.Empty;

        public decimal GetDecimalProperty(string name) =>
            decimal.Parse(GetPropertyValue(name), NumberStyles.Any, CultureInfo.InvariantCulture);

        public int GetIntProperty(string name) => int.Parse(GetPropertyValue(name), CultureInfo.InvariantCulture);

        public DateTime GetDateTimeProperty(string name) => DateTime.Parse(GetPropertyValue(name), CultureInfo.InvariantCulture);

        /// <summary>
        /// False when the property is absent or does not read as a boolean.
        /// </summary>
        public bool GetBoolProperty(string name) => bool.TryParse(GetPropertyValueOrEmpty(name), out var b) && b;

        public Guid GetMostSubType() => SubSubType ?? SubType ?? Type;

        public bool HasSuggestion(string key) => Suggestions.TryGetValue(key, out var list) && list.Any();

        /// <summary>
        /// The most recent suggestion for the property; null when there is none.
        /// </summary>
        public ComponentPropertySuggestion GetLastSuggestion(string key) =>
            Suggestions.TryGetValue(key, out var list) ? list.OrderBy(s => s.SuggestedDate).LastOrDefault() : null;

        /// <summary>
        /// Adds the suggestion under its property name. It replaces the entry with the same
        /// SuggestionId and any pending one, so one pending entry per property is kept and an
        /// approved one leaves none.
        /// </summary>
        public void AddOrReplaceSuggestion(ComponentPropertySuggestion suggestion)
        {
            if (!Suggestions.TryGetValue(suggestion.Name, out var list))
            {
                Suggestions[suggestion.Name] = list = new List<ComponentPropertySuggestion>();
            }
            list.RemoveAll(s => s.SuggestionId == suggestion.SuggestionId || IsPending(s));
            list.Add(suggestion);
        }

        /// <summary>
        /// True when another suggestion for the same property is still pending.
        /// </summary>
        public bool CheckForDuplicateSuggestions(ComponentPropertySuggestion suggestion) =>
            Suggestions.TryGetValue(suggestion.Name, out var list)
            && list.Any(s => s.SuggestionId != suggestion.SuggestionId && IsPending(s));

        private static bool IsPending(ComponentPropertySuggestion s) => s.ApprovedDate == null && s.Rejected != true;

        private static Guid? NullIfEmpty(Guid id) => id == Guid.Empty ? null : id;

        private decimal ParseDecimal(string name) =>
            decimal.TryParse(GetPropertyValueOrEmpty(name), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

        private void SetProperty(string name, string type, string value)
        {
            if (ComponentProperties.TryGetValue(name, out var p))
            {
                p.Value = value;
            }
            else
            {
                AddProperty(name, type, value);
            }
        }
    }
}
