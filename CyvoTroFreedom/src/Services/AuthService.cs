/*
 * Signs the user in through MSAL and keeps the last access token and username in platform secure
 * storage so they can be read back without contacting the identity service. The constructor builds
 * one public client application that all methods share. SignSilentInAsync tries only the cached
 * MSAL account, while SignInAsync tries that first and then falls back to an interactive prompt.
 * GetCachedAccessToken reads only the stored values. SignOutAsync removes every MSAL account and
 * then deletes both stored entries, and a subclass supplies the UI parent that the interactive
 * prompt attaches to.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.Services;
using Microsoft.Identity.Client;
using Xamarin.Essentials;

namespace CyvoTro.Freedom.Services
{
    public abstract class AuthService : IAuthService
    {
        /// <summary>
        /// Chosen by runtime platform; any platform other than Android or iOS gets an empty
        /// redirect URI.
        /// </summary>
        private static string RedirectUri
        {
            get
            {
                if (DeviceInfo.Platform == DevicePlatform.Android)
                    return "msauth://com.cyvotro.freedom/SIGNATURE_HASH_PLACEHOLDER";
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                    return "msauth.com.cyvotro.freedom://auth";
                return string.Empty;
            }
        }

        /// <summary>
        /// Handed to MSAL as a delegate in the constructor rather than called there, so the derived
        /// override is not run during base construction.
        /// </summary>
        public abstract object GetParent();

        private readonly ILoggingService _loggingService;

        private const string SecureStorageTokenIdentifier = "MsalAccessToken";
        private const string SecureStorageUsernameIdentifier = "MsalUsername";

        /// <summary>
        /// Built once per service instance against the public Azure cloud with the "common" tenant;
        /// every sign-in and sign-out call goes through this instance and its account cache.
        /// </summary>
        private readonly IPublicClientApplication _pca;

        protected AuthService(ILoggingService loggingService)
        {
            _loggingService = loggingService;
            _pca = PublicClientApplicationBuilder.Create("MSAL_CLIENT_ID_PLACEHOLDER")
                .WithAuthority(AzureCloudInstance.AzurePublic, "common", true)
                .WithRedirectUri(RedirectUri)
                .WithParentActivityOrWindow(GetParent)
                .Build();
        }

        /// <summary>
        /// Returns null unless both the token and the username are stored and non-blank; any
        /// storage exception is logged and also yields null. Expires is never filled here, so
        /// callers cannot tell from this result whether the token is still valid.
        /// </summary>
        public async Task<MsalAuthenticationResult> GetCachedAccessToken()
        {
            try
            {
                var accessToken = await SecureStorage.GetAsync(SecureStorageTokenIdentifier);
                var username = await SecureStorage.GetAsync(SecureStorageUsernameIdentifier);

                if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(username))
                    return null;

                return new MsalAuthenticationResult
                {
                    Username = username, AccessToken = accessToken,
                };
            }
            catch (Exception e)
            {
                _loggingService.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Never shows UI: uses the first cached account, which is null when none exist, and
        /// returns null when MSAL reports that user interaction is required. Other exceptions are
        /// not caught and reach the caller.
        /// </summary>
        public async Task<MsalAuthenticationResult> SignSilentInAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var accounts = await _pca.GetAccountsAsync();
                var account = accounts.FirstOrDefault();
                var authResult = await _pca.AcquireTokenSilent(Constants.MsalScopes, account).ExecuteAsync(cancellationToken);
                // The token and username are written before the result is built, so a later
                // GetCachedAccessToken sees the same values.
                await SecureStorage.SetAsync(SecureStorageTokenIdentifier, authResult?.AccessToken);
                await SecureStorage.SetAsync(SecureStorageUsernameIdentifier, authResult?.Account.Username);
                return authResult == null
                    ? null
                    : new MsalAuthenticationResult
                    {
                        Username = authResult.Account.Username,
                        AccessToken = authResult.AccessToken,
                        Expires = authResult.ExpiresOn
                    };
            }
            catch (MsalUiRequiredException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same silent attempt as SignSilentInAsync, but an interaction-required failure leads to
        /// an interactive prompt, and every other failure is logged and returns null instead of
        /// throwing.
        /// </summary>
        public async Task<MsalAuthenticationResult> SignInAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                var accounts = await _pca.GetAccountsAsync();
                var account = accounts.FirstOrDefault();
                var authResult = await _pca.AcquireTokenSilent(Constants.MsalScopes, account).ExecuteAsync(cancellationToken);
                await SecureStorage.SetAsync(SecureStorageTokenIdentifier, authResult?.AccessToken);
                await SecureStorage.SetAsync(SecureStorageUsernameIdentifier, authResult?.Account.Username);
                return authResult == null
                    ? null
                    : new MsalAuthenticationResult
                    {
                        Username = authResult.Account.Username,
                        AccessToken = authResult.AccessToken,
                        Expires = authResult.ExpiresOn
                    };
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    // No account is passed here, so the user picks or enters one in the prompt,
                    // and the new token and username replace whatever was stored.
                    var authResult = await _pca.AcquireTokenInteractive(Constants.MsalScopes).ExecuteAsync(cancellationToken);
                    await SecureStorage.SetAsync(SecureStorageTokenIdentifier, authResult?.AccessToken);
                    await SecureStorage.SetAsync(SecureStorageUsernameIdentifier, authResult?.Account.Username);

                    return authResult == null
                        ? null
                        : new MsalAuthenticationResult
                        {
                            Username = authResult.Account.Username,
                            AccessToken = authResult.AccessToken,
                            Expires = authResult.ExpiresOn
                        };
                }
                catch (Exception e)
                {
                    _loggingService.Error("Error during MSAL login.", e);
                    return null;
                }
            }
            catch (Exception e)
            {
                _loggingService.Error("Error during MSAL login.", e);
                return null;
            }
        }

        /// <summary>
        /// Re-reads the account list after each removal and stops only when MSAL reports none left.
        /// Secure storage is cleared only after that loop, so if a removal throws, the method
        /// returns false and the stored token and username remain.
        /// </summary>
        public async Task<bool> SignOutAsync()
        {
            try
            {
                var accounts = (await _pca.GetAccountsAsync()).ToList();
                while (accounts.Any())
                {
                    await _pca.RemoveAsync(accounts.FirstOrDefault());
                    accounts = (await _pca.GetAccountsAsync()).ToList();
                }

                SecureStorage.Remove(SecureStorageTokenIdentifier);
                SecureStorage.Remove(SecureStorageUsernameIdentifier);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
