/*
 * Declares the controllers' interface, which has no members to implement.
 */
namespace TaldaZo.Model.Controllers
{
    public interface IBaseController
    {
    }
}
