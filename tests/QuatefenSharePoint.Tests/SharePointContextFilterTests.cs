/*
 * Runs the SharePoint context filter and ClientContextCollection without a web server. The filter
 * gets a hand-built HttpContextBase whose request carries only a query string. Its
 * ActionExecutingContext's Result then tells whether the action would run, redirect or fail.
 * Tokens are issued with the client secret from App.config. Creating System.Web objects switches
 * Mono's ConfigurationManager to the web configuration, so both tests save its private
 * configSystem field beforehand and set it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using Quatefen.SharePoint.Filters;
using Quatefen.SharePoint.Models;
using SharePointSiteStandIn;
using Xunit;

namespace QuatefenSharePoint.Tests
{
    /// <summary>
    /// SharePointContextFilterAttribute through SharePointAcsContextProvider and the TokenHelper stand-in.
    /// </summary>
    public class SharePointContextFilterTests
    {
        private sealed class Session : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> dictValues = new Dictionary<string, object>();
            public override object this[string name]
            {
                // Missing keys read as null, as ASP.NET's session does.
                get { object o; return dictValues.TryGetValue(name, out o) ? o : null; }
                set { dictValues[name] = value; }
            }
        }

        // Plain request and response: System.Web's HttpRequest, HttpResponse and HttpUtility switch Mono's config to the web one.
        private sealed class Request : HttpRequestBase
        {
            private readonly NameValueCollection query;
            private readonly Uri url;
            public Request(string strQuery)
            {
                query = new NameValueCollection();
                // Each &-separated pair must contain "=", or Split('=')[1] throws; only values are
                // unescaped, so keys are matched as written.
                foreach (string strPair in strQuery.Split('&'))
                {
                    query.Add(strPair.Split('=')[0], Uri.UnescapeDataString(strPair.Split('=')[1]));
                }
                // The URL repeats the raw query, so code reading Url sees the same parameters as
                // QueryString.
                url = new Uri("http://127.0.0.1:8470/Encrypt/Single?" + strQuery);
            }
            public override NameValueCollection QueryString { get { return query; } }
            /// <summary>
            /// Form and Cookies are new empty collections on every read, so nothing set on them is
            /// seen again.
            /// </summary>
            public override NameValueCollection Form { get { return new NameValueCollection(); } }
            public override HttpCookieCollection Cookies { get { return new HttpCookieCollection(); } }
            public override Uri Url { get { return url; } }
            public override string HttpMethod { get { return "GET"; } }
        }

        private sealed class Response : HttpResponseBase
        {
            /// <summary>
            /// Cookies the filter appends are dropped.
            /// </summary>
            public override void AppendCookie(HttpCookie cookie) { }
        }

        private sealed class Context : HttpContextBase
        {
            private readonly HttpRequestBase request;
            private readonly HttpResponseBase response = new Response();
            private readonly HttpSessionStateBase session = new Session();
            public Context(string strQuery) { request = new Request(strQuery); }
            public override HttpRequestBase Request { get { return request; } }
            public override HttpResponseBase Response { get { return response; } }
            public override HttpSessionStateBase Session { get { return session; } }
        }

        private static ActionResult fnFilter(string strQuery)
        {
            // The first HttpCookie makes Mono's ConfigurationManager read the (absent) web configuration from then on:
            // the test's own settings are put back for the tests that follow.
            FieldInfo oField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object oConfigSystem = oField.GetValue(null);
            try
            {
                // Result stays null when the filter lets the action run; otherwise it holds the
                // response the filter chose.
                ActionExecutingContext oContext = new ActionExecutingContext { HttpContext = new Context(strQuery) };
                new SharePointContextFilterAttribute().OnActionExecuting(oContext);
                return oContext.Result;
            }
            finally
            {
                // Restoring in finally keeps the test's own settings even when the filter throws.
                oField.SetValue(null, oConfigSystem);
            }
        }

        [Fact]
        public void RequestRunsWithAValidTokenIsSentForOneOtherwiseAndFailsWithoutAHost()
        {
            const string strHost = "SPHostUrl=http%3A%2F%2F127.0.0.1%3A8472%2Fsites%2Fdemo";
            string strToken = SiteTokens.fnIssue(ConfigurationManager.AppSettings["ClientSecret"], "i:0#.f|membership|bob@contoso.test",
                "http://127.0.0.1:8472/sites/demo", "127.0.0.1:8470", TimeSpan.FromMinutes(10));
            // Host URL and a valid token: there is no result, so the action would run.
            Assert.Null(fnFilter(strHost + "&SPAppToken=" + strToken));

            // Host URL without a token: the filter redirects to the site's AppRedirect page to
            // obtain one.
            RedirectResult oRedirect = Assert.IsType<RedirectResult>(fnFilter(strHost));
            Assert.StartsWith("http://127.0.0.1:8472/sites/demo/_layouts/15/AppRedirect.aspx?redirect_uri=", oRedirect.Url);

            // Token without a host URL: the filter returns the Error view.
            Assert.Equal("Error", Assert.IsType<ViewResult>(fnFilter("SPAppToken=" + strToken)).ViewName);
        }

        [Fact]
        public void ClientContextCollectionFromAnHttpRequestKeepsBothTokens()
        {
            string strToken = SiteTokens.fnIssue(ConfigurationManager.AppSettings["ClientSecret"], "i:0#.f|membership|bob@contoso.test",
                "http://127.0.0.1:8472/sites/demo", "127.0.0.1:8470", TimeSpan.FromMinutes(10));
            FieldInfo oField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object oConfigSystem = oField.GetValue(null);
            // Constructing a real HttpRequest triggers the same configuration switch, so the saved
            // field is put back right after.
            ClientContextCollection clientContextCollection = new ClientContextCollection(new HttpRequest("", "http://127.0.0.1:8470/Encrypt/Single",
                "SPHostUrl=http%3A%2F%2F127.0.0.1%3A8472%2Fsites%2Fdemo&SPAppToken=" + strToken));
            oField.SetValue(null, oConfigSystem);

            // The collection is initialised from the request alone: the user-only token is the one
            // sent, and an add-in-only token comes back non-empty as well.
            Assert.True(clientContextCollection.Initialised);
            Assert.Equal(strToken, clientContextCollection.fnGetUserOnlyToken());
            Assert.False(string.IsNullOrEmpty(clientContextCollection.fnGetAddinOnlyToken()));
        }
    }
}
