using System.Web.Mvc;
using System.Web.Routing;

namespace Quatefen.SharePoint.Web
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Keeps requests for .axd handlers away from MVC so the handlers still serve them.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // The namespace limits controller lookup, so controllers outside
            // Quatefen.SharePoint.Controllers are not matched by this route.
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional },
                namespaces: new []{ "Quatefen.SharePoint.Controllers" }
            );
        }
    }
}
