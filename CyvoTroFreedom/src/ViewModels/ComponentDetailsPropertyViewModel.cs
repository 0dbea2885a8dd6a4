/*
 * Binds one component property, its value and any suggestion source. It exposes derived flags that
 * the view reads to decide whether nested sub-properties are shown and whether the value is
 * flagged. Setting Value or Suggester also raises change notification for the flags derived from
 * it, so bindings to those flags refresh without separate calls. Sub-properties are kept in a
 * plain list that is created once and never replaced.
 */
using Prism.Mvvm;
using CyvoTro.Freedom.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvoTro.Freedom.ViewModels
{
    public class ComponentDetailsPropertyViewModel : BindableBase
    {
        public string Name { get; set; }

        private string _value;
        /// <summary>
        /// ShowSubProperties and EAndRData both read Value, so they are announced here. Otherwise
        /// the view would keep showing the results computed from the old value.
        /// </summary>
        public string Value { get { return _value; } set { SetProperty(ref _value, value); RaisePropertyChanged("ShowSubProperties"); RaisePropertyChanged("EAndRData"); } }

        private string _suggester;
        /// <summary>
        /// HasSuggestion depends only on Suggester, so it is refreshed whenever a new suggester is
        /// assigned.
        /// </summary>
        public string Suggester { get { return _suggester; } set { SetProperty(ref _suggester, value); RaisePropertyChanged("HasSuggestion"); } }
        public bool HasSuggestion { get { return !string.IsNullOrEmpty(Suggester); } }

        public PropertyType PropertyType { get; set; }

        public ComponentDefinitionProperty ComponentDefinitionProperty { get; set; }

        public Func<string, bool> SubPropertyVisibilitySelector { get; set; }

        /// <summary>
        /// Sub-properties are hidden when there are none. They are shown unconditionally when no
        /// selector is set. Otherwise the current Value is passed to the selector, so a choice such
        /// as a type field can decide whether its nested fields appear.
        /// </summary>
        public bool ShowSubProperties
        {
            get
            {
                if (SubProperties == null || !SubProperties.Any())
                {
                    return false;
                }
                if (SubPropertyVisibilitySelector == null)
                {
                    return true;
                }
                return SubPropertyVisibilitySelector(Value);
            }
        }

        private ComponentDetailsPropertyViewModel _selectedSubProperty = null;
        public ComponentDetailsPropertyViewModel SelectedSubProperty { get { return _selectedSubProperty; } set { SetProperty(ref _selectedSubProperty, value); } }

        public override string ToString()
        {
            // Appends a marker only when the sub-property list has entries, for example "Size = 2,
            // Has Sub Props".
            return Name + " = " + Value + (SubProperties.Any() ? ", Has Sub Props" : "");
        }

        public bool EAndRData
        {
            get
            {
                // True when a required property is blank or whitespace, or when the value is
                // exactly the string form of Guid.Empty. This requires ComponentDefinitionProperty
                // to be assigned before the flag is read.
                return (ComponentDefinitionProperty.IsRequired && string.IsNullOrWhiteSpace(Value)) || Value == Guid.Empty.ToString();
            }
        }

        public List<ComponentDetailsPropertyViewModel> SubProperties { get; } = new List<ComponentDetailsPropertyViewModel>();
    }
}
