namespace CyvoTro.Freedom.Data.Models.Flag
{
    /// <summary>
    /// Row of table FlagStringProperty.
    /// </summary>
    public class FlagStringProperty : AbstractFlagProperty<string>
    {
    }
}
