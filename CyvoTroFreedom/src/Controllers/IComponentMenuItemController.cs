/*
 * Contract for a component menu entry: label, enabled flag, priority, synchronous action.
 */
namespace CyvoTro.Freedom.Controllers
{
    public interface IComponentMenuItemController
    {
        string MenuLabel { get; }
        bool IsEnabled { get; }
        int Priority { get; }
        void PerformAction(Data.Models.IComponent component);
    }
}
