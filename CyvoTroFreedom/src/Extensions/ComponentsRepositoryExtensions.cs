/*
 * Extension helpers for ComponentRepository2: one fills in a component's coordinates from a source
 * only when the component has none yet, the other filters lite headers by tour membership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Numeric;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Repositories;

namespace CyvoTro.Freedom.Extensions
{
    internal static class ComponentsRepositoryExtensions
    {
        public static async Task UpdateComponentLocationAsync(this ComponentRepository2 componentsRepository, IHasCoordinates source, Component component)
        {
            // Writes only when the component sits at exactly 0,0 and the source has both values.
            if (source.Latitude.HasValue && source.Longitude.HasValue && component.Latitude == 0 && component.Longitude == 0)
            {
                // Both source values must fail DoubleEquals against zero at precision 0.0001, so a
                // source like (0.00005, 12.3) is not copied.
                if (!0D.DoubleEquals(source.Latitude.Value, precision: 0.0001D) && !0D.DoubleEquals(source.Longitude.Value, precision: 0.0001D))
                {
                    component.Latitude = System.Convert.ToDecimal(source.Latitude.Value);
                    component.Longitude = System.Convert.ToDecimal(source.Longitude.Value);
                    await componentsRepository.SaveAsync(component);
                }
            }
        }

        public static IEnumerable<ComponentHeader> GetLiteFromTourIds(this ComponentRepository2 componentRepository, List<Guid> tourIds)
        {
            // Keeps headers sharing at least one tour id with the list, and drops those whose
            // TourIds is null.
            return componentRepository.GetAllLite().Where(c => c.TourIds != null && c.TourIds.Any(tourIds.Contains));
        }
    }
}
