/*
 * Holds a base64 certificate and its serial number under camel-case property names.
 */
namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class CertificateGetData
    {
        public string certBase64 { get; set; }

        public string certSerial { get; set; }
    }
}
