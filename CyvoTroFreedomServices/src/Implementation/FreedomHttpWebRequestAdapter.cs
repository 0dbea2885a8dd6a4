/*
 * Wraps one HttpWebRequest behind the HttpWebRequestAdapter abstraction. Each overridden property
 * reads and writes the wrapped request directly, and the two async methods forward to its
 * request-stream and response calls. Callers set method, headers, buffering and content type, then
 * write the body and await the response. One constructor also installs a certificate validation
 * callback, and the other builds the request from a URL string only.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;
using Cyvotro.Common.Net;

namespace CyvoTro.Freedom.Services.Implementation
{
    internal class FreedomHttpWebRequestAdapter : HttpWebRequestAdapter
    {
        /// <summary>
        /// Created once in the constructor and never replaced. Every override acts on this
        /// instance, so settings take effect only if they are applied before the stream or response
        /// is requested.
        /// </summary>
        private readonly HttpWebRequest _request;

        /// <summary>
        /// The callback is set on this request alone, not process-wide, so it judges only this
        /// request's server certificate.
        /// </summary>
        public FreedomHttpWebRequestAdapter(Uri uri, RemoteCertificateValidationCallback serverCertificateValidationCallback) : base(uri)
        {
            _request = WebRequest.CreateHttp(uri);
            _request.ServerCertificateValidationCallback = serverCertificateValidationCallback;
        }

        /// <summary>
        /// No callback is set here, so default certificate validation applies.
        /// </summary>
        public FreedomHttpWebRequestAdapter(string url) : base(url)
        {
            _request = WebRequest.CreateHttp(url);
        }

        public override string Method
        {
            get => _request.Method;
            set => _request.Method = value;
        }

        public override WebHeaderCollection Headers
        {
            get => _request.Headers;
            set => _request.Headers = value;
        }

        public override bool PreAuthenticate
        {
            get => _request.PreAuthenticate;
            set => _request.PreAuthenticate = value;
        }

        public override bool SendChunked
        {
            get => _request.SendChunked;
            set => _request.SendChunked = value;
        }

        public override bool AllowWriteStreamBuffering
        {
            get => _request.AllowWriteStreamBuffering;
            set => _request.AllowWriteStreamBuffering = value;
        }

        public override bool AllowReadStreamBuffering
        {
            get => _request.AllowReadStreamBuffering;
            set => _request.AllowReadStreamBuffering = value;
        }

        public override string ContentType
        {
            get => _request.ContentType;
            set => _request.ContentType = value;
        }

        public override async Task<Stream> GetRequestStreamAsync()
        {
            return await _request.GetRequestStreamAsync();
        }

        /// <summary>
        /// The cast holds because WebRequest.CreateHttp yields an HttpWebRequest, whose responses
        /// are HttpWebResponse instances.
        /// </summary>
        public override async Task<HttpWebResponse> GetResponseAsync()
        {
            var response = await _request.GetResponseAsync();
            return (HttpWebResponse) response;
        }
    }
}
