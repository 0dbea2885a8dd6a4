// Stands in for MSAL's IAccount: a signed-in Microsoft account.
namespace Microsoft.Identity.Client
{
    public interface IAccount
    {
        /// <summary>The account's sign-in name, e.g. "tech@example.com".</summary>
        string Username { get; }
    }
}
