/*
 * Asynchronous contract for the Chateau web API. It covers listing databases and signing in with
 * MSAL or username and password credentials. It also handles token refresh, mobile database
 * status, checkout, download and upload, and log upload, and fetches users and the service
 * version.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Implementation;
using Newtonsoft.Json;

namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IChateauWebApiClient
    {
        Task<List<DatabaseInfo>> GetDatabaseListAsync(string msalAccessToken);
        Task<List<DatabaseInfo>> GetDatabaseListAsync(Credentials credentials);
        Task<LoginResult> SignInAsync(MsalJwtCredentials credentials);
        Task<LoginResult> SignInAsync(FullCredentials fullCredentials);
        /// <summary>
        /// TokenAuthenticationStateProvider calls this when a stored access token has expired and a
        /// refresh token exists.
        /// </summary>
        Task<LoginResult> RefreshTokenAsync(RefreshRequest refreshRequest);
        Task<MobileDatabaseStatus> GetDatabaseStatusAsync(Guid mobileDatabaseId);
        Task<MobileDatabaseStatus> RequestDatabaseForTechAsync(Guid techId);
        Task<MobileDatabaseStatus> CheckoutDatabase(Guid mobileDatabaseId);
        Task<bool> DownloadDatabaseAsync(Guid mobileDatabaseId);
        Task<MobileDatabaseStatus> UploadDatabaseAsync(Guid techId, Guid mobileDatabaseDetailsId, byte[] hash);
        Task UploadLog(string databaseName, string filePath);
        Task<List<ChateauUser>> GetUsersAsync();
        Task<Version> GetServiceVersion();
    }
}
