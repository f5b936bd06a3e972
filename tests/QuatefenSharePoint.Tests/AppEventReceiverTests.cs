using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.EventReceivers;
using Quatefen.SharePoint.Services;
using SharePointSiteStandIn;
using Xunit;

namespace QuatefenSharePoint.Tests
{
    /// <summary>
    /// The add-in-installed event: AppEventReceiver.ProcessEvent, with the TokenHelper and CSOM stand-ins, on a copy of
    /// the sample site (sp_site_folder in App.config).
    /// </summary>
    public class AppEventReceiverTests
    {
        [Fact]
        public void InstallEventAddsQuatefenSecuredColumnOnce()
        {
            string strRoot = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(strRoot, "start.sh")))
            {
                strRoot = Path.GetDirectoryName(strRoot.TrimEnd('/'));
            }
            string strSiteFolder = SiteStore.fnFolder();
            if (Directory.Exists(strSiteFolder))
            {
                Directory.Delete(strSiteFolder, true);
            }
            Directory.CreateDirectory(strSiteFolder);
            File.Copy(Path.Combine(strRoot, "stubs", "SharePoint", "SampleSite", "site.xml"), Path.Combine(strSiteFolder, "site.xml"));

            const string strSiteUrl = "http://127.0.0.1:8472/sites/demo";
            SPRemoteEventProperties properties = new SPRemoteEventProperties
            {
                EventType = SPRemoteEventType.AppInstalled,
                ContextToken = SiteTokens.fnIssue(ConfigurationManager.AppSettings["ClientSecret"], "i:0#.f|membership|alice@contoso.test", strSiteUrl, "127.0.0.1:8470", TimeSpan.FromMinutes(10)),
                AppEventProperties = new SPRemoteAppEventProperties { HostWebFullUrl = new Uri(strSiteUrl) }
            };
            Func<int> fnColumns = () => XDocument.Load(Path.Combine(strSiteFolder, "site.xml")).Root.Elements("list")
                .Single(l => (string)l.Attribute("title") == "Documents").Elements("field").Count(f => (string)f.Attribute("title") == "Quatefen Secured");

            Assert.Equal(0, fnColumns());
            Assert.NotNull(new AppEventReceiver().ProcessEvent(properties));
            Assert.Equal(1, fnColumns());
            Assert.NotNull(new AppEventReceiver().ProcessEvent(properties));
            Assert.Equal(1, fnColumns());
        }
    }
}
