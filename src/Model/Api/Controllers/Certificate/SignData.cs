/*
 * Request and response body of SignningController.Sign: a certificate serial plus hash items, with
 * the list starting empty rather than null.
 */
using System.Collections.Generic;

namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class SignData
    {
        public string CertSerial { get; set; }

        public List<SignItem> SignItems { get; set; } = new List<SignItem>();
    }
}
