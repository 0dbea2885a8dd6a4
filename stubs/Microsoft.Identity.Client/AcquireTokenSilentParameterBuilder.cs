// Stands in for MSAL's AcquireTokenSilentParameterBuilder: a token for a signed-in account without asking the user.
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    public sealed class AcquireTokenSilentParameterBuilder
    {
        private readonly PublicClientApplication _application;
        private readonly IAccount _account;

        internal AcquireTokenSilentParameterBuilder(PublicClientApplication application, IAccount account)
        {
            _application = application;
            _account = account;
        }

        /// <exception cref="MsalUiRequiredException">The account is null or not signed in.</exception>
        public Task<AuthenticationResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(_application.SignInSilently(_account));
        }
    }
}
