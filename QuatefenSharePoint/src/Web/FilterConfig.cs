/*
 * Registers one global MVC filter, HandleErrorAttribute, which handles exceptions thrown by
 * actions.
 */
using System.Web;
using System.Web.Mvc;

namespace Quatefen.SharePoint.Web
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
