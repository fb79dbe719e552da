/*
 * Exception for a failed HTTP response, tagged with an HttpErrorExceptionSource naming the failing
 * stage. It copies status code, request URI and method from the HttpResponseMessage; a
 * NetworkResponse can be passed instead, its Response being used.
 */
using System;
using System.Net;
using System.Net.Http;
using AlvoVex.Models.NetworkModels;

namespace AlvoVex.Models.Exceptions
{
    public class HttpErrorException : Exception
    {
        public enum HttpErrorExceptionSource
        {
            General,
            ServerFailedToRefreshToken,
            RefreshedAuthTokenDoesNotWork,
            RefreshedSessionDoesNotWork
        }

        public HttpErrorExceptionSource ErrorSource { get; }
        public HttpStatusCode StatusCode { get; }
        public Uri Uri { get; }
        public HttpMethod Method { get; }

        public HttpErrorException(HttpErrorExceptionSource source, HttpResponseMessage httpResponseMessage) : base(
            source.ToString())
        {
            ErrorSource = source;
            StatusCode = httpResponseMessage.StatusCode;
            // Requires the response to carry its RequestMessage, since both URI and method are
            // read from it.
            Uri = httpResponseMessage.RequestMessage.RequestUri;
            Method = httpResponseMessage.RequestMessage.Method;
        }

        public HttpErrorException(HttpErrorExceptionSource source, NetworkResponse result) : this(source,
            result.Response)
        {
        }

        /// <summary>
        /// Built from stored fields, so a General source with status 404 reads "General 404
        /// NotFound".
        /// </summary>
        public override string Message => $"{ErrorSource} {(int)StatusCode} {StatusCode}";
    }
}
