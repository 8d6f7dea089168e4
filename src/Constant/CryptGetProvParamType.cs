/*
 * Declares an enum in TaldaZo.Constant that has no members at all.
 */
namespace TaldaZo.Constant
{
    public enum CryptGetProvParamType
    {
    }
}
