/*
 * Wraps one Flag as a bindable list row, showing its flagged and tagged counts, pending
 * documentation count, location description, reference equipment number and flagger name. The
 * constructor stores the services and starts UpdateValues on a background task without awaiting
 * it, so the text properties fill in later and announce each change through SetProperty.
 * UpdateValues reads the flag's current property values, resolving the reference equipment number
 * through the mobile database's lookups.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Data.Models.Flag;
using CyvoTro.Freedom.Util;
using Cyvotro.Common.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.ViewModels.SmartFlag
{
    public class FlagListItemViewModel : Prism.Mvvm.BindableBase
    {
        #region Private Member Vars

        private readonly IDatabaseProvider _databaseProvider;
        /// <summary>
        /// Component property definitions, searched by name to find the ids of the location
        /// description and reference equipment number properties.
        /// </summary>
        private readonly IReadOnlyCollection<ComponentDefinitionProperty> _componentProperties;
        private readonly ILoggingService _loggingService;
        private string _ren;
        private string _locationDescription;
        private string _flagger;
        /// <summary>
        /// Stays "???" until a pending count is known, and is reset to it when the count comes back
        /// null.
        /// </summary>
        private string _tagsPendingDocumentation = "???";

        #endregion

        #region Public Properties

        public Flag Flag { get; protected set; }

        public int TagsFlagged => Flag.TotalValves;
        /// <summary>
        /// Computed on every read and never announced as a change; sequences holding 3 and 2 tags
        /// give 5.
        /// </summary>
        public int TagsTagged => Flag.TagSequences.Sum(t => t.TotalTags);
        public string TagsPendingDocumentation
        {
            get => _tagsPendingDocumentation;
            protected set => SetProperty(ref _tagsPendingDocumentation, value);
        }

        public string REN
        {
            get => _ren;
            set => SetProperty(ref _ren, value);
        }
        public string LocationDescription
        {
            get => _locationDescription;
            set => SetProperty(ref _locationDescription, value);
        }
        public string Flagger
        {
            get => _flagger;
            set => SetProperty(ref _flagger, value);
        }

        #endregion

        #region Constructor

        public FlagListItemViewModel(Flag flag, IDatabaseProvider databaseProvider, IReadOnlyCollection<ComponentDefinitionProperty> componentProperties, ILoggingService loggingService)
        {
            _databaseProvider = databaseProvider;
            _componentProperties = componentProperties;
            _loggingService = loggingService;

            // With a null flag, Flag keeps its current value.
            if (flag != null)
                Flag = flag;

            // Runs without being awaited, so the constructor returns before any values are loaded.
            Task.Run(async () =>
            {
                await UpdateValues(flag);
            });
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The pending count and the property values come from the Flag property, but the flagger
        /// comes from the flag argument. Any exception, including a failed lookup, is caught and
        /// logged, leaving values already set in place.
        /// </summary>
        public async Task UpdateValues(Flag flag)
        {
            try
            {
                int? pending = await FlagHelper.GetPendingCount(_databaseProvider, Flag);
                if (pending.HasValue)
                {
                    TagsPendingDocumentation = pending.Value.ToString();
                }
                else
                {
                    TagsPendingDocumentation = "???";
                }
                
                // If there is no data for these properties, the lookups spam the log
                var locCompProp = _componentProperties.FirstOrDefault(p => p.Name == "LocationDescription");
                if (locCompProp != null)
                {
                    // Only the current value counts: one whose HistoricalEnd is unset.
                    var locDescProp = Flag.StringProperties.FirstOrDefault(p =>
                        p.ComponentPropertyDefinitionId == locCompProp.Id && !p.HistoricalEnd.HasValue);
                    if (locDescProp != null)
                    {
                        LocationDescription = locDescProp.Value;
                    }
                }

                var renCompProp = _componentProperties.FirstOrDefault(p => p.Name == "ReferenceEquipmentNumber");
                if (renCompProp != null)
                {
                    var renProp = Flag.LookupProperties.FirstOrDefault(p =>
                        p.ComponentPropertyDefinitionId == renCompProp.Id && !p.HistoricalEnd.HasValue);
                    if (renProp != null)
                    {
                        // The stored value is a lookup key, and REN shows that lookup's Code.
                        REN = (await _databaseProvider.GetMobileDatabase().Lookups.GetAsync(renProp.Value)).Code;
                    }
                }
                   

                if (flag.FlaggerId != null) 
                {
                    var flagger = _databaseProvider.GetMobileDatabase().Technicians.Get((Guid)flag.FlaggerId);
                    // Names that match after trimming, ignoring case, show once: "Lee" and "lee"
                    // give "Lee", while "Ann" and "Ray" give "Ann Ray".
                    Flagger = string.Equals(flagger.FirstName.Trim(), flagger.LastName.Trim(), StringComparison.InvariantCultureIgnoreCase) 
                        ? flagger.FirstName 
                        : $"{flagger.FirstName} {flagger.LastName}";
                }
            }
            catch (Exception ex)
            {
                _loggingService.Error(ex);
            }
        }

        #endregion

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Used without an argument, propertyName takes the calling member's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
