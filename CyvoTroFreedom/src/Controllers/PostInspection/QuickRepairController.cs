/*
 * Marks an M21 inspection as a quick repair when its net reading lies between the component's
 * stored quick repair threshold and its trigger level.
 */
using CyvoTro.Freedom.Data;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Controllers.PostInspection
{
    public class QuickRepairController : IPostInspectionController
    {
        private readonly IDatabaseProvider _databaseProvider;

        public QuickRepairController(IDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        public string Name => nameof(QuickRepairController);
        public decimal Priority => 10;

        public async Task<PostInspectionState> HandleInspection(PostInspectionState state)
        {
            if (state.M21Inspection == null || state.Component == null || !state.M21Inspection.MaxReading.HasValue)
            {
                return state;
            }
            
            var quickRepairThreshold = await _databaseProvider.GetMobileDatabase().ComponentQuickRepairThresholds.GetAsync(state.M21Inspection.ComponentId);
            
            // A component with no stored threshold is never a quick repair.
            if (!quickRepairThreshold.HasValue)
            {
                return state;
            }
            var netPpm = state.M21Inspection.MaxReading.Value;

            if (state.M21Inspection.BackgroundReading != null)
            {
                netPpm -= state.M21Inspection.BackgroundReading.Value;
            }

            // Net is MaxReading minus BackgroundReading when present. With max 600, threshold 400,
            // TriggerPpm 500: background 100 gives 500, not below 500, so no quick repair;
            // background 150 gives 450, which qualifies.
            if (netPpm >= quickRepairThreshold.Value && (decimal)netPpm < state.Component.TriggerPpm)
            {
                state.IsQuickRepair = true;
            }
            return state;
        }
    }
}
