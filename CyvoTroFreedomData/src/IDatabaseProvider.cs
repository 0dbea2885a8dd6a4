/*
 * Hands out the mobile database and the connection database to callers.
 */
namespace CyvoTro.Freedom.Data
{
    public interface IDatabaseProvider
    {
        MobileDatabase GetMobileDatabase();
        ConnectionDatabase GetConnectionDatabase();
    }
}
