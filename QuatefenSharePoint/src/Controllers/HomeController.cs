/*
 * Serves the default Index view for GET requests; HSController.Init2 redirects here when the
 * referrer check fails.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Quatefen.SharePoint.Controllers
{
    public class HomeController : Controller
    {
        #region Action Results
        [HttpGet]
        public ActionResult Index()
        {
            return View();
        }
        #endregion
    }
}
