using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The location description "LocationDescriptionEditorDialog" edits; the dialog closes with a
    /// new one holding the edited LocationDescription.
    /// </summary>
    public class EditLocationDescriptionPropertyPackage : DialogParametersPackage
    {
        public string LocationDescription { get => Get<string>(); set => Set(value); }
        public List<ILookupItem> ChangeReasons { get => Get<List<ILookupItem>>(); set => Set(value); }
        public ILookupItem SelectedChangeReason { get => Get<ILookupItem>(); set => Set(value); }
        public bool SkipChangeReason { get => Get<bool>(); set => Set(value); }
        public bool CanCarryEdit { get => Get<bool>(); set => Set(value); }
        public bool CarryEdit { get => Get<bool>(); set => Set(value); }
    }
}
