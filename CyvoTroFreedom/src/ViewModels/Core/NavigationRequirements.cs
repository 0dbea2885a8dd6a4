/*
 * Flags for what navigation needs; Database is zero, so it has no bit of its own.
 */
using System;

namespace CyvoTro.Freedom.ViewModels.Core
{
    [Flags]
    internal enum NavigationRequirements
    {
        Database = 0x0000,
        Tech = 0x0001,
    }
}
