/*
 * Forwards every property and call to one HttpWebRequest created in the constructor, and makes
 * each member virtual so a derived class can stand in for a real request. The usual HttpWebRequest
 * order applies: set the method, headers and flags, write any body through GetRequestStreamAsync,
 * then call GetResponseAsync.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Cyvotro.Common.Net
{
    /// <summary>
    /// Wraps an <see cref="HttpWebRequest"/> behind virtual members, so callers can supply their own request.
    /// </summary>
    public class HttpWebRequestAdapter
    {
        private readonly HttpWebRequest _request;

        public HttpWebRequestAdapter(Uri uri)
        {
            _request = WebRequest.CreateHttp(uri);
        }

        public HttpWebRequestAdapter(string url)
        {
            _request = WebRequest.CreateHttp(url);
        }

        public virtual string Method
        {
            get => _request.Method;
            set => _request.Method = value;
        }

        /// <summary>
        /// HttpWebRequest throws InvalidOperationException when these settings are changed after
        /// the request stream has been opened.
        /// </summary>
        public virtual WebHeaderCollection Headers
        {
            get => _request.Headers;
            set => _request.Headers = value;
        }

        public virtual bool PreAuthenticate
        {
            get => _request.PreAuthenticate;
            set => _request.PreAuthenticate = value;
        }

        public virtual bool SendChunked
        {
            get => _request.SendChunked;
            set => _request.SendChunked = value;
        }

        public virtual bool AllowWriteStreamBuffering
        {
            get => _request.AllowWriteStreamBuffering;
            set => _request.AllowWriteStreamBuffering = value;
        }

        public virtual bool AllowReadStreamBuffering
        {
            get => _request.AllowReadStreamBuffering;
            set => _request.AllowReadStreamBuffering = value;
        }

        public virtual string ContentType
        {
            get => _request.ContentType;
            set => _request.ContentType = value;
        }

        public virtual Task<Stream> GetRequestStreamAsync()
        {
            return _request.GetRequestStreamAsync();
        }

        public virtual async Task<HttpWebResponse> GetResponseAsync()
        {
            // The cast holds because CreateHttp makes an HTTP request. A non-success status makes
            // the await throw WebException, whose Response still carries the reply.
            return (HttpWebResponse)await _request.GetResponseAsync();
        }
    }
}
