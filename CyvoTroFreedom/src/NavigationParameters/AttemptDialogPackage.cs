using System;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The repair attempt "AttemptDialog" records, stored under Key; the dialog hands it back with
    /// Cancel and PerformRetest set.
    /// </summary>
    public class AttemptDialogPackage
    {
        public static string Key => "AttemptDialogPackage";

        public bool IsAvo { get; set; }
        public Guid ComponentId { get; set; }
        public bool Cancel { get; set; }
        public bool PerformRetest { get; set; }
    }
}
