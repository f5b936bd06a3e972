using System.Web;
using System.Web.Optimization;

namespace Quatefen.SharePoint.Web
{
    public class BundleConfig
    {
        // For more information on bundling, visit https://go.microsoft.com/fwlink/?LinkId=301862
        public static void RegisterBundles(BundleCollection bundles)
        {
            //Upgraded jQuery to v.3.3.1 on 22-05-2019
            //Common scripts for all the pages use it to common.js file in case you need to change it for all the pages
            bundles.Add(new ScriptBundle("~/bundles/jquery").Include(
                        "~/Content/scripts/jquery-3.3.1.js",
                        "~/Content/scripts/jquery.validate*",
                        "~/Content/scripts/modernizr-*",
                        "~/Content/scripts/jquery.unobtrusive-ajax*"));

            // Validation scripts are also in the jquery bundle, so a page rendering both bundles
            // loads them twice.
            bundles.Add(new ScriptBundle("~/bundles/jqueryval").Include(
                        "~/Content/scripts/jquery.validate*"));

            // Use the development version of Modernizr to develop with and learn from. Then, when you're
            // ready for production, use the build tool at https://modernizr.com to pick only the tests you need.
            bundles.Add(new ScriptBundle("~/bundles/modernizr").Include(
                        "~/Content/scripts/modernizr-*"));

            // Files are emitted in the listed order, so quatefen.css comes last and overrides the
            // vendor and theme rules.
            bundles.Add(new StyleBundle("~/Content/elephantcssforlogin").Include(
             "~/Content/theme/fonts/roboto.css",
             "~/Content/theme/css/vendor.min.css",
             "~/Content/theme/css/elephant.min.css",
             "~/Content/theme/css/login-2.min.css",
             "~/Content/theme/css/application.min.css",
             "~/Content/theme/css/quatefen.css"
            ));

            // Vendor script is listed first because the theme and application scripts run against
            // it.
            bundles.Add(new ScriptBundle("~/bundles/elephantjs")
                .Include(
            "~/Content/theme/js/vendor.min.js",
             "~/Content/theme/js/elephant.min.js",
             "~/Content/theme/js/application.min.js"
            ));

            bundles.Add(new ScriptBundle("~/bundles/common").Include(
                        "~/Content/scripts/common.js"));
        }
    }
}
