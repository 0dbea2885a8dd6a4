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
    }
}
