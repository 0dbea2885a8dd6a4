using System;
using System.ComponentModel;
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
    /// <summary>
    /// Holds one cylinder's outcome within an activity. Cylinder, DeviceId, ActivityDevicePort,
    /// DriftParentResultId and PpmDrift are auto-properties and raise no PropertyChanged.
    /// </summary>
    [ProtoContract]
    public class ActivityResult : INotifyPropertyChanged
    {
        [ProtoMember(1)]
        public Cylinder Cylinder { get; set; }

        [ProtoMember(2)]
        public int DeviceId { get; set; }

        [ProtoMember(3)]
        public int ActivityDevicePort { get; set; }
        /// <summary>
        /// When the activity result is a drift check, the parent result id 
        /// of the calibration result. Otherwise it is null
        /// </summary>
        [ProtoMember(4)]
        public int? DriftParentResultId { get; set; }
        /// <summary>
        /// When the activity result is a drift check, the parent result ppm
        /// This allows the %drift to be calculated on any reader
        /// </summary>
        [ProtoMember(5)]
        public decimal? PpmDrift { get; set; }


        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion



        /// <summary>
        /// IsRequired makes protobuf-net write the value even when it is the default, so an id of 0
        /// is sent explicitly instead of being omitted.
        /// </summary>
        [ProtoMember(6, IsRequired = true)]
        public int ActivityResultId
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ActivityResultId");
                }
            }
        }
        [ProtoMember(7)]
        public bool? Pass
        {
            get { return _pass; }
            set
            {
                if (_pass != value)
                {
                    _pass = value;
                    OnPropertyChanged("Pass");
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises PropertyChanged on every assignment, even with
        /// an unchanged value.
        /// </summary>
        [ProtoMember(8)]
        public int ActivityId
        {
            get { return _activityId; }
            set 
            { 
                _activityId = value;
                OnPropertyChanged("ActivityId");
            }
        }

        [ProtoMember(9, IsRequired = true)]
        public DateTime ActivityResultStartTime
        {
            get { return _startTime; }
            set 
            {
                if (_startTime != value)
                {
                    _startTime = value;
                    OnPropertyChanged("ActivityResultStartTime");
                }
            }
        }
        [ProtoMember(10, IsRequired = true)]
        public DateTime? ActivityResultEndTime
        {
            get { return _endTime; }
            set 
            { 
                if (_endTime != value)
                {
                    _endTime = value;
                    OnPropertyChanged("ActivityResultEndTime");
                }
            }
        }
        [ProtoMember(11, IsRequired = true)]
        public int CylinderId
        {
            get { return _cylinderId; }
            set
            {
                if (_cylinderId != value)
                {
                    _cylinderId = value;
                    OnPropertyChanged("CylinderId");
                }
            }
        }
        [ProtoMember(12, IsRequired = true)]
        public int ActivityCylinderPort
        {
            get { return _cylinderPort; }
            set
            {
                if (_cylinderPort != value)
                {
                    _cylinderPort = value;
                    OnPropertyChanged("ActivityCylinderPort");
                }
            }
        }
        [ProtoMember(13, IsRequired = true)]
        public decimal ActivityResultPpm
        {
            get { return _partsPerMillion; }
            set
            {
                if (_partsPerMillion != value)
                {
                    _partsPerMillion = value;
                    OnPropertyChanged("ActivityResultPpm");
                }
            }
        }
        /// <summary>
        /// Not required, so a DriftNumber of 0 is left out of the message and the reader keeps its
        /// constructor value of 0.
        /// </summary>
        [ProtoMember(14, IsRequired = false)]
        public int DriftNumber
        {
            get { return _driftNumber; }
            set 
            { 
                if(_driftNumber != value )
                {
                    _driftNumber = value;
                    OnPropertyChanged("DriftNumber");
                }
            }
        }

        private decimal _partsPerMillion;
        private int _cylinderPort;
        private int _cylinderId;
        private DateTime? _endTime;
        private DateTime _startTime;
        private int _activityId;
        private int _id;
        private bool? _pass;
        private int _driftNumber;

        /// <summary>
        /// Creates a new Activity Result each field set to default values
        /// </summary>
        public ActivityResult()
        {
            _id = 0;
            _activityId = 0;
            _startTime = DateTime.UtcNow;
            // End time starts set, not null, so a new result counts as finished.
            // SecondsToAchieveResult gives about zero instead of null until the end time is
            // changed or set to null.
            _endTime = DateTime.UtcNow;
            _cylinderId = 0;
            _cylinderPort = 0;
            _partsPerMillion = 0;
            _pass = null;
            _driftNumber = 0;
        }

        /// <summary>
        /// A null end time is not written to the message, so clear the constructor value before
        /// reading; a written end time then replaces it.
        /// </summary>
        [ProtoBeforeDeserialization]
        private void OnBeforeDeserialization()
        {
            _endTime = null;
        }

        /// <summary>
        /// Returns the number of seconds for the results.  If the result is still pending
        /// (no end time) null is returned
        /// </summary>
        public decimal? SecondsToAchieveResult
        {
            get
            {
                // If the endtime is null then we don't have a valid result
                if (ActivityResultEndTime == null)
                {
                    return null;
                }
                else
                {
                    // calculate the number of seconds
                    TimeSpan diff = ActivityResultEndTime.Value - ActivityResultStartTime;

                    // TotalMilliseconds keeps the fraction, so 90,500 ms gives 90.5 seconds. An
                    // end time earlier than the start gives a negative value.
                    return (decimal)(diff.TotalMilliseconds / 1000.0);
                }
            }
        }
    }
}
