namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// The level a component is on and its height above the boots (the floor of that level).
    /// </summary>
    public class ElevationCode
    {
        public Level Level { get; set; }

        public int? FeetAboveBoots { get; set; }
    }
}
