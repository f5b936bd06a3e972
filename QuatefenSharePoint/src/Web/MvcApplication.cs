/*
 * Runs once at ASP.NET startup: logs a start marker, registers areas, global filters, routes and
 * bundles into their static tables, then starts a SessionManager. Any exception is logged rather
 * than rethrown, so the application keeps running with whatever registrations finished before the
 * failure.
 */
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using System;
using Quatefen.SharePoint.Common;
using System.Reflection;
using Quatefen.SharePoint.Quatefen;

namespace Quatefen.SharePoint.Web
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            try
            {
                // The location is built as declaring type plus method name, giving
                // Quatefen.SharePoint.Web.MvcApplication.Application_Start.
                LogHelper.fnWriteCommonInfoToFile($"{MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{MethodBase.GetCurrentMethod().Name}", "***********Starting Web Application***********", "");

                AreaRegistration.RegisterAllAreas();
                FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
                RouteConfig.RegisterRoutes(RouteTable.Routes);
                BundleConfig.RegisterBundles(BundleTable.Bundles);

                SessionManager sessionManager = new SessionManager();
                sessionManager.fnStart();
            }
            catch (Exception ex)
            {
                LogHelper.fnWriteCommonExceptionsToFile_WithoutSiteTitle("Exception in Starting the Web Application.", ex);
            }
        }
    }
}
