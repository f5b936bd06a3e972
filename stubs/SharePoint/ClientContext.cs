// Stand-in for SharePoint CSOM (Microsoft.SharePoint.Client): ClientContext, client objects and ServerException.
// Works on the site folder of SharePointSiteStandIn.SiteStore. As in CSOM, changes are queued and Load() only marks
// objects; ExecuteQuery() checks the caller's token, applies the queued changes to the folder, then checks that every
// loaded object exists and throws ServerException when one does not. Property reads answer from the site as the last
// ExecuteQuery saw it. No per-user permission checks are made.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Xml.Linq;
using SharePointSiteStandIn;

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        public ServerException(string strMessage) : base(strMessage)
        {
        }
    }

    public class ClientContext : IDisposable
    {
        private readonly List<ClientObject> lstLoads = new List<ClientObject>();
        private readonly List<Func<XElement, bool>> lstChanges = new List<Func<XElement, bool>>();
        private XElement xSite;
        private Web web;

        public ClientContext(string strWebFullUrl)
        {
            Url = strWebFullUrl;
            Folder = SiteStore.fnFolder();
        }

        public string Url { get; private set; }

        /// <summary>Stand-in for the Bearer token the add-in's ExecutingWebRequest handler sends; TokenHelper sets it.</summary>
        public string AccessToken { get; set; }

        internal string Folder { get; private set; }

        /// <summary>Login name of the user the token speaks for (the add-in's own principal for app-only tokens).</summary>
        internal string UserLogin { get; private set; }

        public Web Web
        {
            get { return web ?? (web = new Web(this)); }
        }

        internal XElement Site
        {
            get
            {
                lock (SiteStore.objLock)
                {
                    return xSite ?? (xSite = fnOpen());
                }
            }
        }

        internal int CurrentUserId
        {
            get { return (int)SiteStore.fnOne(Site.Elements("user"), u => SiteStore.fnIs(u, "login", UserLogin), "User cannot be found.").Attribute("id"); }
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            lstLoads.Add(clientObject);
        }

        internal void fnQueue(Func<XElement, bool> fnChange)
        {
            lstChanges.Add(fnChange);
        }

        public void ExecuteQuery()
        {
            List<ClientObject> lstLoaded = lstLoads.ToList();
            List<Func<XElement, bool>> lstToApply = lstChanges.ToList();
            lstLoads.Clear();
            lstChanges.Clear();
            lock (SiteStore.objLock)
            {
                XElement xFresh = fnOpen();
                xSite = xFresh;
                bool bChanged = false;
                foreach (Func<XElement, bool> fnChange in lstToApply)
                {
                    bChanged |= fnChange(xFresh);
                }
                if (bChanged)
                {
                    SiteStore.fnSave(Folder, xFresh);
                }
                foreach (ClientObject clientObject in lstLoaded)
                {
                    clientObject.fnLoaded(xFresh);
                }
            }
        }

        /// <summary>Checks the caller's token as the site does, then reads the site.</summary>
        private XElement fnOpen()
        {
            string[] arrToken;
            try
            {
                arrToken = SiteTokens.fnRead(ConfigurationManager.AppSettings["ClientSecret"], AccessToken);
            }
            catch (Exception ex)
            {
                throw new WebException("The remote server returned an error: (401) Unauthorized. " + ex.Message);
            }
            if (!arrToken[1].Equals(Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                throw new WebException("The remote server returned an error: (401) Unauthorized. The token is for another site.");
            }
            UserLogin = arrToken[0];
            return SiteStore.fnLoad(Folder);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A proxy for one element of site.xml, found again on each read by its locator.</summary>
    public class ClientObject
    {
        internal readonly ClientContext ctx;
        internal readonly Func<XElement, XElement> fnFind;

        internal ClientObject(ClientContext ctx, Func<XElement, XElement> fnFind)
        {
            this.ctx = ctx;
            this.fnFind = fnFind;
        }

        public ClientContext Context
        {
            get { return ctx; }
        }

        internal XElement El
        {
            get { return fnFind(ctx.Site); }
        }

        internal string fnAttr(string strName)
        {
            return (string)El.Attribute(strName);
        }

        /// <summary>Called by ExecuteQuery for a loaded object: throws ServerException when it does not exist.</summary>
        internal virtual void fnLoaded(XElement xSite)
        {
            fnFind(xSite);
        }

        public void RefreshLoad()
        {
            ctx.Load(this);
        }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    /// <summary>A collection of client objects, listed from the site on each read.</summary>
    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        private readonly Func<XElement, IEnumerable<T>> fnItems;

        internal ClientObjectCollection(ClientContext ctx, Func<XElement, XElement> fnFindOwner, Func<XElement, IEnumerable<T>> fnItems) : base(ctx, fnFindOwner)
        {
            this.fnItems = fnItems;
        }

        public int Count
        {
            get { return fnItems(ctx.Site).Count(); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return fnItems(ctx.Site).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext ctx) : base(ctx, s => s)
        {
            CurrentUser = new User(ctx, s => SiteStore.fnOne(s.Elements("user"), u => SiteStore.fnIs(u, "login", ctx.UserLogin), "User cannot be found."));
            Lists = new ListCollection(ctx);
            SiteUsers = new UserCollection(ctx, s => s, s => s.Elements("user"));
            SiteGroups = new GroupCollection(ctx);
        }

        public string Title
        {
            get { return fnAttr("title"); }
        }

        public string ServerRelativeUrl
        {
            get { return fnAttr("url"); }
        }

        public User CurrentUser { get; private set; }

        public ListCollection Lists { get; private set; }

        public UserCollection SiteUsers { get; private set; }

        public GroupCollection SiteGroups { get; private set; }

        public User GetUserById(int nUserId)
        {
            return SiteUsers.GetById(nUserId);
        }

        /// <summary>The item (file or folder) at a server-relative url, in any list.</summary>
        public ListItem GetListItem(string strServerRelativeUrl)
        {
            return new ListItem(ctx, s => SiteStore.fnOne(s.Elements("list").Elements("item"), i => SiteStore.fnUrl(i).Equals(strServerRelativeUrl, StringComparison.OrdinalIgnoreCase), "File Not Found."));
        }
    }
}
