using System;
using System.Net;

namespace SiteRemoteNG.Framework.Communication.Net.Security
{
    /// <summary>
    /// Raised by a security policy that refuses a request; StatusCode and Message are the reply.
    /// </summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
