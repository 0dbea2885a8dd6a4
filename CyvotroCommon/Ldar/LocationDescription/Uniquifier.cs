namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// Tells like components apart: the n-th (<see cref="From"/>) counted from one end (<see cref="Type"/>).
    /// </summary>
    public class Uniquifier
    {
        public UniquifierType? Type { get; set; }

        public int? From { get; set; }
    }
}
