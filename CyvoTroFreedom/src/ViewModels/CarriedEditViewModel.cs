/*
 * Holds one editable value for a component definition property: the definition fixed at
 * construction, an Apply flag, the raw Value and a separate DisplayValue. Each settable member
 * raises a change notification through Prism's SetProperty.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Mvvm;

namespace CyvoTro.Freedom.ViewModels
{
    public class CarriedEditViewModel : BindableBase
    {
        public CarriedEditViewModel(ComponentDefinitionProperty propertyDef)
        {
            PropertyDef = propertyDef;
        }

        public ComponentDefinitionProperty PropertyDef { get; }

        public bool Apply
        {
            get => _apply;
            set => SetProperty(ref _apply, value);
        }

        public string? Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public string? DisplayValue
        {
            get => _displayValue;
            set => SetProperty(ref _displayValue, value);
        }

        private bool _apply;
        private string? _value;
        private string? _displayValue;
    }
}
