namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// What "SignatureDialog" shows, stored under Key; the dialog hands it back with Signature set.
    /// </summary>
    public class SignatureDialogPackage
    {
        public static string Key => "SignatureDialogPackage";

        public string Title { get; set; }
        public string Message { get; set; }
        public string Caption { get; set; }
        public string OkButtonLabel { get; set; }
        public byte[] Signature { get; set; }
    }
}
