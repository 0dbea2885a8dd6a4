/*
 * Supplies an access token for the currently selected database. It reuses a stored token until it
 * expires, refreshes an expired one, and otherwise falls back to a full sign-in. Token state lives
 * on the SelectedDatabase of the connection manager's current connection. SetToken writes it there
 * and persists the connection, while GetTokenAsync itself never stores a refreshed or newly
 * obtained token. Each remote call gets a fresh client from the injected factory.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Interfaces;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class TokenAuthenticationStateProvider
    {
        private readonly IConnectionManager _connectionManager;
        /// <summary>
        /// Invoked once per refresh or sign-in, so no client instance is kept between calls.
        /// </summary>
        private readonly Func<IChateauWebApiClient> _clientConstructor;

        public TokenAuthenticationStateProvider(IConnectionManager connectionManager, Func<IChateauWebApiClient> clientConstructor)
        {
            _connectionManager = connectionManager;
            _clientConstructor = clientConstructor;
        }

        /// <summary>
        /// A null result clears the token, expiration and refresh token, because the
        /// null-conditional reads yield null. The expiration is stored as UTC, and then the whole
        /// connection is saved.
        /// </summary>
        public void SetToken(LoginResult result)
        {
            _connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessToken = result?.Token;
            _connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessTokenExpiration = result?.Expiration.UtcDateTime;
            _connectionManager.CurrentConnectionSetting.SelectedDatabase.RefreshToken = result?.RefreshToken;
            _connectionManager.SaveConnectionSetting(_connectionManager.CurrentConnectionSetting);
        }

        public async Task<LoginResult> GetTokenAsync()
        {
            // Reuse path: it needs a non-blank token and an expiration not yet passed. An
            // expiration exactly equal to now still counts as valid.
            if (!string.IsNullOrWhiteSpace(_connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessToken) &&
                _connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessTokenExpiration != null &&
                _connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessTokenExpiration >= DateTime.UtcNow)
            {
                // The stored expiration is marked UTC so that converting it into the result's
                // Expiration keeps the same instant instead of reading it as local time.
                return new LoginResult
                {
                    Token = _connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessToken,
                    RefreshToken = _connectionManager.CurrentConnectionSetting.SelectedDatabase.RefreshToken,
                    Expiration = DateTime.SpecifyKind(_connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessTokenExpiration.Value, DateTimeKind.Utc),
                    Database = new DatabaseInfo() { Name = _connectionManager.CurrentConnectionSetting.SelectedDatabase.Name }
                };
            }

            // Refresh path: it runs only when a stored expiration has passed and a refresh token
            // exists. For example, a token expired a minute ago with a blank refresh token goes
            // straight to sign-in, as does one with no stored expiration.
            if (_connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessTokenExpiration != null &&
                _connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessTokenExpiration < DateTime.UtcNow &&
                !string.IsNullOrWhiteSpace(_connectionManager.CurrentConnectionSetting.SelectedDatabase.RefreshToken))
            {
                try
                {
                    var refresh = await TryTokenRefresh();
                    // A null refresh result falls through to the sign-in at the end.
                    if (refresh != null) return refresh;
                }
                catch(ChateauWebApiResponseException ex)
                {
                    // A NotFound response signs in here. Other API status codes leave the catch
                    // and reach the same sign-in below, while other exception types propagate to
                    // the caller.
                    if (ex.StatusCode == HttpStatusCode.NotFound)
                        return await TryLogin();
                }
            }
            return await TryLogin();
        }

        /// <summary>
        /// Sends the stored access token together with its refresh token, both read from the
        /// selected database.
        /// </summary>
        private async Task<LoginResult> TryTokenRefresh()
        {
            var client = _clientConstructor();
            return await client.RefreshTokenAsync(new RefreshRequest()
            {
                Token = _connectionManager.CurrentConnectionSetting.SelectedDatabase.AccessToken,
                RefreshToken = _connectionManager.CurrentConnectionSetting.SelectedDatabase.RefreshToken
            });
        }

        private async Task<LoginResult> TryLogin()
        {
            var client = _clientConstructor();
            // With no stored MSAL token, username and password are sent. Otherwise the MSAL token
            // is sent through the JWT credentials overload.
            if (string.IsNullOrWhiteSpace(_connectionManager.CurrentConnectionSetting.Credentials.MsalToken))
            {
                return await client.SignInAsync(new FullCredentials()
                {
                    Database = _connectionManager.CurrentConnectionSetting.SelectedDatabase.Name,
                    Username = _connectionManager.CurrentConnectionSetting.Credentials.UserName,
                    Password = _connectionManager.CurrentConnectionSetting.Credentials.Password
                });
            }
            return await client.SignInAsync(new MsalJwtCredentials
            {
                Database = _connectionManager.CurrentConnectionSetting.SelectedDatabase.Name,
                AccessToken = _connectionManager.CurrentConnectionSetting.Credentials.MsalToken
            });
        }
    }
}
