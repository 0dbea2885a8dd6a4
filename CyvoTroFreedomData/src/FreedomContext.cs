/*
 * Holds mutable session state: the current technician, the last change reason and scanned tag,
 * location-warning times, and connected or manually chosen analyzer settings. Reset clears only
 * the part tied to the current inspection.
 */
using System;
using CyvoTro.Freedom.Data.DataAccessors;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.Data
{
    public class FreedomContext
    {
        public ChateauUser CurrentTech { get; set; }

        public Guid? LastChangeReasonId { get; set; }

        public DateTime? LastNoLocationNotifyTime { get; set; }

        public DateTime? LastPoorLocationNotifyTime { get; set; }

        public bool PoorLocationUsed { get; set; }

        public Guid? NextInspectionAvoRetestComponentId { get; set; }

        public string LastScannedTag { get; set; }

        public bool ConnectedAnalyzerCalibrated { get; set; }

        public Analyzer SelectedManualAnalyzer { get; set; }

        public decimal? ManualBackgroundPpm { get; set; }

        public bool? ConnectedAnalyzerPassedCalibration { get; set; }

        public string ProbeType { get; set; }

        /// <summary>
        /// CurrentTech, ConnectedAnalyzerCalibrated, ConnectedAnalyzerPassedCalibration and
        /// ProbeType keep their values through Reset. The nullable fields go back to null and
        /// PoorLocationUsed goes back to false.
        /// </summary>
        public void Reset()
        {
            LastChangeReasonId = null;
            LastNoLocationNotifyTime = null;
            LastPoorLocationNotifyTime = null;
            PoorLocationUsed = false;
            NextInspectionAvoRetestComponentId = null;

            LastScannedTag = null;

            SelectedManualAnalyzer = null;
            ManualBackgroundPpm = null;
        }
    }
}
