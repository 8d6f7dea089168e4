/*
 * Batch form of Sign78Request: one id and one certificate serial for a list of Sign78 invoice and
 * XML pairs.
 */
using System.Collections.Generic;

namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class Sign78sRequest
    {
        public string iDToSign { get; set; }
        public string certSerial { get; set; }
        public List<Sign78> sign78s { get; set; }
    }
}
