/*
 * Records a revocation list URL, a certificate serial and the date that certificate was revoked.
 */
using System;

namespace TaldaZo.Model.Crl
{
    public class CrlResult
    {
        public string CrlUrl { get; set; }

        public string Serial { get; set; }

        public DateTime CertRevokedDate { get; set; }
    }
}
