using System;
using System.Linq;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data
{
    /// <summary>
    /// Makes new, unsaved components shaped by the open database's property definitions.
    /// </summary>
    public class ComponentFactory
    {
        private readonly IDatabaseProvider _databaseProvider;

        public ComponentFactory(IDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// A component with a new Id, marked new, added now and suggested by the technician, with
        /// one empty property per definition and per property set on creation.
        /// </summary>
        public Component CreateNewComponent(Guid techId)
        {
            var component = new Component();
            var id = Guid.NewGuid();
            component.AddProperty(KnownProperty.Id, "guid", id.ToString());
            component.ComponentProperties[KnownProperty.Id].Id = id;
            component.IsNew = true;
            component.AddProperty(KnownProperty.DateAdded, "datetime", DateTime.UtcNow.ToString("o"));
            component.AddProperty(KnownProperty.Suggester, "guid", techId.ToString());
            foreach (var definition in _databaseProvider.GetMobileDatabase().ComponentPropertyDefinitions.GetAll()
                         .Where(d => !component.ComponentProperties.ContainsKey(d.Name)))
            {
                component.AddProperty(definition.Name, definition.Type, null);
                component.ComponentProperties[definition.Name].LookupType = definition.Source;
            }
            foreach (var name in KnownProperty.CreateProperties.Where(n => !component.ComponentProperties.ContainsKey(n)))
            {
                component.AddProperty(name, name.EndsWith("Date") || name.EndsWith("Available") ? "datetime" : name.EndsWith("Id") ? "guid" : "string", null);
            }
            return component;
        }
    }
}
