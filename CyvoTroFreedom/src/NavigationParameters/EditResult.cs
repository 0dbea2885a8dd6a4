/*
 * Records how an edit ended; NotSet is zero, so an unset result reads as NotSet.
 */
namespace CyvoTro.Freedom.NavigationParameters
{
    public enum EditResult
    {
        NotSet,
        Cancel,
        Save
    }
}
