// Stands in for MSAL's AuthenticationResult: the token a sign-in gave, its account and expiry.
using System;

namespace Microsoft.Identity.Client
{
    public class AuthenticationResult
    {
        public AuthenticationResult(string accessToken, IAccount account, DateTimeOffset expiresOn)
        {
            AccessToken = accessToken;
            Account = account;
            ExpiresOn = expiresOn;
        }

        public string AccessToken { get; }

        public IAccount Account { get; }

        public DateTimeOffset ExpiresOn { get; }
    }
}
