// Stands in for MSAL's AcquireTokenInteractiveParameterBuilder: a token after the user signs in.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    public sealed class AcquireTokenInteractiveParameterBuilder
    {
        private readonly PublicClientApplication _application;

        internal AcquireTokenInteractiveParameterBuilder(PublicClientApplication application)
        {
            _application = application;
        }

        /// <exception cref="MsalClientException">"authentication_canceled" when no account is set to sign in with.</exception>
        public Task<AuthenticationResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(_application.SignInInteractively());
        }
    }
}
