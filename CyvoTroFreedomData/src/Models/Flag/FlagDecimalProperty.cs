namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table FlagDecimalProperty.
    /// </summary>
    public class FlagDecimalProperty : AbstractFlagProperty<decimal>
    {
    }
}
