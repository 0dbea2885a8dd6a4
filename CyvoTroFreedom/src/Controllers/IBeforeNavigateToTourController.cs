/*
 * Contract for named, prioritised checks that receive component headers; the camera check returns
 * false when the user declines.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers
{
    public interface IBeforeNavigateToTourController
    {
        string Name { get; }
        decimal Priority { get; }
        Task<bool> PerformAction(List<Data.Models.ComponentHeader> components);
    }
}
