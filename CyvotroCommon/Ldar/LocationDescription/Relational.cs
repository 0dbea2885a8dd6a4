namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// Where a component is relative to a reference equipment: direction and distance in feet.
    /// </summary>
    public class Relational
    {
        public Relation? Relation { get; set; }

        public int? FeetFrom { get; set; }
    }
}
