using System.Collections.Generic;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The flag property "SmartFlagPropertyEditDialog" edits, stored under Key; the dialog hands it
    /// back with Entry and CarryEdit set.
    /// </summary>
    public class SmartFlagPropertyEditDialogPackage
    {
        public static string Key => "SmartFlagPropertyEditDialogPackage";

        public string Title { get; set; }
        public string Message { get; set; }
        public string Entry { get; set; }
        public List<string> Choices { get; set; } = new List<string>();
        public bool IsNumeric { get; set; }
        public bool CanCarryEdit { get; set; }
        public bool IsEditableChoice { get; set; }
        public bool CarryEdit { get; set; }
    }
}
