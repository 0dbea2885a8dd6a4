using System;

namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table FlagLookupProperty.
    /// </summary>
    public class FlagLookupProperty : AbstractFlagProperty<Guid>
    {
    }
}
