namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// Direction of a component from its reference equipment; the SD forms are on the same side.
    /// </summary>
    public enum Relation
    {
        N,
        NE,
        E,
        SE,
        S,
        SW,
        W,
        NW,
        NSD,
        NESD,
        ESD,
        SESD,
        SSD,
        SWSD,
        WSD,
        NWSD,
        Above,
        Below
    }
}
