/*
 * Records when a named lookup set was last updated.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    public interface ILookupTime
    {
        string Name { get; }
        DateTime LastUpdated { get; }
    }
}
