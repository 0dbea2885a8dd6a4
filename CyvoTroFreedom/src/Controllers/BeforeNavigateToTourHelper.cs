/*
 * Runs each before-navigate controller in ascending Priority order, awaiting them one at a time
 * and logging each start and finish. The first controller whose PerformAction returns false stops
 * the loop, and the whole flow returns false. A null or empty list returns true, and so does a run
 * in which every controller succeeds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Controllers
{
    public static class BeforeNavigateToTourHelper
    {
        public static async Task<bool> StartBeforeNavigateFlow(ILoggingService loggingService, List<IBeforeNavigateToTourController> controllers, List<ComponentHeader> components)
        {
            if (controllers == null || !controllers.Any()) return true;
            // OrderBy is stable, so controllers with equal Priority keep their list order.
            foreach(var controller in controllers.OrderBy(c => c.Priority))
            {
                loggingService.Info($"Started before navigate processing for controller {controller.Name}");
                var result = await controller.PerformAction(components);
                if (!result)
                {
                    loggingService.Info($"Stopping before navigate processing for controller {controller.Name}");
                    return false;
                }
                loggingService.Info($"Finished before navigate processing for controller {controller.Name}");
            }
            loggingService.Info("All before navigate processing controllers have completed");
            return true;
        }
    }
}
