/*
 * Raised by XmlSign.SignWithPrivateKey when signing fails with a CryptographicException whose
 * message says the user cancelled. Each constructor only forwards its arguments to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace TaldaZo.Model.CustomException
{
    public class CancelTokenException : Exception
    {
        public CancelTokenException()
        {
        }

        public CancelTokenException(string message) : base(message)
        {

        }

        public CancelTokenException(string message, Exception innerException) : base(message, innerException)
        {

        }

        protected CancelTokenException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
