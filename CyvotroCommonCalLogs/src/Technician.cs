/*
 * Holds a technician's id, name, creation time and optional retirement time as a protobuf-net
 * contract, raising PropertyChanged when a setter changes a value; ToString returns the name.
 */
using System;
using System.ComponentModel;
using ProtoBuf;

namespace Cyvotro.Common.CalLogs
{
	[ProtoContract]
	public class Technician : ITechnician
	{
		/// <summary>
		/// Stays null until TechnicianId is assigned. Reading TechnicianId on a new instance, which
		/// serialization also does, returns 0.
		/// </summary>
		private int? _id;
		private string _name;
		private DateTime _createDateTime;
		private DateTime? _retiredDateTime;

		[ProtoMember(1, IsRequired = true)]
		public int TechnicianId
		{
			// Assigning 0 to a new instance still moves _id from null to 0 and raises the event,
			// although the getter already returned 0.
			get { return _id ?? 0; }
			set
			{
				if (_id != value)
				{
					_id = value;
					OnPropertyChanged("TechnicianId");
				}
			}
		}
		[ProtoMember(2, IsRequired = true)]
		public string TechnicianName
		{
			get { return _name; }
			set
			{
				// Null or empty input is ignored, so once set the name cannot be cleared through
				// this setter; a new instance keeps the empty string from the constructor, which
				// ToString then returns.
				if (!string.IsNullOrEmpty(value) && _name != value)
				{
					_name = value;
					OnPropertyChanged("TechnicianName");
				}
			}
		}
		[ProtoMember(3, IsRequired = true)]
		public DateTime TechnicianCreatedDateTime
		{
			get { return _createDateTime; }
			set
			{
				if (_createDateTime != value)
				{
					_createDateTime = value;
					OnPropertyChanged("TechnicianCreatedDateTime");
				}
			}
		}
		[ProtoMember(4)]
		public DateTime? TechnicianRetiredDateTime
		{
			get { return _retiredDateTime; }
			set
			{
				if (_retiredDateTime != value)
				{
					_retiredDateTime = value;
					OnPropertyChanged("TechnicianRetiredDateTime");
				}
			}
		}

		public override string ToString()
		{
			return TechnicianName;
		}


		public Technician()
		{
			_id = null;
			_name = string.Empty;
			// Creation time starts at the current UTC time; because the member is required it is
			// always in the message and replaces this value when read.
			_createDateTime = DateTime.UtcNow;
			_retiredDateTime = null;
		}

		#region INotifyPropertyChanged Implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(String propertyName)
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
