namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// Which end of a row of like components a <see cref="Uniquifier"/> counts from.
    /// </summary>
    public enum UniquifierType
    {
        Top,
        Middle,
        Bottom,
        N,
        S,
        E,
        W,
        L,
        R
    }
}
