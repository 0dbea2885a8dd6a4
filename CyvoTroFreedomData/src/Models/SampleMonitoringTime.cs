/*
 * Plain row giving a SampleTime for a ComponentTypeId, with optional minimum and maximum sizes; it
 * has no Id of its own.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table SampleMonitoringTime.
    /// </summary>
    public class SampleMonitoringTime
    {
        public Guid ComponentTypeId { get; set; }
        public double? MaxSize { get; set; }
        public double? MinSize { get; set; }
        public int SampleTime { get; set; }
    }
}
