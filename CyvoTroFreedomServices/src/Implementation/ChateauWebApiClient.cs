/*
 * Talks to the server's sync API for the currently selected connection. Most calls go through
 * InvokeWebApi, which POSTs a form-encoded body with a Basic Authorization header and deserializes
 * the JSON reply. Database and log uploads stream a small binary header followed by a
 * gzip-compressed file through a request adapter. Map and database downloads gunzip the response
 * into memory. Every TLS connection uses ServerCertificateValidationCallback, which also accepts
 * one pinned certificate when normal validation fails. Failures are logged and turned into null,
 * false or default results, so callers must check for those values rather than catch exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.IO;
using Cyvotro.Common.Net;
using Cyvotro.Common.Services;
using Newtonsoft.Json;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class ChateauWebApiClient : IChateauWebApiClient
    {
        /// <summary>
        /// Used by CreateClient whenever a caller passes no timeout, which is the zero TimeSpan.
        /// </summary>
        private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(90);
        private readonly IConnectionManager _connectionManager;
        private readonly IFileManager _fileManager;
        private readonly ILoggingService _loggingService;
        private readonly Func<Uri, HttpWebRequestAdapter> _createRequestFunc;
        private const string SslThumbprint = "\u200E02 24 6c 38 b2 ad 9d ae 1e 23 d4 86 2e d6 46 5f 63 c1 ad 78";
        /// <summary>
        /// Spaces are removed and letters uppercased once, at type load.
        /// ServerCertificateValidationCallback compares the result case-insensitively with the
        /// certificate's Thumbprint.
        /// </summary>
        private static readonly string SslThumbprintFormatted = SslThumbprint.Replace(" ", "").Trim().ToUpper();
       
        public ChateauWebApiClient(IConnectionManager connectionManager, IFileManager fileManager, ILoggingService loggingService)
        {
            _connectionManager = connectionManager;
            _fileManager = fileManager;
            _loggingService = loggingService;
            // Streaming uploads use this factory, so they get the same certificate rule as the
            // HttpClient calls made through CreateClient.
            _createRequestFunc = u => new FreedomHttpWebRequestAdapter(u, ServerCertificateValidationCallback);
        }

        public async Task<List<ChateauUser>> GetUsersAsync()
        {
            return await InvokeWebApi<List<ChateauUser>>("listusers");
        }

        /// <summary>
        /// Failures while writing the request body are outside the try below and reach the caller.
        /// Only failures while getting or reading the response are logged and swallowed.
        /// </summary>
        public async Task UploadLog(string databaseName, string filePath)
        {
            var uri = CreateApiUri("UploadLogs/ForTech");
            var httpWebRequest = _createRequestFunc(uri);
            httpWebRequest.Method = "POST";
            httpWebRequest.Headers[HttpRequestHeader.Authorization] = EncodeCredentials();
            httpWebRequest.PreAuthenticate = true;
            httpWebRequest.SendChunked = true;
            // buffering cause OutOfMemeryException
            httpWebRequest.AllowWriteStreamBuffering = false;
            httpWebRequest.AllowReadStreamBuffering = false;
            httpWebRequest.ContentType = "application/octet-stream";
            using (var requestStream = await httpWebRequest.GetRequestStreamAsync())
            {
                // database name or guid.
                var nameBytes = Encoding.ASCII.GetBytes(databaseName);
                // The length is written as 4 bytes in the machine's byte order, ahead of the ASCII
                // bytes. For example, "abc" on a little-endian machine is sent as 03 00 00 00 61
                // 62 63.
                await requestStream.WriteAsync(BitConverter.GetBytes(nameBytes.Length), 0, 4);
                await requestStream.WriteAsync(nameBytes, 0, nameBytes.Length);
                var fileName = filePath;
                // Both separators are stripped, one after the other, so mixed paths reduce to the
                // bare name. For example, "logs/x\app.log" becomes "x\app.log" after the first
                // step and "app.log" after the second.
                if (fileName.Contains("/"))
                {
                    fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
                }
                if (fileName.Contains("\\"))
                {
                    fileName = fileName.Substring(fileName.LastIndexOf('\\') + 1);
                }
                var fileNameBytes = Encoding.ASCII.GetBytes(fileName);
                await requestStream.WriteAsync(BitConverter.GetBytes(fileNameBytes.Length), 0, 4);
                await requestStream.WriteAsync(fileNameBytes, 0, fileNameBytes.Length);
                // The gzip data follows the two length-prefixed fields directly. Disposing
                // compressionStream writes the gzip trailer and, since it does not leave
                // requestStream open, also ends the request body before the response is requested.
                using (var compressionStream = new GZipStream(requestStream, CompressionMode.Compress))
                using (var filestream = _fileManager.OpenRead(filePath))
                {
                    await filestream.CopyToAsync(compressionStream);
                }
            }
            try
            {
                using (var webResponse = await httpWebRequest.GetResponseAsync())
                {
                    // Any other status throws here, and the catch below logs it rather than
                    // passing it to the caller.
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"The server returned an unexpected status code: {webResponse.StatusCode}.");
                    }
                    using (var stream = webResponse.GetResponseStream())
                    {
                        var serializer = new JsonSerializer();
                        using (var reader = new StreamReader(stream))
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            serializer.Deserialize<MobileDatabaseStatus>(jsonReader);
                        }
                    }
                }
            }
            catch (TaskCanceledException e)
            {
                HandleException(e, true);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// The request body is the two GUIDs as 16 raw bytes each, followed by the gzip-compressed
        /// selected database file. The method returns the server's MobileDatabaseStatus, or null
        /// after logging any failure, including failures while writing the body.
        /// </summary>
        public async Task<MobileDatabaseStatus> UploadDatabaseAsync(Guid techId, Guid mobileDatabaseDetailsId)
        {
            try
            {
                var uri = CreateApiUri("uploaddatabase");
                var httpWebRequest = _createRequestFunc(uri);
                httpWebRequest.Method = "POST";
                httpWebRequest.Headers[HttpRequestHeader.Authorization] = EncodeCredentials();
                httpWebRequest.PreAuthenticate = true;
                httpWebRequest.SendChunked = true;
                // buffering cause OutOfMemeryException
                httpWebRequest.AllowWriteStreamBuffering = false;
                httpWebRequest.AllowReadStreamBuffering = false;
                httpWebRequest.ContentType = "application/octet-stream";
                using (var requestStream = await httpWebRequest.GetRequestStreamAsync())
                {
                    await requestStream.WriteAsync(techId.ToByteArray(), 0, 16);
                    await requestStream.WriteAsync(mobileDatabaseDetailsId.ToByteArray(), 0, 16);
                    // The file uploaded is whichever database is selected in the current
                    // connection at the moment of the call.
                    var filePath = _connectionManager.CurrentConnectionSetting.SelectedDatabase.Path;
                    using (var compressionStream = new GZipStream(requestStream, CompressionMode.Compress))
                    using (var fileStream = _fileManager.OpenRead(filePath))
                    {
                        await fileStream.CopyToAsync(compressionStream);
                    }
                }
                using (var webResponse = await httpWebRequest.GetResponseAsync())
                {
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"The server returned an unexpected status code: {webResponse.StatusCode}.");
                    }
                    using (var stream = webResponse.GetResponseStream())
                    {
                        var serializer = new JsonSerializer();
                        using (var reader = new StreamReader(stream))
                        using (var jsonReader = new JsonTextReader(reader))
                        {
                            return serializer.Deserialize<MobileDatabaseStatus>(jsonReader);
                        }
                    }
                }
            }
            catch (TaskCanceledException e)
            {
                HandleException(e, true);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            return null;
        }

        /// <summary>
        /// Map Files....
        /// </summary>
        public async Task<List<MapFile>> ListMapFiles()
        {
            return await InvokeWebApi<List<MapFile>>("listmapfiles");
        }

        public async Task<Version> GetServiceVersion()
        {
            return await InvokeWebApi<Version>("Version");
        }

        public async Task<byte[]> DownloadMapFile(Guid mapFileId)
        {
            using (var client = CreateClient(TimeSpan.FromMinutes(3)))
            {
                // The empty key makes FormUrlEncodedContent send the body as "=" followed by the
                // GUID, with no field name. GetDatabaseStatusAsync, RequestDatabaseForTechAsync,
                // CheckoutDatabase and DownloadDatabaseAsync use the same shape.
                var parameters = new Dictionary<string, string>()
                {
                    { "", mapFileId.ToString() },
                };
                using (var request = BuildApiRequestMessage("downloadmapfile", parameters))
                {
                    try
                    {
                        // ResponseContentRead buffers the whole compressed body before SendAsync
                        // completes. The three-minute client timeout therefore covers the full
                        // download.
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                        {
                            if (response.StatusCode != HttpStatusCode.OK)
                            {
                                throw new Exception($"The server returned an unexpected status code: {response.StatusCode}.");
                            }
                            using (var memoryStream = new MemoryStream())
                            {
                                using (var stream = await response.Content.ReadAsStreamAsync())
                                using (var decompressionStream = new GZipStream(stream, CompressionMode.Decompress))
                                {
                                    // The decompressed map is held entirely in memory and returned
                                    // as one array. The method returns null if anything fails.
                                    await decompressionStream.CopyToAsync(memoryStream);
                                    return memoryStream.ToArray();
                                }
                            }
                        }
                    }
                    catch (TaskCanceledException e)
                    {
                        HandleException(e, true);
                    }
                    catch (Exception e)
                    {
                        HandleException(e);
                    }
                    return null;
                }
            }
        }

        public async Task<ChateauApiConnectionStatus> TestConnectionAsync()
        {
            // A short 20-second timeout lets the connection test fail quickly.
            using (var client = CreateClient(TimeSpan.FromSeconds(20)))
            {
                using (var request = BuildApiRequestMessage("testconnection"))
                {
                    try
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                        {
                            // 200 means success and 401 means the user name and password were
                            // rejected. Any other status throws, is logged by the catch below, and
                            // is reported as ConnectionTimeout.
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.OK: return ChateauApiConnectionStatus.Success;
                                case HttpStatusCode.Unauthorized: return ChateauApiConnectionStatus.BadUserNamePassword;
                            }
                            throw new Exception("Unexpected result from the server.");
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // A timeout is returned as ConnectionTimeout without being logged, unlike
                        // other failures.
                        return ChateauApiConnectionStatus.ConnectionTimeout;
                    }
                    catch (Exception e)
                    {
                        HandleException(e);
                        return ChateauApiConnectionStatus.ConnectionTimeout;
                    }
                }
            }
        }

        public async Task<List<string>> GetDatabaseListAsync()
        {
            return await InvokeWebApi<List<string>>("listdatabases");
        }

        public async Task<MobileDatabaseStatus> GetDatabaseStatusAsync(Guid mobileDatabaseId)
        {
            var parameters = new Dictionary<string, string>
            {
                { "", mobileDatabaseId.ToString() }
            };
            return await InvokeWebApi<MobileDatabaseStatus>("databasestatus", parameters, TimeSpan.FromSeconds(75));
        }

        public async Task<MobileDatabaseStatus> RequestDatabaseForTechAsync(Guid techId)
        {
            var parameters = new Dictionary<string, string>
            {
                { "", techId.ToString() }
            };
            return await InvokeWebApi<MobileDatabaseStatus>("requestdatabase", parameters, TimeSpan.FromSeconds(45));
        }

        public async Task<MobileDatabaseStatus> CheckoutDatabase(Guid mobileDatabaseId)
        {
            var parameters = new Dictionary<string, string>
            {
                { "", mobileDatabaseId.ToString() }
            };
            return await InvokeWebApi<MobileDatabaseStatus>("checkoutdatabase", parameters, TimeSpan.FromSeconds(45));
        }

        public async Task<bool> DownloadDatabaseAsync(Guid mobileDatabaseId)
        {
            using (var client = CreateClient(TimeSpan.FromMinutes(10)))
            {
                var parameters = new Dictionary<string, string>
                {
                    { "", mobileDatabaseId.ToString()}
                };
                using (var request = BuildApiRequestMessage("downloaddatabase", parameters))
                {
                    try
                    {
                        // The target path is read before the request is sent, so a change of
                        // selection during the download does not redirect the write.
                        var sdfPath = _connectionManager.CurrentConnectionSetting.SelectedDatabase.Path;
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                        {
                            if (response.StatusCode != HttpStatusCode.OK)
                            {
                                throw new Exception($"The server returned an unexpected status code: {response.StatusCode}.");
                            }
                            // The whole response is decompressed into memory before the local file
                            // is opened. A timeout or corrupt gzip stream therefore throws before
                            // the database file is ever opened for writing.
                            using (var bufferStream = new MemoryStream())
                            {
                                using (var stream = await response.Content.ReadAsStreamAsync())
                                using (var decompressionStream = new GZipStream(stream, CompressionMode.Decompress))
                                {
                                    await decompressionStream.CopyToAsync(bufferStream);
                                }
                                // The buffer must be rewound after being filled; otherwise
                                // CopyToAsync would start at the end and write nothing.
                                bufferStream.Position = 0;
                                using (var fileStream = _fileManager.OpenWrite(sdfPath))
                                {
                                    await bufferStream.CopyToAsync(fileStream);
                                }
                            }
                        }
                        // True is returned only after the file write finishes. Every caught
                        // failure is logged and yields false.
                        return true;
                    }
                    catch (TaskCanceledException e)
                    {
                        HandleException(e, true);
                    }
                    catch (Exception e)
                    {
                        HandleException(e);
                    }
                    return false;
                }
            }
        }

        private void HandleException(Exception e, bool isConnectionTimeout = false)
        {
            _loggingService.Error(e);
        }

        /// <summary>
        /// Used by InvokeWebApi when a non-OK reply is an HTML page, so the page text is logged
        /// together with the status and a message naming the API.
        /// </summary>
        private void HandleServerError(string content, HttpStatusCode responseStatusCode, string message)
        {
            _loggingService.Error($"Server Error: {content}: {responseStatusCode}: {message}");
        }

        /// <summary>
        /// Every API call is a POST with a form-encoded body, sent even when empty, plus the Basic
        /// credentials header built from the current connection.
        /// </summary>
        private HttpRequestMessage BuildApiRequestMessage(string api, Dictionary<string, string> parameters = null)
        {
            var uri = CreateApiUri(api);
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            var credentials = EncodeCredentials();
            request.Headers.Add("Authorization", credentials);
            if (parameters == null)
            {
                parameters = new Dictionary<string, string>();
            }
            request.Content = new FormUrlEncodedContent(parameters);
            return request;
        }

        /// <summary>
        /// The user name is followed by ";" and the selected database name when one is selected,
        /// then ":" and the password. The result is ISO-8859-1 encoded and base64 encoded. For
        /// example, user "u", database "D" and password "p" encode "u;D:p".
        /// </summary>
        private string EncodeCredentials()
        {
            var currentConnection = _connectionManager.CurrentConnectionSetting;
            var userNamePlus = currentConnection.Credentials.UserName;
            if (currentConnection.SelectedDatabase != null)
            {
                userNamePlus += $";{currentConnection.SelectedDatabase.Name}";
            }
            string encoded = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(userNamePlus + ":" + currentConnection.Credentials.Password));
            return "Basic " + encoded;
        }

        /// <summary>
        /// Setting Path replaces any path already in FreedomUrl while keeping scheme, host and
        /// port. A FreedomUrl with path /app and api "listusers" yields the path /sync/listusers.
        /// </summary>
        private Uri CreateApiUri(string api)
        {
            var connection = _connectionManager.CurrentConnectionSetting;
            var builder = new UriBuilder(connection.FreedomUrl)
            {
                Path = $"sync/{api}"
            };
            return builder.Uri;
        }

        /// <summary>
        /// Each call builds a new handler and client carrying the certificate callback, and the
        /// caller disposes them with a using block. A zero timeout, which is also the default
        /// argument, selects the 90-second default.
        /// </summary>
        private HttpClient CreateClient(TimeSpan timeout = new TimeSpan())
        {
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = ServerCertificateValidationCallback };
            var httpClient = new HttpClient(handler) { Timeout = timeout == new TimeSpan() ? _defaultTimeout : timeout };
            return httpClient;
        }



        /// <summary>
        /// The method is static so it can serve both HttpClientHandler and the request adapter. A
        /// certificate with no policy errors is accepted. Otherwise it is accepted only when it is
        /// an X509Certificate2 whose thumbprint matches the pinned value; a non-X509Certificate2
        /// gives null, which fails the comparison.
        /// </summary>
        public static bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            var realCert = certificate as X509Certificate2;
            return SslThumbprintFormatted.Equals(realCert?.Thumbprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The generic path behind most API calls. A 200 reply is deserialized from JSON into
        /// TResult. Every other outcome is logged and yields default(TResult), which is null for
        /// the lists, Version and MobileDatabaseStatus used here.
        /// </summary>
        private async Task<TResult> InvokeWebApi<TResult>(string api, Dictionary<string, string> parameters = null, TimeSpan timeout = new TimeSpan())
        {
            using (var client = CreateClient(timeout))
            {
                using (var request = BuildApiRequestMessage(api, parameters))
                {
                    try
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                        {
                            if (response.StatusCode != HttpStatusCode.OK)
                            {
                                var content = await response.Content.ReadAsStringAsync();
                                // An HTML error page is logged in full through HandleServerError.
                                // Any other non-OK body throws instead, and the generic catch
                                // below logs it.
                                if (content.StartsWith("<!DOCTYPE html>", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    HandleServerError(content, response.StatusCode, $"Error calling web api: {api}");
                                    return default(TResult);
                                }
                                throw new Exception($"The server returned an unexpected status code: {response.StatusCode}.");
                            }
                            using (var stream = await response.Content.ReadAsStreamAsync())
                            {
                                var serializer = new JsonSerializer();
                                using (var reader = new StreamReader(stream))
                                using (var jsonReader = new JsonTextReader(reader))
                                {
                                    return serializer.Deserialize<TResult>(jsonReader);
                                }
                            }
                        }
                    }
                    catch (TaskCanceledException e)
                    {
                        HandleException(e, true);
                    }
                    catch (Exception e)
                    {
                        HandleException(e);
                    }
                    return default(TResult);
                }
            }
        }


    }
}
