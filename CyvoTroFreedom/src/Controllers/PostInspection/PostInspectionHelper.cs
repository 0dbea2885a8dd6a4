/*
 * Runs the post-inspection controllers in ascending Priority order over one shared state, each
 * receiving the state the previous one returned. A controller that sets StopProcessing ends the
 * chain early.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Controllers.PostInspection
{
    public static class PostInspectionHelper
    {
        public static async Task<(bool Fail, bool Retest)> StartPostInspectionFlow(ILoggingService loggingService, IEnumerable<IPostInspectionController> controllers, ComponentInspection m21Inspection, AVOInspection avoInspection, IComponent component)
        {
            // A null controller list reports failure without building any state.
            if (controllers == null)
            {
                return (true, false);
            }

            var state = new PostInspectionState
            {
                AvoInspection = avoInspection,   
                M21Inspection = m21Inspection,  
                Component = component
            };
            
            //sort controllers by priority
            foreach (var controller in controllers.OrderBy(c => c.Priority))
            {
                
                loggingService.Info($"Started post inspection processing for controller {controller.Name}");
                state = await controller.HandleInspection(state);
                if (state.StopProcessing)
                {
                    loggingService.Info($"Stopping post inspection processing for controller {controller.Name}");
                    // Stopping is not reported as a failure, and no retest is requested even if
                    // PerformRetest was set.
                    return (false,false);
                }
                loggingService.Info($"Finished post inspection processing for controller {controller.Name}");
            }
            loggingService.Info("All post inspection processing controllers have completed");
            // Retest is whatever the controllers left in PerformRetest.
            return(false, state.PerformRetest);
        }
    }
}
