/*
 * Contract for reading and writing components, their property suggestions and their tags, filtered
 * by tour, tag, location unit or search criteria. Because it extends ICreateTables, each
 * implementation also creates its own tables. Several queries return ComponentHeader rows instead
 * of full Component objects. Some exist in both synchronous and async forms, such as
 * GetLiteForTours and GetLiteForToursAsync.
 */
using CyvoTro.Freedom.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public interface IComponentDataAccessor : ICreateTables
    {
        Task ReplacePropertyValueIdAsync(Guid oldId, Guid newId);
        Task<List<Guid>> GetNewIdsAsync();
        Task<List<Guid>> GetNewAndModifiedIdsAsync();
        Task<List<Component>> GetFixFagDoneAsync();
        /// <summary>
        /// Properties arrive grouped under a Guid key, and sqlCommand defaults to the text
        /// "INSERT".
        /// </summary>
        Task InsertByPropertyGroupingAsync(IEnumerable<IGrouping<Guid, ComponentProperty>> group, string sqlCommand = "INSERT");
        Task InsertAllAsync<TComponent>(ICollection<TComponent> components) where TComponent : IComponent;
        Task InsertOrUpdateAllSuggestionsAsync(List<ComponentPropertySuggestion> suggestions);
        Task<Dictionary<Guid, Guid>> GetDocumentComponentMapAsync();
        Task<List<ComponentPropertySuggestion>> GetAllSuggestionsAsync();
        Task<List<IComponent>> GetNewAsync();
        Task<List<IComponent>> GetAllAsync();
        Task<List<Component>> GetByTagAsync(string tag);
        Task InsertOrUpdateAsync(IEnumerable<Component> components);
        Task InsertOrUpdateAsync(Component component);
        Task InsertOrUpdateSuggestionAsync(ComponentPropertySuggestion suggestion);
        Task<List<string>> GetAllTagsAsync();
        /// <summary>
        /// Scopes is a flags value, so search areas can be combined, and params lets callers pass
        /// any number of criteria, including none.
        /// </summary>
        Task<List<Component>> SearchAsync(SearchScopes scopes, params SearchCriteria[] searchCriteria);
        Task DeleteAsync(Component component);
        void Delete(Component component);
        void RemoveMatchingSuggestions(Guid componentId, string name);
        Task<List<Component>> GetForToursAsync(IEnumerable<Guid> tourIds);
        List<ComponentHeader> GetLiteForTours(IEnumerable<Guid> tourIds);
        ComponentHeader GetLite(string tag, Guid locationUnitId);
        Task<Component> GetAsync(Guid componentId);
        Task<Component> GetAsync(string tag, Guid locationUnitId);
        Task<List<string>> GetTagsAsync(Guid locationUnitId);
        List<ComponentHeader> GetAllLite();
        bool IsTourComplete(Guid componentId, List<Guid> tourIds);
        Task<List<ComponentHeader>> GetLiteForToursAsync(IEnumerable<Guid> tourIds);
    }
}
