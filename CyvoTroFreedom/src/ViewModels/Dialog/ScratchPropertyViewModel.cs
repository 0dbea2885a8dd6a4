/*
 * View models for one editable property shown in a dialog: its name, value, type, required flag,
 * group, display order and validation state. Setting Value runs Validate, which marks a required
 * property invalid when its value is blank or a placeholder, and then calls ParentValidate so the
 * owner can re-check. The Boolean variant offers Yes/No choices, with a not-set choice when
 * optional, binds by index, and converts the choice to a bool string. The lookup variant adds a
 * list of values and lookup items.
 */
using CyvoTro.Freedom.Data.Models;
using Prism.Mvvm;
using System;
using System.Linq;
using Cyvotro.Common.Extensions.Enumerable;
using CyvoTro.Freedom.Resources;

namespace CyvoTro.Freedom.ViewModels.Dialog
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class ScratchPropertyViewModel : BindableBase
    {
        private string _name;
        private object _value;
        private PropertyType _type;
        private bool _isRequired;
        private string _group;
        private int _displayOrder;
        private bool _invalid;
        private string _validationText;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        public virtual object Value
        {
            get => _value;
            set
            {
                SetProperty(ref _value, value);
                // Validation runs after the new value is stored, so Validate checks the new value
                // rather than the old one.
                Validate();
            }
        }
        public PropertyType Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }
        public bool IsRequired
        {
            get => _isRequired;
            set => SetProperty(ref _isRequired, value);
        }

        public string Group
        {
            get => _group;
            set => SetProperty(ref _group, value);
        }

        public int DisplayOrder
        {
            get => _displayOrder;
            set => SetProperty(ref _displayOrder, value);
        }

        public bool Invalid
        {
            get => _invalid;
            set => SetProperty(ref _invalid, value);
        }

        public string ValidationText
        {
            get => _validationText;
            set => SetProperty(ref _validationText, value);
        }

        protected void Validate()
        {
            // Changing IsRequired alone does not re-run this; only setting Value does. A null
            // Value gives a null string, which counts as empty.
            if (IsRequired && IsEmptyString(Value?.ToString()))
            {
                // The resource text is formatted with the property's Name.
                ValidationText = string.Format(AppResources.NameIsARequiredField, Name);
                Invalid = true;
            }
            else
            {
                ValidationText = null;
                Invalid = false;
            }
            // Called on both branches so the owner can recompute its overall state after any
            // change.
            ParentValidate?.Invoke();
        }

        /// <summary>
        /// The not-set label and the "&lt;None&gt;" text count as empty, just like null or
        /// whitespace, so picking a placeholder does not satisfy a required property.
        /// </summary>
        private bool IsEmptyString(string s) => string.IsNullOrWhiteSpace(s) || s.Equals(AppResources.LTNotSetGT) || s.Equals("<None>");

        public override string ToString()
        {
            return $"{Name} [{Value}], {nameof(IsRequired)} = {IsRequired}, {nameof(Type)} = {Type}";
        }

        /// <summary>
        /// Optional callback set by the owner; Validate skips it when it is null.
        /// </summary>
        public Action ParentValidate { get; set; }

        /// <summary>
        /// Calls ToString directly, so callers need a non-null Value.
        /// </summary>
        public virtual string GetStringValue()
        {
            return Value.ToString();
        }
    }


    // ReSharper disable once ClassNeverInstantiated.Global
    internal class BooleanScratchPropertyViewModel : ScratchPropertyViewModel
    {
        /// <summary>
        /// Backing field for the overridden Value; this subclass does not use the base class's
        /// value storage.
        /// </summary>
        private object _value;
        private int _valueIndex;
        /// <summary>
        /// Public and static, so all instances share one label.
        /// </summary>
        public static string NotSetLabel = AppResources.LTNotSetGT;

        public System.Collections.Generic.IEnumerable<string> Values => GetValues();

        /// <summary>
        /// A new iterator is built on each enumeration, so the list follows the current IsRequired.
        /// A required property gives [Yes, No]; an optional one gives [not-set label, Yes, No].
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> GetValues()
        {
            if(!IsRequired)
            {
                yield return NotSetLabel;
            }
            yield return AppResources.Yes;
            yield return AppResources.No;
        }

        public override object Value
        {
            get => _value;
            set
            {
                SetProperty(ref _value, value);
                Validate();
                // A null value leaves _valueIndex at its previous value and raises no change for
                // ValueIndex.
                if (value == null)
                {
                    return;
                }
                // Assigns the field directly rather than through the ValueIndex setter, which
                // would assign Value again. For example, an optional property set to the No text
                // gets index 2.
                _valueIndex = Values.IndexOf(v => v == value.ToString());
                RaisePropertyChanged(nameof(ValueIndex));
            }
        }
        public int ValueIndex
        {
            get => _valueIndex;
            set
            {
                SetProperty(ref _valueIndex, value);
                // A negative index clears the value; any other index must be within Values for
                // ElementAt. Assigning Value re-enters the setter above, which recomputes the same
                // index from the string.
                Value = (value < 0 ? null : Values.ElementAt(value));
            }
        }

        public override string GetStringValue()
        {
            // Null or blank gives null. The Yes text gives "True" and the No text gives "False",
            // matched without case under the current culture. Anything else, such as the not-set
            // label, is returned unchanged.
            if (string.IsNullOrWhiteSpace(Value?.ToString())) return null;
            if (string.Equals(Value.ToString(), AppResources.Yes, StringComparison.CurrentCultureIgnoreCase))
            {
                return bool.TrueString;
            }
            if (string.Equals(Value.ToString(), AppResources.No, StringComparison.CurrentCultureIgnoreCase))
            {
                return bool.FalseString;
            }
            return Value.ToString();
        }
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    internal class LookupScratchPropertyViewModel : ScratchPropertyViewModel
    {
        private System.Collections.Generic.List<string> _values;
        public System.Collections.Generic.List<string> Values
        {
            get => _values;
            set => SetProperty(ref _values, value);
        }

        /// <summary>
        /// A plain auto-property, so replacing the list raises no change notification.
        /// </summary>
        public System.Collections.Generic.List<ILookupItem> Lookups { get; set; }

        public override string ToString()
        {
            // Adds the number of values, which is left blank when Values is null.
            return $"{Name} [{Value}], {nameof(IsRequired)} = {IsRequired}, {nameof(Type)} = {Type}, Values[{Values?.Count}]";
        }
    }
}
