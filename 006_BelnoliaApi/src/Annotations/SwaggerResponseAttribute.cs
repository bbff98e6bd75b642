/*
 * Attribute recording a response status code as a string, with an optional description and
 * response type, repeatable on a class or method.
 */
using System;
using System.Net;

namespace Belnolia.Api.Annotations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        /// <summary>
        /// Leaves StatusCode null; only the response type is recorded.
        /// </summary>
        public SwaggerResponseAttribute(Type responseType)
        {
            Type = responseType;
        }

        public SwaggerResponseAttribute(string httpStatusCode, Type responseType)
        {
            StatusCode = httpStatusCode;
            Type = responseType;
        }

        public SwaggerResponseAttribute(int httpStatusCode, Type responseType)
        {
            StatusCode = httpStatusCode.ToString();
            Type = responseType;
        }

        public SwaggerResponseAttribute(HttpStatusCode httpStatusCode)
            : this(httpStatusCode, null)
        {
        }

        public SwaggerResponseAttribute(HttpStatusCode httpStatusCode, Type responseType)
        {
            // Casts the enum to its number before formatting, so HttpStatusCode.NotFound is stored
            // as "404" rather than as the member name.
            StatusCode = ((int)httpStatusCode).ToString();
            Type = responseType;
        }

        public string StatusCode { get; private set; }

        public string Description { get; set; }

        public Type Type { get; set; }
    }
}
