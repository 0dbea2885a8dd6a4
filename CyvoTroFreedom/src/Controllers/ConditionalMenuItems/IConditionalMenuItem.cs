/*
 * Contract for a menu entry with name, icon, priority, enabled flag and async action.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.ConditionalMenuItems
{
    public interface IConditionalMenuItem
    {
        string Name { get; }
        string Icon { get; }
        int Priority { get; }
        bool IsEnabled { get; }
        Task PerformAction();
    }
}
