/*
 * Bit flags for properties; Required (1 | 32 = 33) always carries the Create bit.
 */
using System;

namespace CyvoTro.Freedom.Data
{
    [Flags]
    public enum KnownPropertyFlags
    {
        None = 0,
        Required = 1 | Create,
        Virtual = 2,
        Hidden = 4,
        ReadOnly = 8,
        Create = 32,
    }
}
