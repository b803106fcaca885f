/*
 * Signals a failed sign-in against an engine, carrying the engine URL and the status code
 * alongside the message.
 */
using System;

namespace LoginToCalmeRel.Models
{
    public class CalmeRelAuthenticationException : Exception
    {
        public string EngineUrl { get; }
        public int StatusCode { get; }

        public CalmeRelAuthenticationException(string engineUrl, int statusCode, string message)
            : base(message)
        {
            EngineUrl = engineUrl;
            StatusCode = statusCode;
        }
    }
}
