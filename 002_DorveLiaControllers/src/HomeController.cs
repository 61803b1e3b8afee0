/*
 * Renders the home page view with no model or data.
 */
using DorveLia.Models;
using DorveLia.Services;
using System;
using System.Web;
using System.Web.Mvc;

namespace DorveLia.Controllers
{
    public class HomeController : BaseController
    {

        // GET: Home
        public ActionResult Index()
        {          
            return View();
        }
    }
}
