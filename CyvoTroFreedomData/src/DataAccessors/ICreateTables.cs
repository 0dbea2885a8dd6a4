/*
 * Lets each data accessor create its own tables through one awaitable call.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Data.DataAccessors
{
    public interface ICreateTables
    {
        Task CreateTablesAsync();
    }
}
