/*
 * Certificate returned by SignningController.GetCertificate: its DER bytes in base64 and its
 * serial number.
 */
namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class CertInfo
    {
        public string CertBase64 { get; set; }

        public string CertSerial { get; set; }
    }
}
