/*
 * Asks to sign one XML text, giving its id and the serial of the signing certificate.
 */
namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class Sign78Request
    {
        public string iDToSign { get; set; }
        public string xMLDataToSign { get; set; }
        public string certSerial { get; set; }
    }
}
