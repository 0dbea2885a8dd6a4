namespace CyvoTro.Freedom.Data.Repositories
{
    /// <summary>
    /// A repository that keeps data in memory; RefreshCache reloads it, lower RefreshOrder first.
    /// </summary>
    public interface ICachedRepository
    {
        int RefreshOrder { get; }
        void RefreshCache();
    }
}
