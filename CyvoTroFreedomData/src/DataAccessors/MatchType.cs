namespace CyvoTro.Freedom.Data.DataAccessors
{
    /// <summary>
    /// How a search value is compared against stored text.
    /// </summary>
    public enum MatchType
    {
        Exact,
        Contains,
        StartsWith,
        EndsWith,
        // Other names the app uses for an exact match.
        Equals = Exact,
        EqualTo = Exact,
        FullString = Exact,
    }
}
