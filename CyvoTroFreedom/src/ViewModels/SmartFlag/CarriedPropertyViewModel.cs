/*
 * Holds one field name and value pair, plus a flag saying whether it is carried, and raises change
 * notifications through BindableBase. The delete command publishes this instance on an aggregated
 * event so that any subscriber can act on it.
 */
using Prism.Mvvm;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using CyvoTro.Freedom.Events;
using Newtonsoft.Json;

namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
    public class CarriedPropertyViewModel: BindableBase
    {
        private string _fieldName;
        public string FieldName
        { 
            get { return _fieldName; }
            set { SetProperty(ref _fieldName, value); }
        }

        private string _value;
        public string Value
        {
            get { return _value; }
            set { SetProperty(ref _value, value); }
        }

        /// <summary>
        /// Starts as true, because field initializers also run under the parameterless constructor.
        /// </summary>
        private bool _carryProperty = true;

        public bool CarryProperty
        {
            get { return _carryProperty; }
            set { SetProperty(ref _carryProperty, value); }
        }

        /// <summary>
        /// Keeps the command out of Json.NET output, so only the field name, value and flag are
        /// written.
        /// </summary>
        [JsonIgnore]
        public DelegateCommand DeleteCommand { get; }

        private readonly IEventAggregator _eventAggregator;
        public CarriedPropertyViewModel(IEventAggregator eventAggregator, string fieldName, string value)
        {
            _eventAggregator = eventAggregator;

            FieldName = fieldName;
            Value = value;

            // Publishes this instance itself, so subscribers receive the exact object whose delete
            // was requested.
            DeleteCommand = new DelegateCommand(() => _eventAggregator.GetEvent<CarriedPropertyDeleteRequestedEvent>().Publish(this));
        }

        /// <summary>
        /// used during serialization
        /// </summary>
        public CarriedPropertyViewModel() { }
    }
}
