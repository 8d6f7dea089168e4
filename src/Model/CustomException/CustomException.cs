/*
 * General failure type. FileHelper wraps CRL errors in it, and Startup throws it for any request
 * it cannot route, which the listener answers with status 404.
 */
using System;
using System.Runtime.Serialization;

namespace TaldaZo.Model.CustomException
{
    public class CustomException : Exception
    {
        public CustomException()
        {
        }

        public CustomException(string message) : base(message)
        {
        }

        public CustomException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected CustomException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
