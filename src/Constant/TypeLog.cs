/*
 * Enumerates two log kinds, INFO and ERROR, in that order.
 */
namespace TaldaZo.Constant
{
    public enum TypeLog
    {
        INFO,
        ERROR
    }
}
