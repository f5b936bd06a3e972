/*
 * Drives the add-in's SharePoint event code against a site held as an XML file. Each test copies
 * the sample site.xml into the site folder, runs the code, then reads the file back. The install
 * test calls ProcessEvent twice with the same signed context token and counts the column. The
 * registration test calls fnRegisterEvents from inside a self-hosted WCF operation, so the
 * receiver address is derived from the endpoint serving the call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;
using EventReceiverType = Microsoft.SharePoint.Client.EventReceiverType;
using Microsoft.SharePoint.Client.EventReceivers;
using Quatefen.SharePoint.Authentication;
using Quatefen.SharePoint.Common;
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
        private const string strSiteUrl = "http://127.0.0.1:8472/sites/demo";

        /// <summary>A fresh copy of the sample site in the test's site folder; returns its site.xml.</summary>
        private static string fnCopySampleSite()
        {
            // Walks up from the test binaries until it reaches a folder holding start.sh, which
            // contains the sample site. TrimEnd matters because BaseDirectory ends with a
            // separator, and GetDirectoryName on "a/b/" returns "a/b" rather than its parent.
            string strRoot = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(strRoot, "start.sh")))
            {
                strRoot = Path.GetDirectoryName(strRoot.TrimEnd('/'));
            }
            // The folder is deleted and recreated, so changes from the previous test, such as an
            // added column or receivers, are gone.
            string strSiteFolder = SiteStore.fnFolder();
            if (Directory.Exists(strSiteFolder))
            {
                Directory.Delete(strSiteFolder, true);
            }
            Directory.CreateDirectory(strSiteFolder);
            File.Copy(Path.Combine(strRoot, "stubs", "SharePoint", "SampleSite", "site.xml"), Path.Combine(strSiteFolder, "site.xml"));
            return Path.Combine(strSiteFolder, "site.xml");
        }

        [Fact]
        public void InstallEventAddsQuatefenSecuredColumnOnce()
        {
            string strSiteXml = fnCopySampleSite();
            // AppInstalled with a token issued for the client secret in App.config and valid ten
            // minutes; HostWebFullUrl points the receiver at the same site the token names.
            SPRemoteEventProperties properties = new SPRemoteEventProperties
            {
                EventType = SPRemoteEventType.AppInstalled,
                ContextToken = SiteTokens.fnIssue(ConfigurationManager.AppSettings["ClientSecret"], "i:0#.f|membership|alice@contoso.test", strSiteUrl, "127.0.0.1:8470", TimeSpan.FromMinutes(10)),
                AppEventProperties = new SPRemoteAppEventProperties { HostWebFullUrl = new Uri(strSiteUrl) }
            };
            // Counts fields titled "Quatefen Secured" in the Documents list; Single makes the
            // lambda throw if the site has no such list or has two.
            Func<int> fnColumns = () => XDocument.Load(strSiteXml).Root.Elements("list")
                .Single(l => (string)l.Attribute("title") == "Documents").Elements("field").Count(f => (string)f.Attribute("title") == "Quatefen Secured");

            Assert.Equal(0, fnColumns());
            Assert.NotNull(new AppEventReceiver().ProcessEvent(properties));
            Assert.Equal(1, fnColumns());
            // A second install over the already changed site must still leave one column, so the
            // column is added only when absent.
            Assert.NotNull(new AppEventReceiver().ProcessEvent(properties));
            Assert.Equal(1, fnColumns());
        }

        [ServiceContract]
        public interface IRegistrarProbe
        {
            [OperationContract]
            void fnRegister();
        }

        /// <summary>A WCF service whose operation registers the document events, as a service of the add-in would.</summary>
        public class RegistrarProbe : IRegistrarProbe
        {
            public void fnRegister()
            {
                // Uses an app-only token for the site rather than a user token, as a service
                // running without a signed-in user would.
                ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(strSiteUrl, TokenHelper.GetAppOnlyAccessToken("", "127.0.0.1:8472", strSiteUrl).AccessToken);
                EventRegistrar.fnRegisterEvents(clientContext, "Documents", "DocumentEvents", new List<EventReceiverType> { EventReceiverType.ItemAdded, EventReceiverType.ItemUpdated });
            }
        }

        [Fact]
        public void RegisteredEventsPointAtTheReceiverBesideTheCurrentEndpoint()
        {
            string strSiteXml = fnCopySampleSite();
            Uri uriProbe = new Uri("http://127.0.0.1:8479/Services/RegistrarProbe.svc");
            // Disposing the host at the end of the block closes the listener before site.xml is
            // read.
            using (ServiceHost host = new ServiceHost(typeof(RegistrarProbe), uriProbe))
            {
                host.AddServiceEndpoint(typeof(IRegistrarProbe), new BasicHttpBinding(), "");
                host.Open();
                ChannelFactory<IRegistrarProbe> factory = new ChannelFactory<IRegistrarProbe>(new BasicHttpBinding(), new EndpointAddress(uriProbe));
                // The call runs as a real WCF operation, so the registration code sees an
                // operation context whose endpoint address is the probe's.
                factory.CreateChannel().fnRegister();
                factory.Close();
            }
            var receivers = XDocument.Load(strSiteXml).Root.Elements("list").Single(l => (string)l.Attribute("title") == "Documents").Elements("receiver")
                .Select(r => (string)r.Attribute("type") + " " + (string)r.Attribute("name") + " " + (string)r.Attribute("url"));
            // Both receivers point at DocumentEvents.svc in the probe's Services folder, in the
            // order of the event type list.
            Assert.Equal(new[] { "ItemAdded DocumentEvents http://127.0.0.1:8479/Services/DocumentEvents.svc",
                "ItemUpdated DocumentEvents http://127.0.0.1:8479/Services/DocumentEvents.svc" }, receivers);
        }
    }
}
