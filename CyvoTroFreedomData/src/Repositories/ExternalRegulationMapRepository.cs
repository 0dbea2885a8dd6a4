namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// Registered by DataModule; nothing resolves it yet.
    /// </summary>
    public class ExternalRegulationMapRepository
    {
    }
}
