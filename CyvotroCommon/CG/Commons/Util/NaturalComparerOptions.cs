namespace CG.Commons.Util
{
    /// <summary>
    /// How <see cref="NaturalComparer"/> compares (older name of <see cref="Cyvotro.Common.Util.NaturalComparerOptions"/>).
    /// </summary>
    public enum NaturalComparerOptions
    {
        Default = Cyvotro.Common.Util.NaturalComparerOptions.Default
    }
}
