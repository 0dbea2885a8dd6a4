/*
 * Asynchronous MSAL authentication contract: read a cached token, sign in, sign in silently, and
 * sign out.
 */
using System.Threading;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Models;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IAuthService
    {
        Task<MsalAuthenticationResult> GetCachedAccessToken();
        /// <summary>
        /// The default cancellation token can never be cancelled.
        /// </summary>
        Task<MsalAuthenticationResult> SignInAsync(CancellationToken cancellationToken = new CancellationToken());
        Task<MsalAuthenticationResult> SignSilentInAsync(CancellationToken cancellationToken = new CancellationToken());
        Task<bool> SignOutAsync();
    }
}
