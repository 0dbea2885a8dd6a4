/*
 * Holds one set of calibration settings as a protobuf-net contract, where every property carries a
 * fixed field number and is marked required. CreateDefault builds an instance with preset values
 * for callers that have no stored settings. The field numbers, not the property names, identify
 * each value in serialized data, so changing a number makes previously stored data read into the
 * wrong property.
 */
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
    [ProtoContract]
    public class CalSettings : ICalSettings
    {
        #region Implementation of ICalSettings

        /// <summary>
        /// IsRequired = true makes protobuf-net always write this member, even when it holds the
        /// type's default value such as 0 or false.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public int SettingsId { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public double DriftDelta { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public int TimeForStabilization { get; set; }
        /// <summary>
        /// EnableHunting is backed by the explicit field _enableHunting, so protobuf-net reads and
        /// writes it through this getter and setter.
        /// </summary>
        [ProtoMember(4, IsRequired = true)]
        public bool EnableHunting
        {
            get { return _enableHunting; }
            set { _enableHunting = value; }
        }
        [ProtoMember(5, IsRequired = true)]
        public double FlowRangeMax { get; set; }
        [ProtoMember(6, IsRequired = true)]
        public double FlowRangeMin { get; set; }
        [ProtoMember(7, IsRequired = true)]
        public int HydrogenPressure { get; set; }
        [ProtoMember(8, IsRequired = true)]
        public int WarmUpTime { get; set; }
        [ProtoMember(9, IsRequired = true)]
        public int DelayBeforeCal { get; set; }
        [ProtoMember(10, IsRequired = true)]
        public int PostCalPurge { get; set; }
        [ProtoMember(11, IsRequired = true)]
        public int GasTimeOut { get; set; }
        [ProtoMember(12, IsRequired = true)]
        public int ConfirmationPos { get; set; }
        [ProtoMember(13, IsRequired = true)]
        public int ConfirmationNeg { get; set; }
        [ProtoMember(14, IsRequired = true)]
        public double PrePurgeTime { get; set; }
        [ProtoMember(15, IsRequired = true)]
        public int MaxResponseTimeDaily { get; set; }
        [ProtoMember(16, IsRequired = true)]
        public int MaxResponseTimePrecision { get; set; }
        [ProtoMember(17, IsRequired = true)]
        public DriftEnabledEnum DriftEnabled { get; set; }
        [ProtoMember(18, IsRequired = true)]
        public int DriftPos { get; set; }
        [ProtoMember(19, IsRequired = true)]
        public int DriftNeg { get; set; }
        [ProtoMember(20, IsRequired = true)]
        public DriftMethodEnum DriftMethod { get; set; }
        [ProtoMember(21, IsRequired = true)]
        public string SiteId { get; set; }
        [ProtoMember(22, IsRequired = true)]
        public DriftToEnum DriftTo { get; set; }
        [ProtoMember(23, IsRequired = true)]
        public VerbosityLevelFlags LoggingVerbosityLevel { get; set; }
        #endregion


        /// <summary>
        /// Sets every property except SettingsId, which stays 0. PrePurgeTime is given a float
        /// literal that is widened to double on assignment. DriftEnabled, DriftMethod and DriftTo
        /// default to NoonAndEOD, Standard and CylinderPpm, and logging starts at the Error level.
        /// </summary>
        public static CalSettings CreateDefault()
        {
            return new CalSettings() { SiteId = "", DriftDelta = 5, TimeForStabilization = 2, FlowRangeMax = 1.5, FlowRangeMin = 0.5, HydrogenPressure = 1000, WarmUpTime = 30, DelayBeforeCal = 12, PostCalPurge = 15, GasTimeOut = 30, ConfirmationNeg = 2, ConfirmationPos = 2, PrePurgeTime = 0.21f, MaxResponseTimeDaily = 10, MaxResponseTimePrecision = 10, DriftEnabled = DriftEnabledEnum.NoonAndEOD, DriftPos = 10, DriftNeg = 10, DriftMethod = DriftMethodEnum.Standard, DriftTo = DriftToEnum.CylinderPpm, EnableHunting = false, LoggingVerbosityLevel = VerbosityLevelFlags.Error};
        }

        /// <summary>
        /// Backing field for EnableHunting; it starts false, which CreateDefault also sets
        /// explicitly.
        /// </summary>
        private bool _enableHunting;
    }
}
