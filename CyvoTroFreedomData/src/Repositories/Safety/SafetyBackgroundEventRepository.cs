namespace CyvoTro.Freedom.Data.Repositories.Safety
{
    /// <summary>
    /// Registered by DataModule; nothing resolves it yet.
    /// </summary>
    public class SafetyBackgroundEventRepository
    {
    }
}
