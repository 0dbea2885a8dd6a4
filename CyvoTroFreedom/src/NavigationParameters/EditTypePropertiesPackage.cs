/*
 * Carries one combined type edit to its dialog and back, with each property stored in the base
 * package through Get and Set rather than in a field. The caller supplies the change reasons, the
 * AllTypes list and the original Type, SubType and SubSubType, and the dialog writes its answers
 * onto the same instance.
 */
using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// Type, SubType and SubSubType edited together in "EditTypePropertiesDialog"; the dialog hands
    /// it back with Result, the New* types, SelectedChangeReason and CarryEdit set.
    /// </summary>
    public class EditTypePropertiesPackage : DialogParametersPackage
    {
        public string PropertyName { get => Get<string>(); set => Set(value); }
        public List<ILookupItem> ChangeReasons { get => Get<List<ILookupItem>>(); set => Set(value); }
        /// <summary>
        /// One list serves all three levels; no separate SubType or SubSubType choice lists are
        /// passed.
        /// </summary>
        public List<ILookupItem> AllTypes { get => Get<List<ILookupItem>>(); set => Set(value); }
        public ILookupItem SelectedChangeReason { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem OriginalType { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem OriginalSubType { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem OriginalSubSubType { get => Get<ILookupItem>(); set => Set(value); }
        /// <summary>
        /// Each New* pairs with the Original* of the same level, giving three independent slots.
        /// </summary>
        public ILookupItem NewType { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem NewSubType { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem NewSubSubType { get => Get<ILookupItem>(); set => Set(value); }
        public bool SkipChangeReason { get => Get<bool>(); set => Set(value); }
        public bool CanCarryEdit { get => Get<bool>(); set => Set(value); }
        public bool CarryEdit { get => Get<bool>(); set => Set(value); }
        public EditResult Result { get => Get<EditResult>(); set => Set(value); }
    }
}
