using System.Collections.Generic;
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// A text or number property edited in "EditPrimitivePropertyDialog"; the dialog hands it back
    /// with Result, NewValue, SelectedChangeReason and CarryEdit set, or DoEditInLocEditor to hand
    /// the edit to the location description editor.
    /// </summary>
    public class EditPrimitivePropertyPackage : DialogParametersPackage
    {
        public string PropertyName { get => Get<string>(); set => Set(value); }
        public string OriginalValue { get => Get<string>(); set => Set(value); }
        public string NewValue { get => Get<string>(); set => Set(value); }
        public EditPrimitiveType EditPrimitiveType { get => Get<EditPrimitiveType>(); set => Set(value); }
        public List<ILookupItem> ChangeReasons { get => Get<List<ILookupItem>>(); set => Set(value); }
        public ILookupItem SelectedChangeReason { get => Get<ILookupItem>(); set => Set(value); }
        public bool SkipChangeReason { get => Get<bool>(); set => Set(value); }
        public bool CanCarryEdit { get => Get<bool>(); set => Set(value); }
        public bool ShowLocationDescriptionEditorButton { get => Get<bool>(); set => Set(value); }
        public bool DoEditInLocEditor { get => Get<bool>(); set => Set(value); }
        public bool CarryEdit { get => Get<bool>(); set => Set(value); }
        public EditResult Result { get => Get<EditResult>(); set => Set(value); }
    }
}
