// Part of the MSAL stand-in: an account the stand-in signed in.
namespace Microsoft.Identity.Client
{
    internal sealed class Account : IAccount
    {
        public Account(string username)
        {
            Username = username;
        }

        public string Username { get; }
    }
}
