using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
    /// <summary>
    /// Represents a single activity performed by an instrument
    /// </summary>
    [ProtoContract]
    public class Activity : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the notifying properties. Each setter stores the value and raises
        /// PropertyChanged only when the new value differs, so assigning the same value leaves
        /// bound views untouched. The ProtoMember numbers identify each member in serialized data,
        /// not the names. Changing or reusing a number breaks reading data that was already
        /// written.
        /// </summary>
        private int? _id;
        private int? _settingsId;
        private bool? _pass;
        private DateTime _activityTime;
        private ActivityTypeEnum _type;
        private int? _deviceId;
        private float? _h2;
        private int? _devicePort;
        private int? _parentId;
        private List<ActivityResult> _results;
        private List<PhxDiagnosticAlert> _alerts;
        private DateTime? _warmUpStartTime;
        private ProbeTypeEnum _probeType;
        private decimal? _probeFlow;

        /// <summary>
        /// the startup settings file used during the activity
        /// </summary>
        [ProtoMember(1)]
        public int? SettingsId
        {
            get { return _settingsId; }
            set
            {
                if (_settingsId != value)
                {
                    _settingsId = value;
                    OnPropertyChanged("SettingsId");
                }
            }
        }
        /// <summary>
        /// The Activity Id Corresponding to row in the Activity table of the database
        /// </summary>
        [ProtoMember(2)]
        public int? ActivityId 
        {
            get { return _id; }
            set 
            { 
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ActivityId");
                }
            }
        }
        /// <summary>
        /// Type of activity conducted
        /// </summary>
        [ProtoMember(3)]
        public ActivityTypeEnum ActivityType 
        {
            get { return _type; }
            set 
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged("ActivityType");
                }
            }
        }
        /// <summary>
        /// Date and time the activity was conducted (UTC)
        /// </summary>
        [ProtoMember(4)]
        public DateTime ActivityTime 
        {
            get { return _activityTime; }
            set 
            {
                if (_activityTime != value)
                {
                    _activityTime = value;
                    OnPropertyChanged("ActivityTime");
                }
            }
        }
        /// <summary>
        /// The list of results based on the activity type
        /// </summary>
        [ProtoMember(5)]
        public List<ActivityResult> ActivityResults 
        {
            get { return _results; }
            set 
            {
                // This compares references. Assigning a different list raises the event even when
                // the items are equal, while adding to or removing from the current list raises
                // nothing. Null is accepted and replaces the empty list the constructors create.
                if (_results != value)
                {
                    _results = value;
                    OnPropertyChanged("ActivityResults");
                }
            }
        }

        /// <summary>
        /// The reference rules of ActivityResults apply to this list as well.
        /// </summary>
        [ProtoMember(6)]
        public List<PhxDiagnosticAlert> DiagnosticAlerts
        {
            get { return _alerts; }
            set
            {
                if (_alerts != value)
                {
                    _alerts = value;
                    OnPropertyChanged("DiagnosticAlerts");
                }
            }
        }
        /// <summary>
        /// The pass result of the calibration
        /// </summary>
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
        /// The Device Id of the device conducting the activity.
        /// </summary>
        [ProtoMember(8)]
        public int? DeviceId
        {
            get { return _deviceId; }
            set 
            { 
                if (_deviceId != value)
                {
                    _deviceId = value;
                    OnPropertyChanged("DeviceId");
                }
            }
        }

        /// <summary>
        /// The Hydrogen Level during the Activity. May be null
        /// </summary>
        [ProtoMember(9)]
        public float? H2
        {
            get { return _h2; }
            set 
            {
                // A NaN never equals itself, so assigning NaN stores it and raises the event every
                // time.
                if (_h2 != value)
                {
                    _h2 = value;
                    OnPropertyChanged("H2");
                }
            }
        }
        /// <summary>
        /// The Device Port number the device datalogger is connected to [e.g. /dev/ttyS0, COM1, ...]
        /// </summary>
        [ProtoMember(10)]
        public int? DevicePort
        {
            get { return _devicePort; }
            set 
            {
                if (_devicePort != value)
                {
                    _devicePort = value;
                    OnPropertyChanged("DevicePort");
                }
            }
        }
        /// <summary>
        /// The parent's activity Id of a drift verification
        /// </summary>
        [ProtoMember(11)]
        public int? DriftParentActivityId
        {
            get { return _parentId; }
            set 
            {
                if (_parentId != value)
                {
                    _parentId = value;
                    OnPropertyChanged("DriftParentActivityId");
                }
            }
        }

        /// <summary>
        /// Stays null until a warm-up start is recorded; neither constructor sets it.
        /// </summary>
        [ProtoMember(12)]
        public DateTime? WarmUpStartTime
        {
            get { return _warmUpStartTime; }
            set
            {
                if (_warmUpStartTime != value)
                {
                    _warmUpStartTime = value;
                    OnPropertyChanged("WarmUpStartTime");
                }
            }
        }

        [ProtoMember(13)]
        public ProbeTypeEnum ProbeType
        {
            get { return _probeType; }
            set
            {
                if (_probeType != value)
                {
                    _probeType = value;
                    OnPropertyChanged("ProbeType");
                }
            }
        }

        /// <summary>
        /// Decimal equality ignores scale, so 1.0 and 1.00 count as equal. Assigning 1.00 over 1.0
        /// keeps the stored 1.0 and raises nothing.
        /// </summary>
        [ProtoMember(14)]
        public decimal? ProbeFlow
        {
            get { return _probeFlow; }
            set
            {
                if (_probeFlow != value)
                {
                    _probeFlow = value;
                    OnPropertyChanged("ProbeFlow");
                }
            }
        }

        /// <summary>
        /// Settings used when conducting the activity
        /// </summary>
        [ProtoMember(15)]
        public CalSettings Settings { get; set; }
        /// <summary>
        /// Device of conducting the activity
        /// </summary>
        [ProtoMember(16)]
        public PhxDevice Device { get; set; }

        /// <summary>
        /// The type of drift verification
        /// </summary>
        [ProtoMember(17)]
        public DriftTypeEnum? DriftType { get; set; }

        /// <summary>
        /// Defaults to Guid.Empty. This property, Settings, Device and DriftType are
        /// auto-properties and raise no PropertyChanged.
        /// </summary>
        [ProtoMember(18)]
        public Guid SignatureId { get; set; }

        /// <summary>
        /// Creates a new instance of the activity class with default values
        /// </summary>
        public Activity()
        {
            _id = null;
            _settingsId = null;
            _pass = null;
            // Stamped with the construction time in UTC. protobuf-net runs this constructor before
            // filling members, so a member absent from a message keeps these values.
            _activityTime = DateTime.UtcNow;
            _type = ActivityTypeEnum.Seed;
            _deviceId = null;
            _h2 = null;
            _devicePort = null;
            _parentId = null;
			// Lists start empty rather than null, so callers can add to them without a check.
			// protobuf-net appends decoded items to an existing list, so deserialized items land
			// in these.
			_results = new List<ActivityResult>();
			_alerts = new List<PhxDiagnosticAlert>();
            _warmUpStartTime = null;
            _probeType = ProbeTypeEnum.Standard;
            _probeFlow = null;
        }

        /// <summary>
        /// Creates a new instance of the activity class with the specified values.
        /// </summary>
        /// <param name="activityType">The type of activity to be conducted</param>
        public Activity(ActivityTypeEnum activityType)
        {
            _id = null;
            _settingsId = null;
            _pass = null;
            _activityTime = DateTime.UtcNow;
            _deviceId = null;
            _h2 = null;
            _devicePort = null;
            _parentId = null;
            // Only ActivityType differs from the parameterless constructor, which uses Seed.
            _type = activityType;
			_results = new List<ActivityResult>();
			_alerts = new List<PhxDiagnosticAlert>();
            _warmUpStartTime = null;
            _probeType = ProbeTypeEnum.Standard;
            _probeFlow = null;
        }

        #region INotificationPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied first so that a handler removed on another thread between the
            // check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
