/*
 * Batch result holding a list of Signed78 entries.
 */
using System.Collections.Generic;

namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class SignsResponse
    {
        public List<Signed78> signed78s { get; set; }
    }
}
