// Stand-in for SharePoint CSOM (Microsoft.SharePoint.Client): users, groups and role assignments of the site
// stand-in (site.xml: <user>, <group> with <member>, <role principal=".." levels="Edit;Read"> on the site, a list or an item).
using System;
using System.Linq;
using System.Xml.Linq;
using SharePointSiteStandIn;

namespace Microsoft.SharePoint.Client
{
    public enum PrincipalType
    {
        None = 0,
        User = 1,
        SharePointGroup = 8
    }

    public class Principal : ClientObject
    {
        internal Principal(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
        }

        public int Id
        {
            get { return (int)El.Attribute("id"); }
        }

        public string Title
        {
            get { return fnAttr("title"); }
        }

        public string LoginName
        {
            get { return fnAttr("login") ?? Title; }
        }

        public PrincipalType PrincipalType
        {
            // Any principal element not named group reports User, while CSOM's PrincipalType also
            // has DistributionList (2), SecurityGroup (4) and All (15), which this stub never
            // gives.
            get { return El.Name == "group" ? PrincipalType.SharePointGroup : PrincipalType.User; }
        }

        internal static Func<XElement, XElement> fnById(string strKind, int nId)
        {
            return s => SiteStore.fnOne(s.Elements(strKind), p => SiteStore.fnIs(p, "id", nId), strKind == "group" ? "Group cannot be found." : "User cannot be found.");
        }
    }

    public class User : Principal
    {
        internal User(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
        }

        public string Email
        {
            get { return fnAttr("email") ?? ""; }
        }

        public bool IsSiteAdmin
        {
            get { return (bool?)El.Attribute("admin") ?? false; }
        }
    }

    public class Group : Principal
    {
        internal Group(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
            Users = new UserCollection(ctx, fnFind, s => fnFind(s).Elements("member").Select(m => s.Elements("user").First(u => SiteStore.fnIs(u, "id", (string)m.Attribute("id")))));
        }

        public UserCollection Users { get; private set; }
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(ClientContext ctx, Func<XElement, XElement> fnFindOwner, Func<XElement, System.Collections.Generic.IEnumerable<XElement>> fnUsers)
            : base(ctx, fnFindOwner, s => fnUsers(s).Select(u => new User(ctx, Principal.fnById("user", (int)u.Attribute("id")))))
        {
        }

        /// <summary>
        /// Looks the id up among all of the site's users and ignores the owning group, while in
        /// CSOM Group.Users.GetById throws for a user who is not a member.
        /// </summary>
        public User GetById(int nUserId)
        {
            return new User(ctx, Principal.fnById("user", nUserId));
        }
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal GroupCollection(ClientContext ctx) : base(ctx, s => s, s => s.Elements("group").Select(g => new Group(ctx, Principal.fnById("group", (int)g.Attribute("id")))))
        {
        }

        public Group GetById(int nGroupId)
        {
            return new Group(ctx, Principal.fnById("group", nGroupId));
        }
    }

    public class RoleDefinition : ClientObject
    {
        internal RoleDefinition(ClientContext ctx, Func<XElement, XElement> fnFind, string strName) : base(ctx, fnFind)
        {
            Name = strName;
        }

        public string Name { get; private set; }
    }

    /// <summary>One principal's permission levels on an item (its own or inherited ones).</summary>
    public class RoleAssignment : ClientObject
    {
        internal RoleAssignment(ClientContext ctx, Func<XElement, XElement> fnFindItem, string strPrincipalId)
            : base(ctx, s => SiteStore.fnOne(SiteStore.fnEffectiveRoles(fnFindItem(s)), r => SiteStore.fnIs(r, "principal", strPrincipalId), "Role assignment cannot be found."))
        {
            Member = new Principal(ctx, s => SiteStore.fnOne(s.Elements("user").Concat(s.Elements("group")), p => SiteStore.fnIs(p, "id", strPrincipalId), "Principal cannot be found."));
            RoleDefinitionBindings = new ClientObjectCollection<RoleDefinition>(ctx, fnFind, s => ((string)fnFind(s).Attribute("levels")).Split(';').Select(l => new RoleDefinition(ctx, fnFind, l)));
        }

        public Principal Member { get; private set; }

        public ClientObjectCollection<RoleDefinition> RoleDefinitionBindings { get; private set; }
    }
}
