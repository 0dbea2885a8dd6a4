/*
 * Carries one profile edit to its dialog and back in a single object, with each property stored in
 * the base package through Get and Set rather than in a field. The caller supplies the choices,
 * original value, TU source, availability date and the Skip and CanCarryEdit flags, and the dialog
 * writes its answers onto the same instance.
 */
using System;
using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The component profile edited in "EditProfileDialog"; the dialog hands it back with Result,
    /// NewValue, EffectiveDate, SelectedChangeReason and CarryEdit set.
    /// </summary>
    public class EditProfilePropertyPackage : DialogParametersPackage
    {
        public string PropertyName { get => Get<string>(); set => Set(value); }
        public string TuSource { get => Get<string>(); set => Set(value); }
        public List<ILookupItem> ValueChoices { get => Get<List<ILookupItem>>(); set => Set(value); }
        public ILookupItem OriginalValue { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem NewValue { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem SelectedChangeReason { get => Get<ILookupItem>(); set => Set(value); }
        /// <summary>
        /// Both dates are nullable, so either one can be absent instead of holding a default date.
        /// </summary>
        public DateTime? TuDateAvailable { get => Get<DateTime?>(); set => Set(value); }
        public DateTime? EffectiveDate { get => Get<DateTime?>(); set => Set(value); }
        public bool SkipChangeReason { get => Get<bool>(); set => Set(value); }
        public bool CanCarryEdit { get => Get<bool>(); set => Set(value); }
        public bool CarryEdit { get => Get<bool>(); set => Set(value); }
        public EditResult Result { get => Get<EditResult>(); set => Set(value); }
    }
}
