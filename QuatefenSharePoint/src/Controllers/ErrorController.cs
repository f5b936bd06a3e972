/*
 * Renders the default Error view with output caching disabled (zero duration, no store), so every
 * error response is built fresh.
 */
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.SharePointCode;
using System;
using System.Web;
using System.Web.Mvc;

namespace Quatefen.SharePoint.Controllers
{
    [OutputCache(Duration = 0, NoStore = true)]
    public class ErrorController : Controller
    {
        #region Action Results
        public ActionResult Index()
        {
            return View();
        }
        #endregion
    }
}
