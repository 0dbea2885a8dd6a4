using System.Collections.Generic;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The choices "ChoiceDialog" offers, stored under Key; the dialog hands it back with
    /// SelectedChoice set.
    /// </summary>
    public class ChoiceDialogPackage
    {
        public static string Key => "ChoiceDialogPackage";

        public string Title { get; set; }
        public string Message { get; set; }
        public List<string> Choices { get; set; }
        public bool CanCancel { get; set; }
        public string SelectedChoice { get; set; }
    }
}
