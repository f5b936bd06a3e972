using System;
using System.Web.Mvc;

using Quatefen.SharePoint.Authentication;

namespace Quatefen.SharePoint.Filters
{
    /// <summary>
    /// Checks if the current request requires access token renewal and redirects to the
    /// token renewal URL if needed.
    /// </summary>
    public class SharePointContextFilterAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Redirect to token renewal page if needed.
        /// </summary>
        /// <param name="filterContext">The action context.</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Fails fast, because every later step reads the request from this context.
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }

            Uri redirectTarget;
            RedirectionStatus status = SharePointContextProvider.CheckRedirectionStatus(filterContext.HttpContext, out redirectTarget);

            switch (status)
            {
                case RedirectionStatus.Ok:
                    // Leaving Result unset lets the action run as usual.
                    return;

                case RedirectionStatus.ShouldRedirect:
                    // Setting Result stops the action from running; the user goes to the token
                    // renewal URL.
                    filterContext.Result = new RedirectResult(redirectTarget.AbsoluteUri);
                    break;
                case RedirectionStatus.CanNotRedirect:
                    // Renders the shared Error view when the token cannot be renewed by
                    // redirecting.
                    filterContext.Result = new ViewResult { ViewName = "Error" };
                    break;
            }
        }
    }
}
