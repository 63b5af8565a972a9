/*
 * Thrown when RestClient fails to load an XML document; it keeps the original WebException as its
 * inner exception.
 */
using System;
using System.Net;

namespace BuildScreen.Core.TeamCity
{
    public class RestClientLoadDocumentException : WebException
    {
        public RestClientLoadDocumentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
