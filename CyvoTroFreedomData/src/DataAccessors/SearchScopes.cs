using System;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// Flags values are powers of two so they combine with bitwise OR; None means no scope.
    /// </summary>
    [Flags]
    public enum SearchScopes
    {
        None = 0,
        Properties = 1,
        AllSuggestions = 2,
        LastSuggestion = 4,
        // Names the app searches by: component property values, All adds every suggestion.
        Component = Properties,
        Components = Properties,
        AllComponents = Properties,
        AllToursMobile = Properties,
        LUnit = Properties,
        TagAndNotDeleted = Properties,
        All = Properties | AllSuggestions,
    }
}
