/*
 * Carries one diagnostic alert as a protobuf-net contract: area, source id, creation time, alert
 * type, message, an optional stored id and time, and an acknowledged flag.
 */
using ProtoBuf;
using System.ComponentModel;
using System;

namespace Cyvotro.Common.CalLogs
{
    [ProtoContract]
    public class PhxDiagnosticAlert: IPhxDiagnosticAlert, INotifyPropertyChanged
    {
        /// <summary>
        /// Members marked IsRequired are written to the message even when they hold their default
        /// value; members 6 and 7 are nullable and are left out while null.
        /// </summary>
        [ProtoMember(1, IsRequired=true)]
        public DiagnosticAreaEnum DiagnosticArea { get; set; }
        [ProtoMember(2, IsRequired=true)]
        public string PhxId { get; set; }
        [ProtoMember(3, IsRequired=true)]
        public DateTime CreatedAt { get; set; }
        [ProtoMember(4, IsRequired=true)]
        public AlertTypeEnum AlertType { get; set; }
        [ProtoMember(5, IsRequired=true)]
        public string Message { get; set; }
        [ProtoMember(6)]
        public int? DiagnosticAlertId { get; set; }
        [ProtoMember(7)]
        public DateTime? DiagnosticAlertTime { get; set; }

        private bool acknowledged;
        /// <summary>
        /// Acknowledged is the only member that raises PropertyChanged, and it does so on every
        /// assignment, even when the value stays the same.
        /// </summary>
        [ProtoMember(8, IsRequired = true)]
        public bool Acknowledged
        {
            get
            {
                return this.acknowledged;
            }
            set
            {
                this.acknowledged = value;
                OnPropertyChanged("Acknowledged");
            }
        }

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

    }
}
