/*
 * Holds whole-number inspection defaults: sample time, dwell time and a deflection value in ppm.
 * Their time units are not fixed here.
 */
using System;

namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// Row of table CommonInspectionElements.
    /// </summary>
    public class CommonInspectionElements
    {
        public Guid Id { get; set; }
        public int DefaultSampleTime { get; set; }
        public int DeflectionPpm { get; set; }
        public int DwellTime { get; set; }
    }
}
