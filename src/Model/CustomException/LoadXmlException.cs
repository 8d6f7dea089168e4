/*
 * Raised by XmlSign.SignWithPrivateKey when the input XML cannot be parsed. It is thrown without a
 * message, so the parser's own error is not carried.
 */
using System;
using System.Runtime.Serialization;

namespace TaldaZo.Model.CustomException
{
    public class LoadXmlException : Exception
    {
        public LoadXmlException()
        {
        }

        public LoadXmlException(string message) : base(message)
        {

        }

        public LoadXmlException(string message, Exception innerException) : base(message, innerException)
        {

        }

        protected LoadXmlException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
