namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table FlagBooleanProperty.
    /// </summary>
    public class FlagBooleanProperty : AbstractFlagProperty<bool>
    {
    }
}
