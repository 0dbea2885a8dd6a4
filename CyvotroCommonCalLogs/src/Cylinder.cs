/*
 * Holds one gas cylinder's port, target ppm, concentration, type label, dates and cal/drift flags
 * as a protobuf-net contract, and reports changes to bound views through PropertyChanged.
 * Description and Status are computed on each read: Description joins Type and TargetPpm, and
 * Status grades the days between ExpirationDate and the Today field. Today is never set in this
 * class and is not a protobuf member, so a caller has to assign it before reading DaysToExpired or
 * Status for the grade to mean anything.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
    [ProtoContract]
    public class Cylinder : ICylinder, INotifyPropertyChanged
    {
        /// <summary>
        /// Indicates whether this cylinder is being created
        /// </summary>
        public bool IsNewCylinder { get; private set; }
        private int targetPpm;
        private int portNumber;
        private decimal concentration;
        private String type;
        private int? cylinderId;
        private bool isDriftActive;
        private bool isCalActive;

        /// <summary>
        /// Reference date for the expiry math. Left unassigned it is default(DateTime), the
        /// earliest possible date, which makes DaysToExpired very large and Status Valid.
        /// </summary>
        public DateTime Today;

        public Cylinder()
        {
            IsNewCylinder = false;
            targetPpm = 0;
            portNumber = 0;
            concentration = 0;
            type = "Zero";
            cylinderId = null;
            // Both dates start at today's local midnight, so once Today is set to that same day
            // DaysToExpired is 0 and Status is ExpireInThreeDays.
            ExpirationDate = DateTime.Today;
            CertDate = DateTime.Today;
            isCalActive = false;
            isDriftActive = false;
            
        }

        /// <summary>
        /// Same defaults as the parameterless constructor apart from IsNewCylinder, which is not a
        /// protobuf member and so is not carried in a message.
        /// </summary>
        public Cylinder(bool isNewCylinder)
        {
            IsNewCylinder = isNewCylinder;
            targetPpm = 0;
            portNumber = 0;
            concentration = 0;
            type = "Zero";
            cylinderId = null;
            ExpirationDate = DateTime.Today;
            CertDate = DateTime.Today;
            isCalActive = false;
            isDriftActive = false;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        [ProtoMember(1)]
        public int? CylinderId 
        { 
            get
            {
                return cylinderId;
            }
            set 
            { 
                // Only a real change raises the event; the two flag setters below do the same
                // through an early return.
                if(cylinderId != value)
                {
                    cylinderId = value;
                    OnPropertyChanged("CylinderId");
                }
            }
        }
        [ProtoMember(2)]
        public bool IsCalActive
        {
            get 
            {
                return isCalActive;
            }
            set
            {
                if (isCalActive == value)
                {
                    return;
                }

                isCalActive = value;
                OnPropertyChanged("IsCalActive");
            }
        }
        [ProtoMember(3)]
        public bool IsDriftActive
        {
            get 
            {
                return isDriftActive;
            }
            set
            {
                if(isDriftActive == value)
                {
                    return;
                }

                isDriftActive = value;
                OnPropertyChanged("IsDriftActive");
            }
        }

        [ProtoMember(4)]
        public int TargetPpm
        {
            get { return targetPpm; }
            // No equality check here, so every assignment raises events, also one for Description,
            // whose text is built from this value.
            set
            {
                targetPpm = value;
                OnPropertyChanged("TargetPpm");
                OnPropertyChanged("Description");
            }
        }
        [ProtoMember(5)]
        public int PortNumber
        {
            get { return portNumber; }
            set
            {
                portNumber = value;
                OnPropertyChanged("PortNumber");
            }
        }

        public Int32 DaysToExpired
        {
            // TimeSpan.Days drops the fraction toward zero: an expiry 10 hours before Today gives
            // 0, not -1, so a cylinder counts as expired only once a full day has passed.
            get { return (this.ExpirationDate - Today).Days; }
        }
        /// <summary>
        /// The two dates and CustomLabel are plain auto-properties and raise no PropertyChanged.
        /// </summary>
        [ProtoMember(6)]
        public DateTime ExpirationDate { get; set; }
        [ProtoMember(7)]
        public DateTime CertDate { get; set; }

        /// <summary>
        /// Gets or sets the concentration.
        /// </summary>
        /// <value>The concentration.</value>
        [ProtoMember(8)]
        public Decimal Concentration
        {
            get { return concentration; }
            set
            {
                concentration = value;
                OnPropertyChanged("Concentration");
            }
        }


        [ProtoMember(9)]
        public string CustomLabel { get; set; }

        /// <summary>
        /// Has no backing field; the TargetPpm and Type setters raise its change event on its
        /// behalf. With constructor defaults it reads "Zero 0".
        /// </summary>
        public string Description
        {
            get
            {
                return string.Format("{0} {1}", Type, TargetPpm);
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        [ProtoMember(10)]
        public String Type
        {
            get { return type; }
            set
            {
                type = value;
                OnPropertyChanged("Type");
                OnPropertyChanged("Description");
            }
        }

        /// <summary>
        /// Determines the cylinder status: Valid, ExpireInThreeDays, ExpireSoon, Expired
        /// </summary>
        /// <value>The status.</value>
        public CylinderStatus Status
        {
            // Checks run from the lowest threshold up and the first match wins: below 0 is
            // Expired, 0 to 3 ExpireInThreeDays, 4 to 30 ExpireSoon, above 30 Valid. DaysToExpired
            // is recomputed for each test.
            get
            {
                // If this cylinder is already expired
                if (DaysToExpired < 0)
                    return CylinderStatus.Expired;

                // If this cylinder expires in three days
                if (DaysToExpired <= 3)
                    return CylinderStatus.ExpireInThreeDays;

                // If this cylinder expires within 30 days from now
                if (DaysToExpired <= 30)
                    return CylinderStatus.ExpireSoon;

                // Otherwise, this cylinder is valid
                return CylinderStatus.Valid;
            }
        }
    }
}
