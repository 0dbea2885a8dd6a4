namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table FlagIntegerProperty.
    /// </summary>
    public class FlagIntegerProperty : AbstractFlagProperty<int>
    {
    }
}
