namespace Cyvotro.Common.Util
{
    /// <summary>
    /// How <see cref="NaturalComparer"/> compares.
    /// </summary>
    public enum NaturalComparerOptions
    {
        /// <summary>Runs of digits by value, text ignoring case.</summary>
        Default = 0
    }
}
