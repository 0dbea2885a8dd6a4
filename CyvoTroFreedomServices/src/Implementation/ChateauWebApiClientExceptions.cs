/*
 * Exceptions for failed office server responses. The base type carries an optional HTTP status
 * code and reason phrase, both null when it is built from a message alone, plus a settable Handled
 * flag. The 401 subtype always reports Unauthorized with a fixed message and adds lockout and
 * attempt-count details.
 */
using CyvoTro.Freedom.Services.Interfaces;
using System;
using System.Net;
using System.Net.Http;

namespace CyvoTro.Freedom.Services.Implementation
{
    public class ChateauWebApiResponseException : Exception
    {
        private readonly HttpStatusCode? _statusCode;

        public bool Handled { get; set; }

        public HttpStatusCode? StatusCode => _statusCode;
        public string ReasonPhrase { get; }

        public ChateauWebApiResponseException() : base()
        {
            _statusCode = null;
            ReasonPhrase = null;
        }

        public ChateauWebApiResponseException(string message) : base(message)
        {
            _statusCode = null;
            ReasonPhrase = null;
        }

        public ChateauWebApiResponseException(string message, HttpResponseMessage responseMessage) : base(message)
        {
            // Status and reason are copied from the response, so responseMessage must not be null
            // or a NullReferenceException is thrown.
            _statusCode = responseMessage.StatusCode;
            ReasonPhrase = responseMessage.ReasonPhrase;
        }

        public ChateauWebApiResponseException(string message, HttpStatusCode statusCode, string reasonPhrase = null) : base(message)
        {
            _statusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }
    }

    /// <summary>
    /// Represents HTTP 401 Unauthorized
    /// Used for Login Attempts
    /// </summary>
    public class ChateauUnauthorizedException : ChateauWebApiResponseException
    {
        public const string UnauthorizedMessage = "401 (Unauthorized)";

        public int? Attempts { get; }
        public bool Locked { get; }

        public ChateauUnauthorizedException() : base(UnauthorizedMessage, HttpStatusCode.Unauthorized)
        {
        }

        /// <summary>
        /// Attempts stays null unless it is given; the parameterless constructor leaves Locked
        /// false and Attempts null.
        /// </summary>
        public ChateauUnauthorizedException(bool locked, int? attempts = null) : base(UnauthorizedMessage, HttpStatusCode.Unauthorized)
        {
            Attempts = attempts;
            Locked = locked;
        }
    }
}
