/*
 * View models for editing a flag's properties and its tag sequences. Each property view model
 * wraps a ComponentDefinitionProperty and shows its Label. The lookup variant holds a list of
 * choices, and the generic variant holds a value of type T. TagSequenceViewModel forwards edits
 * into a wrapped TagSequence and refreshes its Label after each one. It publishes a delete request
 * through an event aggregator that is assigned after construction.
 */
using System;
using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Flag;
using CyvoTro.Freedom.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
    public abstract class AbstractFlagPropertyViewModel : BindableBase
    {
        public ComponentDefinitionProperty Property { get; }
        public string PropertyName => Property.Label;

        protected AbstractFlagPropertyViewModel(ComponentDefinitionProperty property)
        {
            Property = property;
        }
    }

    public class FlagLookupPropertyViewModel : AbstractFlagPropertyViewModel
    {
        private ILookupItem _value;
        private int _selectedIndex;

        public Guid FlagId { get; }

        public List<LookupItem> Values { get; }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                SetProperty(ref _selectedIndex, value);
                // Choosing an index also replaces Value with that element of Values, so the index
                // must lie within Values, or the List indexer throws. For example, index 1 on [No,
                // Yes] makes Value Yes.
                Value = Values[_selectedIndex];
            }
        }

        public ILookupItem Value
        {
            get => _value;

            set => SetProperty(ref _value, value);
        }

        public bool IsBoolean { get; }

        public FlagLookupPropertyViewModel(Guid flagId, ComponentDefinitionProperty property, List<LookupItem> values, ILookupItem initialValue, bool isBoolean = false)
            : base(property)
        {
            FlagId = flagId;
            Values = values;
            Value = initialValue;
            IsBoolean = isBoolean;

            // Only boolean lookups sync the index. Value must be a LookupItem for the cast.
            // Assigning the found index through SelectedIndex then sets Value again, this time
            // from Values.
            if (IsBoolean) SelectedIndex = Values.IndexOf((LookupItem)Value);
        }


    }

    public class FlagPropertyViewModel<T> : AbstractFlagPropertyViewModel
    {
        private T _value;

        public T Value
        {
            get => _value;

            set => SetProperty(ref _value, value);
        }

        public FlagPropertyViewModel(ComponentDefinitionProperty property, T initialValue) : base(property)
        {
            Value = initialValue;
        }
    }

    public class TagSequenceViewModel : BindableBase
    {
        private TagSequence _tagSequence;
        private string _techName;

        public TagSequence TagSequence
        {
            get => _tagSequence;

            set
            {
                SetProperty(ref _tagSequence, value);
                RaisePropertyChanged(nameof(Label));
            }
        }

        public string FirstTag
        {
            // These pass-through properties read _tagSequence directly, so it must be set first,
            // which is why the constructor assigns TagSequence before anything else.
            get => _tagSequence.FirstTag;

            set
            {
                // The write goes to the wrapped object instead of through SetProperty, so
                // notifications are raised by hand on every assignment. Label must be refreshed
                // too, because it is built from this value.
                _tagSequence.FirstTag = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(Label));
            }
        }

        public string LastTag
        {
            get => _tagSequence.LastTag;

            set
            {
                _tagSequence.LastTag = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(Label));
            }
        }

        public int TotalTags
        {
            get => _tagSequence.TotalTags;

            set
            {
                _tagSequence.TotalTags = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(Label));
            }
        }

        public string TechName
        {
            get => _techName;
            set
            {
                _techName = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(Label));
            }
        }

        /// <summary>
        /// DeleteCommand reads this only when the command runs, so it must be assigned before the
        /// command fires.
        /// </summary>
        public IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// FirstTag A1, LastTag A9, TotalTags 9 and TechName North give "A1 - A9 (9 &lt;text&gt; ,
        /// North)". A blank TechName gives "A1 - A9 (9 &lt;text&gt; )".
        /// </summary>
        public string Label => $"{FirstTag} - {LastTag} ({TotalTags} {Resources.AppResources.TotalTags} {(string.IsNullOrWhiteSpace(TechName) ? string.Empty : ", " + TechName)})";

        public DelegateCommand DeleteCommand { get; }

        public TagSequenceViewModel(TagSequence tagSequence)
        {
            TagSequence = tagSequence;

            // The event carries this instance so a subscriber can tell which sequence to remove.
            DeleteCommand = new DelegateCommand(() => EventAggregator.GetEvent<TagSequenceDeleteRequestedEvent>().Publish(this));
        }
    }
}
