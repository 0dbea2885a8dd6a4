/*
 * Keeps the older namespace working by deriving from the current comparer and passing everything
 * through to it.
 */
namespace CG.Commons.Util
{
    /// <summary>
    /// Older name of <see cref="Cyvotro.Common.Util.NaturalComparer"/>.
    /// </summary>
    public class NaturalComparer : Cyvotro.Common.Util.NaturalComparer
    {
        public NaturalComparer()
        {
        }

        public NaturalComparer(NaturalComparerOptions options)
            : base((Cyvotro.Common.Util.NaturalComparerOptions)options)
        {
        }
    }
}
