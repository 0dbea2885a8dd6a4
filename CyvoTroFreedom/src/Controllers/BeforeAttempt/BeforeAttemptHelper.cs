/*
 * Runs before-attempt controllers one at a time and stops at the first controller that declines.
 */
using Cyvotro.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.BeforeAttempt
{
    public static class BeforeAttemptHelper
    {
        /// <summary>
        /// Runs all of the IBeforeAttemptController objects in order of priority.
        /// </summary>
        /// <returns>True if the attempt should continue, false if it should be aborted.</returns>
        public static async Task<bool> StartBeforeAttemptFlow(ILoggingService loggingService,
            IEnumerable<IBeforeAttemptController> controllers,
            Data.Models.IComponent component,
            Data.Models.ComponentInspection m21Inspection,
            Data.Models.AVOInspection avoInspection)
        {
            // A null or empty controller sequence lets the attempt go ahead. The sequence is
            // enumerated again below, so it must yield the same items twice.
            if (controllers == null || !controllers.Any())
            {
                return true;
            }

            // The sort is ascending and stable, so controllers with equal Priority keep their
            // enumeration order.
            foreach (var controller in controllers.OrderBy(c => c.Priority))
            {
                loggingService.Info($"Started before attempt processing for controller {controller.Name}");
                var shouldContinue = await controller.PerformAction(component, m21Inspection, avoInspection);
                // Later controllers never run once one returns false.
                if (!shouldContinue)
                {
                    loggingService.Info($"Stopping before attempt processing for controller {controller.Name}");
                    return false;
                }
                loggingService.Info($"Finished before attempt processing for controller {controller.Name}");
            }

            loggingService.Info($"All before attempt processing controllers have completed");

            return true;
        }
    }
}
