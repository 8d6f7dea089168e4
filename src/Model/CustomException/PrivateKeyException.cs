/*
 * Exception type for private key failures. Its constructors, including the serialization one, only
 * forward their arguments to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace TaldaZo.Model.CustomException
{
    public class PrivateKeyException : Exception
    {
        public PrivateKeyException()
        {
        }

        public PrivateKeyException(string message) : base(message)
        {

        }

        public PrivateKeyException(string message, Exception innerException) : base(message, innerException)
        {

        }

        protected PrivateKeyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
