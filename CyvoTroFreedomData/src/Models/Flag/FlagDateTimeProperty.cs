using System;

namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table FlagDateTimeProperty.
    /// </summary>
    public class FlagDateTimeProperty : AbstractFlagProperty<DateTime>
    {
    }
}
