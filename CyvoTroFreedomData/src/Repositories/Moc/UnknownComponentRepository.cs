namespace CyvoTro.Freedom.Data.Repositories.Moc
{
    /// <summary>
    /// Registered by DataModule; nothing resolves it yet.
    /// </summary>
    public class UnknownComponentRepository
    {
    }
}
