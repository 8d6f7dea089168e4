/*
 * One entry of SignData: the hash to sign and a field for its signed value.
 */
namespace TaldaZo.Model.Api.Controllers.Certificate
{
    public class SignItem
    {
        public string HashData { get; set; }
        public string SignedData { get; set; }
    }
}
