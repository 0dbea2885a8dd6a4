// Stands in for MSAL's PublicClientApplication: keeps the signed-in accounts for the process and issues unsigned JWT-shaped tokens ("header.payload.", payload with preferred_username, nonce, exp).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    /// <summary>
    /// A sign-in client. An interactive sign-in signs in the account named by
    /// <see cref="InteractiveAccount"/>; with none named the user has backed out.
    /// </summary>
    public sealed class PublicClientApplication : IPublicClientApplication
    {
        private static readonly Dictionary<string, List<IAccount>> _accountsByClient = new Dictionary<string, List<IAccount>>();
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        private readonly string _clientId;

        internal PublicClientApplication(string clientId)
        {
            _clientId = clientId ?? string.Empty;
        }

        /// <summary>
        /// The account the user signs in with when asked; a host sets it, else the environment
        /// variable FREEDOM_MSAL_ACCOUNT. Empty means the user cancels the sign-in.
        /// </summary>
        public static string InteractiveAccount { get; set; } = Environment.GetEnvironmentVariable("FREEDOM_MSAL_ACCOUNT");

        private List<IAccount> Accounts
        {
            get
            {
                if (!_accountsByClient.TryGetValue(_clientId, out var accounts))
                {
                    accounts = new List<IAccount>();
                    _accountsByClient[_clientId] = accounts;
                }

                return accounts;
            }
        }

        public Task<IEnumerable<IAccount>> GetAccountsAsync()
        {
            lock (_accountsByClient)
            {
                return Task.FromResult<IEnumerable<IAccount>>(Accounts.ToArray());
            }
        }

        /// <summary>
        /// The scopes are ignored in this stub, unlike MSAL, which asks the identity provider for a
        /// token that is valid for them.
        /// </summary>
        public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account)
        {
            return new AcquireTokenSilentParameterBuilder(this, account);
        }

        public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes)
        {
            return new AcquireTokenInteractiveParameterBuilder(this);
        }

        public Task RemoveAsync(IAccount account)
        {
            lock (_accountsByClient)
            {
                Accounts.RemoveAll(a => a.Username == account?.Username);
            }

            return Task.CompletedTask;
        }

        internal AuthenticationResult SignInSilently(IAccount account)
        {
            lock (_accountsByClient)
            {
                var known = account == null ? null : Accounts.FirstOrDefault(a => a.Username == account.Username);
                if (known == null)
                {
                    throw new MsalUiRequiredException("user_null", "No account is signed in; an interactive sign-in is needed.");
                }

                return IssueToken(known);
            }
        }

        /// <summary>
        /// No sign-in prompt is shown in this stub: the account name comes from InteractiveAccount.
        /// MSAL instead opens an interactive sign-in for the user.
        /// </summary>
        internal AuthenticationResult SignInInteractively()
        {
            var username = InteractiveAccount;
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new MsalClientException("authentication_canceled", "User canceled authentication.");
            }

            lock (_accountsByClient)
            {
                var account = Accounts.FirstOrDefault(a => a.Username == username);
                if (account == null)
                {
                    account = new Account(username);
                    Accounts.Add(account);
                }

                return IssueToken(account);
            }
        }

        /// <summary>
        /// Tokens in this stub are built locally, unsigned (alg none) and with a fixed one-hour
        /// life. MSAL's tokens come signed from the identity provider, with a lifetime set there.
        /// </summary>
        private static AuthenticationResult IssueToken(IAccount account)
        {
            var expiresOn = DateTimeOffset.UtcNow.Add(TokenLifetime);
            var header = Base64Url(JsonSerializer.Serialize(new Dictionary<string, string> { ["alg"] = "none", ["typ"] = "JWT" }));
            var payload = Base64Url(JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["preferred_username"] = account.Username,
                ["nonce"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                ["exp"] = expiresOn.ToUnixTimeSeconds(),
            }));
            return new AuthenticationResult($"{header}.{payload}.", account, expiresOn);
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
