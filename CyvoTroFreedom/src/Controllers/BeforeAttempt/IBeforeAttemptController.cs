/*
 * Contract each before-attempt step implements. BeforeAttemptHelper orders steps by ascending
 * Priority and stops at the first false.
 */
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.BeforeAttempt
{
    public interface IBeforeAttemptController
    {
        string Name { get; }
        decimal Priority { get; }
        Task<bool> PerformAction(Data.Models.IComponent component, Data.Models.ComponentInspection m21Inspection, Data.Models.AVOInspection avoInspection);
    }
}
