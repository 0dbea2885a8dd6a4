// Stands in for MSAL's PublicClientApplicationBuilder: builds the sign-in client; authority, redirect and parent window matter to no sign-in here.
using System;

namespace Microsoft.Identity.Client
{
    public sealed class PublicClientApplicationBuilder
    {
        private readonly string _clientId;

        private PublicClientApplicationBuilder(string clientId)
        {
            _clientId = clientId;
        }

        public static PublicClientApplicationBuilder Create(string clientId)
        {
            return new PublicClientApplicationBuilder(clientId);
        }

        public PublicClientApplicationBuilder WithAuthority(AzureCloudInstance azureCloudInstance, string tenant, bool validateAuthority)
        {
            return this;
        }

        public PublicClientApplicationBuilder WithRedirectUri(string redirectUri)
        {
            return this;
        }

        /// <summary>Gives the window (on Android the activity) an interactive sign-in opens over.</summary>
        public PublicClientApplicationBuilder WithParentActivityOrWindow(Func<object> parentActivityOrWindowFunc)
        {
            return this;
        }

        public IPublicClientApplication Build()
        {
            return new PublicClientApplication(_clientId);
        }
    }
}
