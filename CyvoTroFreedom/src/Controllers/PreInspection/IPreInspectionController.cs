using CyvoTro.Freedom.Data.Models;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.PreInspection
{
    public interface IPreInspectionController
    {
        string Name { get; }
        /// <summary>
        /// Decimal, so a new controller can take a priority between two existing ones.
        /// </summary>
        decimal Priority { get; }

        /// <summary>
        /// Returns true to continue to next step, false to exit loop
        /// </summary>
        Task<bool> PerformAction(IComponent component, ComponentInspection m21Inspection, AVOInspection avoInspection);

    }
}
