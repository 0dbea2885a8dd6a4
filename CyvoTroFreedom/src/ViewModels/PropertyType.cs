/*
 * Enumerates the kinds of value a property can hold, from primitives to lookup collections.
 */
using System.Linq;

namespace CyvoTro.Freedom.ViewModels
{
    public enum PropertyType
    {
        String,
        Integer,
        Decimal,
        Boolean,
        Lookup,
        DateTime,
        LookupCollection
    }
}
