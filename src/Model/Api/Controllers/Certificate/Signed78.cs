/*
 * Result for one invoice: its id, the XML signature produced and the XML that was signed.
 */
namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class Signed78
    {
        public string InvoiceID { get; set; }
        public string XMLSignature { get; set; }
        public string XMLDataToSign { get; set; }
    }
}
