/*
 * One invoice id paired with the XML text to be signed for it.
 */
namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class Sign78
    {
        public string invoiceID { get; set; }
        public string xMLDataToSign { get; set; }
    }
}
