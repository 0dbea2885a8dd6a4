/*
 * Mutable state handed along the post-inspection controllers; flags set by earlier controllers are
 * seen by later ones.
 */
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Controllers.PostInspection
{
    public class PostInspectionState
    {
        public bool StopProcessing { get; set; }
        public ComponentInspection M21Inspection { get; set; }
        public AVOInspection AvoInspection { get; set; }
        public IComponent Component { get; set; }
        public bool IsQuickRepair { get; set; }
        public bool PerformRetest { get; set; }
    }
}
