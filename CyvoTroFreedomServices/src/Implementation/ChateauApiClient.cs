/*
 * Wraps the office server's HTTP endpoints for login, database status and checkout, database
 * transfer, log upload and version lookup. Database transfer works together with the connection
 * manager: the open connection is terminated before the selected database file is overwritten or
 * read, and uploads reconnect afterwards. Binary uploads write a fixed or length-prefixed header
 * and then the gzip-compressed file.
 */
using CyvoTro.Freedom.Models;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using Stream = System.IO.Stream;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Cyvotro.Common;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using System.Net.Http.Json;

namespace CyvoTro.Freedom.Services.Implementation
{
    /// <summary>
    /// Client for the office server. Sign-in calls are anonymous and store the returned token, which
    /// the other calls send.
    /// </summary>
    public class ChateauApiClient : IChateauWebApiClient
    {
        private HttpClientWrapper Client { get; }
        private readonly TokenAuthenticationStateProvider _authenticationStateProvider;
        private readonly IConnectionManager _connectionManager;
        private readonly IFileManager _fileManager;
        private readonly ILoggingService _loggingService;

        public ChateauApiClient(HttpClientWrapper client,
            TokenAuthenticationStateProvider authenticationStateProvider,
            IConnectionManager connectionManager,
            IFileManager fileManager,
            ILoggingService loggingService)
        {
            _authenticationStateProvider = authenticationStateProvider;
            _connectionManager = connectionManager;
            _fileManager = fileManager;
            _loggingService = loggingService;

            Client = client;
        }

        public async Task<List<DatabaseInfo>> GetDatabaseListAsync(string msalAccessToken)
        {
            // The MSAL access token itself is posted as the request body, with no stored token
            // attached.
            return await Client.PostAsJsonAsync<string, List<DatabaseInfo>>("v1/login/ListDatabases/msal", msalAccessToken, anonymous: true);
        }

        public async Task<List<DatabaseInfo>> GetDatabaseListAsync(Credentials credentials)
        {
            return await Client.PostAsJsonAsync<Credentials, List<DatabaseInfo>>("v1/login/ListDatabases", credentials, anonymous: true);
        }

        public async Task<LoginResult> SignInAsync(MsalJwtCredentials credentials)
        {
            var loginResult = await Client.PostAsJsonAsync<MsalJwtCredentials, LoginResult>("v1/login/msal", credentials, anonymous: true);
            _authenticationStateProvider.SetToken(loginResult);
            return loginResult;
        }

        public async Task<LoginResult> SignInAsync(FullCredentials credentials)
        {
            var loginResult = await Client.PostAsJsonAsync<FullCredentials, LoginResult>("v1/login", credentials, anonymous: true);
            _authenticationStateProvider.SetToken(loginResult);
            return loginResult;
        }

        public async Task<LoginResult> RefreshTokenAsync(RefreshRequest refreshRequest)
        {
            // Refresh is anonymous as well, and its result replaces the stored token in the same
            // way as a sign-in.
            var response = await Client.PostAsJsonAsync<RefreshRequest, LoginResult>("v1/login/RefreshToken", refreshRequest, anonymous: true);
            _authenticationStateProvider.SetToken(response);
            return response;
        }

        public async Task<MobileDatabaseStatus> GetDatabaseStatusAsync(Guid mobileDatabaseId)
        {
            return await Client.GetAsync<MobileDatabaseStatus>($"sync/DatabaseStatus/{mobileDatabaseId}");
        }

        public async Task<MobileDatabaseStatus> RequestDatabaseForTechAsync(Guid techId)
        {
            // These calls pass no anonymous flag, so they rely on a token stored by an earlier
            // sign-in or refresh.
            return await Client.PostAsJsonAsync<Guid, MobileDatabaseStatus>("sync/RequestDatabaseForTech", techId);
        }

        public async Task<MobileDatabaseStatus> CheckoutDatabase(Guid mobileDatabaseId)
        {
            return await Client.PostAsJsonAsync<Guid, MobileDatabaseStatus>("sync/CheckoutDatabaseById", mobileDatabaseId);
        }

        public async Task<bool> DownloadDatabaseAsync(Guid mobileDatabaseId)
        {
            try
            {
                // The response stream is opened first, so a failed request returns false before
                // the connection is terminated or the file is touched.
                await using Stream responseStream = await Client.GetStreamAsync($"sync/DownloadDatabase/{mobileDatabaseId}");

                var sdfPath = _connectionManager.CurrentConnectionSetting.SelectedDatabase.Path;

                // The database connection is closed before its file is overwritten.
                await _connectionManager.TerminateConnectionAsync();

                await using var decompressionStream = new GZipStream(responseStream, CompressionMode.Decompress);
                await using var bufferStream = new MemoryStream();
                // The whole download is decompressed into memory first, so a truncated or corrupt
                // gzip stream throws before the database file is opened for writing.
                await decompressionStream.CopyToAsync(bufferStream);
                // Rewinds so the copy starts at the first decompressed byte.
                bufferStream.Position = 0;
                await using var fileStream = _fileManager.OpenWrite(sdfPath);
                await bufferStream.CopyToAsync(fileStream);
                return true;
            }
            catch(Exception e)
            {
                // Any failure, whether network, decompression or file write, is logged and
                // reported as false rather than thrown.
                _loggingService.Error("Error downloading database", e);
                return false;
            }
        }

        public async Task<MobileDatabaseStatus> UploadDatabaseAsync(Guid techId, Guid mobileDatabaseDetailsId, byte[] hashArray2)
        {
            return await Client.PostAsStreamAsync<MobileDatabaseStatus>("sync/UploadDatabase", async (requestStream, cancellationToken) =>
            {
                // Request body: 16 bytes of tech id and 16 bytes of details id in Guid.ToByteArray
                // order, then the first 40 bytes of hashArray2, then the gzip-compressed database
                // file. A hashArray2 shorter than 40 bytes makes WriteAsync throw.
                await requestStream.WriteAsync(techId.ToByteArray(), 0, 16, cancellationToken);
                await requestStream.WriteAsync(mobileDatabaseDetailsId.ToByteArray(), 0, 16, cancellationToken);
                await requestStream.WriteAsync(hashArray2, 0, 40, cancellationToken);

                // The connection is terminated after the header is written and before the file is
                // opened for reading; Reconnect restores it once the file has been copied.
                await _connectionManager.TerminateConnectionAsync();
                var physicalFile = _connectionManager.CurrentConnectionSetting.SelectedDatabase.Path;

                // Disposing the gzip stream at the end of the lambda writes its final block; by
                // default this also disposes the request stream it wraps.
                await using var compressionStream = new GZipStream(requestStream, CompressionMode.Compress);
                await using var fileStream = _fileManager.OpenRead(physicalFile);
                await fileStream.CopyToAsync(compressionStream, cancellationToken);
                _connectionManager.Reconnect();
            });
        }

        public async Task UploadLog(string databaseName, string filePath)
        {
            await Client.PostAsStreamAsync("sync/UploadLogs/ForTech", async (requestStream, cancellationToken) =>
            {
                // Header: a 4-byte length from BitConverter in the machine's byte order, then the
                // ASCII name bytes. Non-ASCII characters become '?', one byte each, so the length
                // equals the character count.
                byte[] nameBytes = Encoding.ASCII.GetBytes(databaseName);
                await requestStream.WriteAsync(BitConverter.GetBytes(nameBytes.Length), 0, 4, cancellationToken);
                await requestStream.WriteAsync(nameBytes, 0, nameBytes.Length, cancellationToken);

                // Remove the path info
                string fileName = filePath;
                // Both separator kinds are stripped in turn; for example, C:/logs\app.log becomes
                // logs\app.log and then app.log.
                if(fileName.Contains("/"))
                {
                    fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
                }
                if(fileName.Contains("\\"))
                {
                    fileName = fileName.Substring(fileName.LastIndexOf('\\') + 1);
                }

                byte[] fileNameBytes = Encoding.ASCII.GetBytes(fileName);
                // The file name uses the same length-prefixed layout, and the gzip-compressed log
                // content follows it.
                await requestStream.WriteAsync(BitConverter.GetBytes(fileNameBytes.Length), 0, 4, cancellationToken);
                await requestStream.WriteAsync(fileNameBytes, 0, fileNameBytes.Length, cancellationToken);

                await using var compressionStream = new GZipStream(requestStream, CompressionMode.Compress);
                // The full filePath is still used to open the file; only the name that is sent is
                // shortened.
                await using var filestream = _fileManager.OpenRead(filePath);
                await filestream.CopyToAsync(compressionStream, cancellationToken);
            });
        }

        public async Task<List<ChateauUser>> GetUsersAsync()
        {
            return await Client.GetAsync<List<ChateauUser>>("api/User/Technicians");
        }

        public async Task<Version> GetServiceVersion()
        {
            var content = await Client.GetAsync<Dictionary<string, SoftwareVersion>>("v1/Meta/Version");
            // Only the Service entry is read; a response without that key makes the dictionary
            // indexer throw KeyNotFoundException.
            return content["Service"].ToVersion();
        }
    }
}
