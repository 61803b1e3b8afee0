/*
 * Base for controllers whose actions all require an authenticated user.
 */
using System.Web;
using System.Web.Mvc;

namespace DorveLia.Controllers
{
    [Authorize]
    public abstract class BaseController : Controller
    {
    }
}
