/*
 * Thrown when RestClient's startup probe fails; because it is a WebException subclass,
 * WebException handlers still catch it.
 */
using System;
using System.Net;

namespace BuildScreen.Core.TeamCity
{
    public class RestClientConnectionException : WebException
    {
        public RestClientConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
