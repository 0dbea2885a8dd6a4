/*
 * Copies a source's latitude and longitude onto a component whose own latitude and longitude are
 * both zero, then saves the component through the data accessor. In every other case nothing
 * changes and nothing is saved.
 */
using System.Threading.Tasks;
using Cyvotro.Common.Extensions.Numeric;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services;

namespace CyvoTro.Freedom.Extensions
{
    public static class ComponentDataAccessorExtensions
    {
        public static async Task UpdateComponentLocationAsync(
            this IComponentDataAccessor dataAccessor, IHasCoordinates source, Component component)
        {
            if (source.Latitude != null)
            {
                if (source.Longitude != null &&
                    component.Latitude == 0 &&
                    component.Longitude == 0)
                {
                    // Each source value is also checked against 0.0 through DoubleEquals with
                    // 0.0001. The component is changed only when both checks return false.
                    if (!0.0.DoubleEquals(source.Latitude.Value, 0.0001))
                    {
                        if (!0.0.DoubleEquals(source.Longitude.Value, 0.0001))
                        {
                            // if we don't have a lat or lon and the asset does let's grab that for this component
                            component.Latitude = System.Convert.ToDecimal(source.Latitude);
                            component.Longitude = System.Convert.ToDecimal(source.Longitude);
                            await dataAccessor.InsertOrUpdateAsync(component);
                        }
                    }
                }
            }
        }
    }
}
