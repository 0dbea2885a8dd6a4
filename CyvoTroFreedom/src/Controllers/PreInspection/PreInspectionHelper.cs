/*
 * Runs the pre-inspection controllers for one component and inspection in ascending Priority
 * order, one at a time. As soon as a controller returns false, the rest are skipped and the flow
 * returns false. A null or empty sequence returns true without running anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Controllers.PreInspection
{
    public static class PreInspectionHelper
    {
        public static async Task<bool> StartPreInspectionFlow(ILoggingService loggingService, IEnumerable<IPreInspectionController> controllers, IComponent component, ComponentInspection m21Inspection, AVOInspection avoInspection = null)
        {
            if (controllers == null || !controllers.Any()) return true;
            // With the controllers shown, Priority 1 (tech and profile check) runs before 10
            // (confined space) and 20 (inspection location); equal priorities keep their order.
            foreach(var controller in controllers.OrderBy(c => c.Priority))
            {
                loggingService.Info($"Started pre inspection processing for controller {controller.Name}");
                var result = await controller.PerformAction(component, m21Inspection, avoInspection);
                if (!result)
                {
                    loggingService.Info($"Stopping pre inspection processing for controller {controller.Name}");
                    return false;
                }
                loggingService.Info($"Finished pre inspection processing for controller {controller.Name}");
            }
            loggingService.Info("All pre inspection processing controllers have completed");
            return true;
        }
    }
}
