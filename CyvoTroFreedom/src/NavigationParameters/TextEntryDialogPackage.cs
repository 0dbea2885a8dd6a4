namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// What "TextEntryDialog" asks for, stored under Key; the dialog hands it back with Text set.
    /// </summary>
    public class TextEntryDialogPackage
    {
        public static string Key => "TextEntryDialogPackage";

        public string Title { get; set; }
        public string Message { get; set; }
        public string Placeholder { get; set; }
        public string Text { get; set; }
        public bool AllowEmptyText { get; set; }
        public bool IsNumeric { get; set; }
    }
}
