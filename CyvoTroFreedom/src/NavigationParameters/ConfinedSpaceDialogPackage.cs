/*
 * Carries a confined-space permit between pages as plain auto-properties: the space itself, the
 * permit number, the fire-watch and time-keeper names, and one signature byte array for each of
 * the three.
 */
using CyvoTro.Freedom.Data.Models;

namespace CyvoTro.Freedom.NavigationParameters
{
    /// <summary>
    /// The confined-space permit "ConfinedSpaceDialog" fills in, stored under Key.
    /// </summary>
    public class ConfinedSpaceDialogPackage
    {
        public static string Key => "ConfinedSpaceDialogPackage";

        public ConfinedSpace ConfinedSpace { get; set; }
        public string PermitNumber { get; set; }
        public string FireWatch { get; set; }
        public string TimeKeeper { get; set; }
        public byte[] PermitSignature { get; set; }
        public byte[] FireWatchSignature { get; set; }
        public byte[] TimeKeeperSignature { get; set; }
    }
}
