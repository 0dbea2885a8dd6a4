/*
 * Contract for a component whose data lives in a dictionary of ComponentProperty entries keyed by
 * name, with string and typed getters over those entries. It also exposes identity and type
 * fields, location, leak state, and monitoring and edit flags. It holds inspection histories with
 * their latest entries, and lists of property suggestions for each key.
 */
using System;
using System.Collections.Generic;

namespace CyvoTro.Freedom.Data.Models
{
    public interface IComponent
    {
        IComponent GetCopy();
        Dictionary<string, ComponentProperty> ComponentProperties { get; }
        /// <summary>
        /// A property is added by name, with its type and its value both given as strings.
        /// </summary>
        void AddProperty(string name, string type, string value);
        void EditProperty(string name, string value);
        string GetPropertyValue(string name);
        string GetPropertyValueOrEmpty(string name);
        string GetPropertyType(string name);
        bool IsPropertyValid(string name);
        Guid GetGuidProperty(string name);
        Guid GetGuidPropertyOrDefault(string name);
        decimal GetDecimalProperty(string name);
        int GetIntProperty(string name);
        DateTime GetDateTimeProperty(string name);
        bool GetBoolProperty(string name);

        double Sequence { get; }
        string UnitId { get; }
        Guid ComponentId { get; }
        string Tag { get; }
        Guid Type { get; }
        Guid? SubType { get; }
        Guid? SubSubType { get; }
        Guid ImageDocumentId { get; set; }
        string LeakWorkOrder { get; }
        Guid OGITourPathDocumentId { get; }
        List<string> LeakComments { get; }
        bool IsMonitored { get; }
        bool IsLeaking { get; }
        bool IsRepaired { get; }
        bool IsEdited { get; }
        bool IsNew { get; set; } //not using get only because new components can become upsert
        bool IsUnSaved { get; set; }
        bool IsSubTypeRequired { get; set; }
        decimal Longitude { get; set; }
        decimal Latitude { get; set; }
        decimal TriggerPpm { get; }

        Guid GetMostSubType();
        List<AVOInspection> AVOInspections { get; }
        List<ComponentInspection> ComponentInspections { get; }
        AVOInspection LastAvoInspection { get; }
        ComponentInspection LastM21Inspection { get; }

        /// <summary>
        /// Each key maps to a list, so one key can hold several suggestions; HasSuggestion and
        /// GetLastSuggestion take such a key.
        /// </summary>
        Dictionary<string, List<ComponentPropertySuggestion>> Suggestions { get; set; }

        bool HasSuggestion(string key);
        ComponentPropertySuggestion GetLastSuggestion(string key);
        void AddOrReplaceSuggestion(ComponentPropertySuggestion suggestion);
        bool CheckForDuplicateSuggestions(ComponentPropertySuggestion suggestion);

    }
}
