/*
 * Holds one search condition as plain settable properties: a property name, value, match type and
 * case flag.
 */
using CyvoTro.Freedom.Data.Extensions;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public class SearchCriteria
    {
        public string Property { get; set; }
        public string Value { get; set; }
        public MatchType MatchType { get; set; }
        public bool CaseInsensitive { get; set; }
    }
}
