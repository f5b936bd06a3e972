// Stand-in for the SharePoint add-in template's SharePointContext.cs (not served): SharePointContext,
// SharePointAcsContext and the provider base that Authentication/SharePointAcsContextProvider.cs derives from, with
// only the members the add-in calls. A request without a usable context token is sent to the site's
// /_layouts/15/AppRedirect.aspx (served by the site stand-in), which sends the browser back with a new one.
using System;
using System.Collections.Specialized;
using System.IdentityModel.Tokens;
using System.Web;

namespace Quatefen.SharePoint.Authentication
{
    public abstract class SharePointContext
    {
        /// <summary>
        /// Only the host url is kept and nothing is checked here; the template's constructor also
        /// keeps the other four values, and it throws ArgumentNullException on a null host url or
        /// on an empty language, client tag or product number.
        /// </summary>
        protected SharePointContext(Uri spHostUrl, Uri spAppWebUrl, string spLanguage, string spClientTag, string spProductNumber)
        {
            SPHostUrl = spHostUrl;
        }

        public Uri SPHostUrl { get; private set; }

        /// <summary>The SPHostUrl query parameter, when it is an absolute http(s) url.</summary>
        public static Uri GetSPHostUrl(HttpRequestBase httpRequest)
        {
            Uri spHostUrl;
            // The template first puts the parameter through TokenHelper.EnsureTrailingSlash; here
            // the url stays as sent, with no slash added.
            if (Uri.TryCreate(httpRequest.QueryString["SPHostUrl"], UriKind.Absolute, out spHostUrl) && (spHostUrl.Scheme == Uri.UriSchemeHttp || spHostUrl.Scheme == Uri.UriSchemeHttps))
            {
                return spHostUrl;
            }
            return null;
        }
    }

    public class SharePointAcsContext : SharePointContext
    {
        public SharePointAcsContext(Uri spHostUrl, Uri spAppWebUrl, string spLanguage, string spClientTag, string spProductNumber, string contextToken, SharePointContextToken contextTokenObj)
            : base(spHostUrl, spAppWebUrl, spLanguage, spClientTag, spProductNumber)
        {
            ContextToken = contextToken;
            CacheKey = contextTokenObj.CacheKey;
        }

        public string ContextToken { get; private set; }

        public string CacheKey { get; private set; }
    }

    public abstract class SharePointContextProvider
    {
        private const string SPHasRedirectedToSharePointKey = "SPHasRedirectedToSharePoint";
        private static readonly SharePointContextProvider current = new SharePointAcsContextProvider();

        /// <summary>Ok when the request carries (or the session holds) a valid context; else where to get one, if a GET can be sent there once.</summary>
        public static RedirectionStatus CheckRedirectionStatus(HttpContextBase httpContext, out Uri redirectUrl)
        {
            redirectUrl = null;
            bool bExpired = false;
            try
            {
                if (current.GetSharePointContext(httpContext) != null)
                {
                    return RedirectionStatus.Ok;
                }
            }
            catch (SecurityTokenExpiredException)
            {
                bExpired = true;
            }

            HttpRequestBase request = httpContext.Request;
            Uri spHostUrl = SharePointContext.GetSPHostUrl(request);
            if (spHostUrl == null || (!bExpired && !string.IsNullOrEmpty(request.QueryString[SPHasRedirectedToSharePointKey])) || request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                return RedirectionStatus.CanNotRedirect;
            }

            // In the template, the return url drops the standard tokens and gets {StandardTokens}
            // inserted, and its AppRedirect url also carries clientId; this one drops only
            // SPAppToken and sends no client id.
            NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
            query.Remove("SPAppToken");
            query[SPHasRedirectedToSharePointKey] = "1";
            string strReturnUrl = new UriBuilder(request.Url) { Query = query.ToString() }.Uri.AbsoluteUri;
            redirectUrl = new Uri(spHostUrl.AbsoluteUri.TrimEnd('/') + "/_layouts/15/AppRedirect.aspx?redirect_uri=" + Uri.EscapeDataString(strReturnUrl));
            return RedirectionStatus.ShouldRedirect;
        }

        public SharePointContext GetSharePointContext(HttpContextBase httpContext)
        {
            HttpRequestBase request = httpContext.Request;
            Uri spHostUrl = SharePointContext.GetSPHostUrl(request);
            if (spHostUrl == null)
            {
                return null;
            }
            SharePointContext spContext = LoadSharePointContext(httpContext);
            if (spContext == null || !ValidateSharePointContext(spContext, httpContext))
            {
                Uri spAppWebUrl;
                Uri.TryCreate(request.QueryString["SPAppWebUrl"], UriKind.Absolute, out spAppWebUrl);
                spContext = CreateSharePointContext(spHostUrl, spAppWebUrl, request.QueryString["SPLanguage"], request.QueryString["SPClientTag"], request.QueryString["SPProductNumber"], request);
                if (spContext != null)
                {
                    SaveSharePointContext(spContext, httpContext);
                }
            }
            return spContext;
        }

        protected abstract SharePointContext CreateSharePointContext(Uri spHostUrl, Uri spAppWebUrl, string spLanguage, string spClientTag, string spProductNumber, HttpRequestBase httpRequest);

        protected abstract bool ValidateSharePointContext(SharePointContext spContext, HttpContextBase httpContext);

        protected abstract SharePointContext LoadSharePointContext(HttpContextBase httpContext);

        protected abstract void SaveSharePointContext(SharePointContext spContext, HttpContextBase httpContext);
    }
}
