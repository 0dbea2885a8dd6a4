namespace CyvoTro.Freedom.Data.Models
{
    /// <summary>
    /// A tour with its component counts as the tour queries total them: components on it, those
    /// still to monitor, those monitored, and whether it is a fix-tag tour.
    /// </summary>
    public class TourExt : Tour
    {
        public int Count { get; set; }
        public bool FixTag { get; set; }
        public int Remaining { get; set; }
        public int Monitored { get; set; }
    }
}
