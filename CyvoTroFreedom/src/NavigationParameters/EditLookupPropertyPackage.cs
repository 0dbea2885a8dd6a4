/*
 * Carries one picklist edit to its dialog and back in a single object. The caller supplies the
 * name, picklist type, value choices, change reasons, original value and the Skip and Can* flags,
 * and the dialog writes its answers onto the same instance. Every property keeps its value in the
 * base package through Get and Set rather than in a field.
 */
using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// A picklist property edited in "EditLookupPropertyDialog"; the dialog hands it back with
    /// Result, NewValue, SelectedChangeReason and CarryEdit set.
    /// </summary>
    public class EditLookupPropertyPackage : DialogParametersPackage
    {
        public string PropertyName { get => Get<string>(); set => Set(value); }
        public string PicklistType { get => Get<string>(); set => Set(value); }
        public List<ILookupItem> ChangeReasons { get => Get<List<ILookupItem>>(); set => Set(value); }
        public List<ILookupItem> ValueChoices { get => Get<List<ILookupItem>>(); set => Set(value); }
        public ILookupItem SelectedChangeReason { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem OriginalValue { get => Get<ILookupItem>(); set => Set(value); }
        public ILookupItem NewValue { get => Get<ILookupItem>(); set => Set(value); }
        public bool SkipChangeReason { get => Get<bool>(); set => Set(value); }
        public bool CanCarryEdit { get => Get<bool>(); set => Set(value); }
        public bool CanAddToLookup { get => Get<bool>(); set => Set(value); }
        /// <summary>
        /// Nothing here ties this to CanCarryEdit; the package stores the two independently.
        /// </summary>
        public bool CarryEdit { get => Get<bool>(); set => Set(value); }
        public EditResult Result { get => Get<EditResult>(); set => Set(value); }
    }
}
