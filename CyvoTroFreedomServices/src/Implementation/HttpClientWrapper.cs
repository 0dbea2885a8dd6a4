/*
 * Sends requests to the API at the current connection's URL. Each public method builds the URI
 * from IConnectionManager's current setting, sets or clears a bearer token from
 * TokenAuthenticationStateProvider, sends the request and turns failures into exceptions. JSON
 * calls share one HttpClient whose default Authorization header is rewritten before every call,
 * while the streaming POST builds its own request object with a chunked, unbuffered body.
 * EnsureSuccessStatusCode maps a 401 to ChateauUnauthorizedException, using the body to tell a
 * locked account from a maxed-out one, and other failures to ChateauWebApiResponseException.
 */
using Cyvotro.Common.Services;
using CyvoTro.Freedom.Data.Models;
using CyvoTro.Freedom.Services.Events;
using CyvoTro.Freedom.Services.Interfaces;
using Newtonsoft.Json.Linq;
using Prism.Events;
using System;
using System.IO;
using Stream = System.IO.Stream;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class HttpClientWrapper
    {
        /// <summary>
        /// One client for the wrapper's lifetime; the Authorization header set on it applies to
        /// every request it sends until the next call overwrites it.
        /// </summary>
        private readonly HttpClient _client;
        private readonly ILoggingService _loggingService;
        private readonly TokenAuthenticationStateProvider _stateProvider;
        private readonly IConnectionManager _connectionManager;

        public HttpClientWrapper(ILoggingService loggingService, TokenAuthenticationStateProvider stateProvider, IConnectionManager connectionManager)
        {
            _client = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ServerCertificateValidationCallback
            });
            // A request taking longer than 90 seconds is cancelled by the client.
            _client.Timeout = TimeSpan.FromSeconds(90);
            _loggingService = loggingService;
            _stateProvider = stateProvider;
            _connectionManager = connectionManager;
        }
        
        /// <summary>
        /// Accepts a server certificate only when the platform reports no SSL policy errors; the
        /// streaming POST passes the same rule to its request adapter.
        /// </summary>
        private static bool ServerCertificateValidationCallback(object sender, X509Certificate? certificate, X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public async Task<TReturn?> PostAsJsonAsync<TValue, TReturn>(string requestUri, TValue value, JsonSerializerOptions? options = null, System.Threading.CancellationToken cancellationToken = default, bool anonymous = false)
        {
            try
            { 
                // The header is set just before sending, so each call goes out with the token
                // current at that moment.
                await SetAuthorizationHeaders(anonymous);
                var uri = CreateApiUri(requestUri);
            
                var response = await _client.PostAsJsonAsync(uri, value, cancellationToken);
                await EnsureSuccessStatusCode(response);
                return await response.Content.ReadFromJsonAsync<TReturn>(options ?? DefaultJsonSerializerOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Pauses in an attached debugger, then rethrows the original exception unchanged
                // to the caller.
                System.Diagnostics.Debugger.Break();
                throw;
            }
        }

        public async Task<Stream> GetStreamAsync(string requestUri, System.Threading.CancellationToken cancellationToken = default, bool anonymous = false)
        {
            await SetAuthorizationHeaders(anonymous);
            var uri = CreateApiUri(requestUri);

            var response = await _client.GetAsync(uri, cancellationToken);
            await EnsureSuccessStatusCode(response);
            // The response is not disposed here; the returned stream is the caller's to read and
            // dispose.
            return await response.Content.ReadAsStreamAsync();
        }
        
        public async Task<TResult?> GetAsync<TResult>(string requestUri, JsonSerializerOptions? options = null, System.Threading.CancellationToken cancellationToken = default, bool anonymous = false)
        {
            await SetAuthorizationHeaders(anonymous);
            var uri = CreateApiUri(requestUri);
            
            var response = await _client.GetAsync(uri, cancellationToken);
            await EnsureSuccessStatusCode(response);
            return await response.Content.ReadFromJsonAsync<TResult>(options ?? DefaultJsonSerializerOptions, cancellationToken);
        }

        public async Task PostAsStreamAsync(string requestUri, Func<Stream, System.Threading.CancellationToken, Task> writeToStream, System.Threading.CancellationToken cancellationToken = default, bool anonymous = false)
        {
            // Delegates with a response reader that ignores the body, so only the status code is
            // checked.
            await PostAsStreamAsync(requestUri, writeToStream, (responseStream, token) => Task.CompletedTask, cancellationToken, anonymous);
        }

        public async Task<TResult?> PostAsStreamAsync<TResult>(string requestUri, Func<Stream, System.Threading.CancellationToken, Task> writeToStream, JsonSerializerOptions? options = null, System.Threading.CancellationToken cancellationToken = default, bool anonymous = false)
        {
            var result = default(TResult);
            // The reader lambda stores the deserialized body in result; if the request fails, the
            // private overload logs and swallows the error and result stays default.
            await PostAsStreamAsync(requestUri, writeToStream, async (responseStream, token) => {
                result = await JsonSerializer.DeserializeAsync<TResult>(responseStream, options ?? DefaultJsonSerializerOptions, cancellationToken); 
            }, cancellationToken, anonymous);
            return result;
        }

        /// <summary>
        /// Shared streaming POST: writeToStream fills the chunked request body, then readResponse
        /// consumes the body of a 200 response. Exceptions, including cancellation, are logged and
        /// not rethrown, so callers see normal completion.
        /// </summary>
        private async Task PostAsStreamAsync(string requestUri, Func<Stream, System.Threading.CancellationToken, Task> writeToStream, Func<Stream, System.Threading.CancellationToken, Task> readResponse, System.Threading.CancellationToken cancellationToken = default, bool anonymous = false)
        {
            try
            {
                var uri = CreateApiUri(requestUri);

                var request = new FreedomHttpWebRequestAdapter(uri, ServerCertificateValidationCallback)
                {
                    Method = "POST",
                    PreAuthenticate = true,
                    SendChunked = true,
                    AllowWriteStreamBuffering = false,
                    AllowReadStreamBuffering = false,
                    ContentType = "application/octet-stream"
                };

                if (anonymous)
                {
                    // Anonymous calls send no Authorization header; HashIncluded is cleared on
                    // both paths.
                    request.Headers["Authorization"] = null;
                    request.Headers["HashIncluded"] = null;
                }
                else
                {
                    var authToken = await _stateProvider.GetTokenAsync();
                    // An empty or blank token sends no header rather than a bare "Bearer ".
                    request.Headers["Authorization"] = string.IsNullOrWhiteSpace(authToken.Token) ? null : "Bearer " + authToken.Token;
                    request.Headers["HashIncluded"] = null;
                }

                // The writer ends the body by disposing the stream; a second dispose here throws.
                var stream = await request.GetRequestStreamAsync();
                {
                    await writeToStream(stream, cancellationToken);
                }
                using (var response = await request.GetResponseAsync())
                {
                    // Only 200 counts as success here, unlike IsSuccessStatusCode in the JSON
                    // paths; a 201 or 204 also throws and is then logged by the catch below.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"The server returned an unexpected status code: {response.StatusCode}.");
                    }

                    await using var responseStream = response.GetResponseStream();
                    await readResponse(responseStream, cancellationToken);
                }
            }
            catch (TaskCanceledException tce)
            {
                _loggingService.Error(tce);
            }
            catch (Exception e)
            {
                _loggingService.Error(e);
            }
        }

        private Uri CreateApiUri(string api)
        {
            // The API path replaces any path in FreedomUrl while scheme, host and port are kept; a
            // current setting must exist, since its FreedomUrl is read directly.
            var builder = new UriBuilder(_connectionManager.CurrentConnectionSetting.FreedomUrl)
            {
                Path = api
            };
            return builder.Uri;
        }

        private async ValueTask SetAuthorizationHeaders(bool anonymous)
        {
            if (anonymous)
            {
                _client.DefaultRequestHeaders.Authorization = null;
            }
            else
            {
                var authToken = await _stateProvider.GetTokenAsync();
                _client.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(authToken.Token) ? null : new AuthenticationHeaderValue("Bearer", authToken.Token);
            }
        }

        private async ValueTask EnsureSuccessStatusCode(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // A 401 body shorter than 8 characters that contains "maxed" gives an unlocked
                    // exception; this check runs before the number check.
                    if (!string.IsNullOrWhiteSpace(errorContent) && errorContent.Length < 8 && errorContent.Contains("maxed", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ChateauUnauthorizedException(locked: false);
                    }

                    // A 401 body that is a whole number (the minutes until the account unlocks)
                    // marks a locked account.
                    if (int.TryParse(errorContent, out var minutes))
                    {
                        // Example: a body of "15" parses and gives a locked exception; a body of
                        // "Unauthorized" matches neither test and the plain exception is thrown.
                        throw new ChateauUnauthorizedException(locked: true);
                    }
                    throw new ChateauUnauthorizedException();
                }

                var content = await response.Content.ReadAsStringAsync();

                try
                {
                    // A JSON object body with a detail field is reduced to that field, so
                    // {"detail":"Not found"} becomes Not found; a body without it, or not a JSON
                    // object, is kept as is.
                    content = JObject.Parse(content)["detail"]?.ToString() ?? content;
                }
                catch (Exception e)
                {
                    //The response isn't json, which is fine
                }

                // Logged before throwing so the failure is recorded even if the caller swallows
                // the exception.
                _loggingService.Error(response.ReasonPhrase + " --- " + content);
                throw new ChateauWebApiResponseException(content, response);
            }
        }

        /// <summary>
        /// Used when a caller passes no options: property names match case-insensitively, are
        /// written in camelCase, and enums travel as their names rather than numbers.
        /// </summary>
        static JsonSerializerOptions DefaultJsonSerializerOptions { get; } = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };
    }
}
