// Starts the stand-ins for outside servers, on 127.0.0.1: the SharePoint site's HTTP side (SharePointSiteServer).
// Usage: mono StandInHost.exe <the web app's Web.config>. Its appSettings give the addresses (sp_site_url,
// webapp_url), the site folder (sp_site_folder, relative to the Web.config's folder) and the shared ClientSecret.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace StandInHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: mono StandInHost.exe <path to Web.config>");
                return 2;
            }
            string strWebConfig = Path.GetFullPath(args[0]);
            var dictSettings = XDocument.Load(strWebConfig).Root.Element("appSettings").Elements("add")
                .ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
            string strSiteFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(strWebConfig), dictSettings["sp_site_folder"]));

            SharePointSiteServer siteServer = new SharePointSiteServer(strSiteFolder, dictSettings["sp_site_url"], dictSettings["webapp_url"], dictSettings["ClientSecret"]);
            siteServer.fnStart();
            Console.WriteLine("SharePoint site stand-in: {0} (folder {1})", dictSettings["sp_site_url"], strSiteFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
