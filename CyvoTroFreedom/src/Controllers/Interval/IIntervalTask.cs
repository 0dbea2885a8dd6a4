/*
 * Contract for a prioritised task exposing an Interval and an async action.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.Interval
{
    public interface IIntervalTask
    {
        int Interval { get; }
        int Priority { get; }
        Task PerformAction();
    }
}
