// Stand-in for SharePoint CSOM (Microsoft.SharePoint.Client): lists, fields, event receivers, list items, files and
// folders of the site stand-in. An item is <item id type checkedOutBy lockedBy> in its <list>, with field values
// <v n="name" t="url|user">; a file's bytes are in files/<server-relative url>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SharePointSiteStandIn;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Each list, column, item, file and folder is a proxy that finds its XML element again through
    /// its locator on every read. Collections are built again from the site on each read. Every
    /// change, such as field values, renames, moves, check-out, check-in and file content, is only
    /// queued on the context and takes effect at the next ExecuteQuery, so reads before then still
    /// show the old state.
    /// </summary>
    public enum BaseType
    {
        GenericList = 0,
        DocumentLibrary = 1
    }

    public enum FileSystemObjectType
    {
        File = 0,
        Folder = 1
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    [Flags]
    public enum AddFieldOptions
    {
        DefaultValue = 0,
        AddFieldInternalNameHint = 8
    }

    public enum EventReceiverType
    {
        ItemAdded = 10001,
        ItemUpdated = 10002,
        ItemDeleted = 10003
    }

    public class FieldUrlValue
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class FileSaveBinaryInformation
    {
        public byte[] Content { get; set; }
    }

    public class EventReceiverDefinitionCreationInformation
    {
        public EventReceiverType EventType { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverUrl { get; set; }
        public int SequenceNumber { get; set; }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientContext ctx) : base(ctx, s => s, s => s.Elements("list").Select(l => new List(ctx, List.fnById((string)l.Attribute("id")))))
        {
        }

        public List GetByTitle(string strTitle)
        {
            return new List(ctx, s => SiteStore.fnOne(s.Elements("list"), l => SiteStore.fnIs(l, "title", strTitle), string.Format("List '{0}' does not exist at site with URL '{1}'.", strTitle, ctx.Url)));
        }

        public List GetById(Guid gListId)
        {
            return new List(ctx, List.fnById(gListId.ToString()));
        }
    }

    public class List : ClientObject
    {
        internal List(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
            Fields = new FieldCollection(ctx, fnFind);
            EventReceivers = new EventReceiverDefinitionCollection(ctx, fnFind);
        }

        internal static Func<XElement, XElement> fnById(string strListId)
        {
            return s => SiteStore.fnOne(s.Elements("list"), l => SiteStore.fnIs(l, "id", strListId), string.Format("List '{0}' does not exist.", strListId));
        }

        public Guid Id
        {
            get { return new Guid(fnAttr("id")); }
        }

        public string Title
        {
            get { return fnAttr("title"); }
        }

        public BaseType BaseType
        {
            get { return (BaseType)Enum.Parse(typeof(BaseType), fnAttr("type")); }
        }

        public FieldCollection Fields { get; private set; }

        public EventReceiverDefinitionCollection EventReceivers { get; private set; }

        public ListItem GetItemById(string strItemId)
        {
            return new ListItem(ctx, ListItem.fnById(fnFind, strItemId));
        }
    }

    public class Field : ClientObject
    {
        internal Field(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
        }

        public string Title
        {
            get { return fnAttr("title"); }
        }

        public string InternalName
        {
            get { return fnAttr("name"); }
        }
    }

    public class FieldCollection : ClientObject
    {
        internal FieldCollection(ClientContext ctx, Func<XElement, XElement> fnFindList) : base(ctx, fnFindList)
        {
        }

        public Field GetByTitle(string strTitle)
        {
            return new Field(ctx, s => SiteStore.fnOne(fnFind(s).Elements("field"), f => SiteStore.fnIs(f, "title", strTitle), string.Format("Column '{0}' does not exist. It may have been deleted by another user.", strTitle)));
        }

        /// <summary>Adds the column that a CAML &lt;Field&gt; describes (DisplayName, Name, Type).</summary>
        public Field AddFieldAsXml(string strSchemaXml, bool bAddToDefaultView, AddFieldOptions options)
        {
            XElement xSchema = XElement.Parse(strSchemaXml);
            string strTitle = (string)xSchema.Attribute("DisplayName");
            // Without the hint, the internal name is the display name with only spaces encoded.
            // bAddToDefaultView is ignored in this stub, whereas CSOM adds the new column to the
            // list's default view when it is true.
            string strName = options.HasFlag(AddFieldOptions.AddFieldInternalNameHint) ? (string)xSchema.Attribute("Name") : strTitle.Replace(" ", "_x0020_");
            ctx.fnQueue(s =>
            {
                fnFind(s).Add(new XElement("field", new XAttribute("title", strTitle), new XAttribute("name", strName), new XAttribute("type", (string)xSchema.Attribute("Type"))));
                return true;
            });
            return GetByTitle(strTitle);
        }
    }

    public class EventReceiverDefinitionCollection : ClientObject
    {
        internal EventReceiverDefinitionCollection(ClientContext ctx, Func<XElement, XElement> fnFindList) : base(ctx, fnFindList)
        {
        }

        /// <summary>
        /// This stub returns nothing, unlike CSOM, where Add returns the new
        /// EventReceiverDefinition.
        /// </summary>
        public void Add(EventReceiverDefinitionCreationInformation eventReceiverCreationInformation)
        {
            ctx.fnQueue(s =>
            {
                fnFind(s).Add(new XElement("receiver", new XAttribute("name", eventReceiverCreationInformation.ReceiverName), new XAttribute("url", eventReceiverCreationInformation.ReceiverUrl),
                    new XAttribute("type", eventReceiverCreationInformation.EventType), new XAttribute("sequence", eventReceiverCreationInformation.SequenceNumber)));
                return true;
            });
        }
    }

    public class ListItem : ClientObject
    {
        private readonly Dictionary<string, object> dictChanged = new Dictionary<string, object>();

        internal ListItem(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
        }

        internal static Func<XElement, XElement> fnById(Func<XElement, XElement> fnFindList, string strItemId)
        {
            return s => SiteStore.fnOne(fnFindList(s).Elements("item"), i => SiteStore.fnIs(i, "id", strItemId), "Item does not exist. It may have been deleted by another user.");
        }

        /// <summary>Finds an item again by its list's id and its own id, so a renamed item is still found.</summary>
        internal static Func<XElement, XElement> fnSameItem(XElement xItem)
        {
            return fnById(List.fnById((string)xItem.Parent.Attribute("id")), (string)xItem.Attribute("id"));
        }

        public FileSystemObjectType FileSystemObjectType
        {
            get { return (FileSystemObjectType)Enum.Parse(typeof(FileSystemObjectType), fnAttr("type")); }
        }

        public File File
        {
            get { return new File(ctx, fnFind); }
        }

        public Folder Folder
        {
            get { return new Folder(ctx, fnFind); }
        }

        public ClientObjectCollection<RoleAssignment> RoleAssignments
        {
            get { return new ClientObjectCollection<RoleAssignment>(ctx, fnFind, s => SiteStore.fnEffectiveRoles(fnFind(s)).Select(r => new RoleAssignment(ctx, fnFind, (string)r.Attribute("principal")))); }
        }

        /// <summary>Every column of the list (null when empty), with values set since.</summary>
        public Dictionary<string, object> FieldValues
        {
            get
            {
                XElement xItem = El;
                Dictionary<string, object> dictValues = xItem.Parent.Elements("field").ToDictionary(f => (string)f.Attribute("name"), f => (object)null);
                foreach (XElement xValue in xItem.Elements("v"))
                {
                    dictValues[(string)xValue.Attribute("n")] = fnRead(xItem.Document.Root, xValue);
                }
                foreach (KeyValuePair<string, object> kvChanged in dictChanged)
                {
                    dictValues[kvChanged.Key] = kvChanged.Value;
                }
                return dictValues;
            }
        }

        public object this[string strFieldName]
        {
            get
            {
                object objValue;
                return FieldValues.TryGetValue(strFieldName, out objValue) ? objValue : null;
            }
            set
            {
                dictChanged[strFieldName] = value;
            }
        }

        /// <summary>Queues the values set since the last Update; FileLeafRef renames the file or folder.</summary>
        public void Update()
        {
            Dictionary<string, object> dictToSave = new Dictionary<string, object>(dictChanged);
            dictChanged.Clear();
            ctx.fnQueue(s =>
            {
                XElement xItem = fnFind(s);
                foreach (KeyValuePair<string, object> kvValue in dictToSave)
                {
                    if (kvValue.Key == "FileLeafRef")
                    {
                        SiteStore.fnMove(ctx.Folder, xItem, SiteStore.fnValue(xItem, "FileDirRef") + "/" + kvValue.Value);
                    }
                    else
                    {
                        fnWrite(xItem, kvValue.Key, kvValue.Value);
                    }
                }
                fnStamp(ctx, xItem, dictToSave.ContainsKey("Editor"));
                return true;
            });
        }

        /// <summary>Marks an item as modified now by the context's user, unless the caller set Editor itself.</summary>
        internal static void fnStamp(ClientContext ctx, XElement xItem, bool bEditorSet = false)
        {
            if (!bEditorSet)
            {
                SiteStore.fnSetValue(xItem, "Editor", ctx.CurrentUserId.ToString(), "user");
            }
            SiteStore.fnSetValue(xItem, "Modified", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
        }

        private static object fnRead(XElement xSite, XElement xValue)
        {
            switch ((string)xValue.Attribute("t"))
            {
                case "url":
                    return new FieldUrlValue { Url = xValue.Value, Description = (string)xValue.Attribute("desc") };
                default:
                    return xValue.Value;
            }
        }

        private static void fnWrite(XElement xItem, string strName, object objValue)
        {
            if (objValue == null)
            {
                xItem.Elements("v").Where(v => SiteStore.fnIs(v, "n", strName)).Remove();
            }
            else if (objValue is FieldUrlValue)
            {
                SiteStore.fnSetValue(xItem, strName, ((FieldUrlValue)objValue).Url, "url");
                xItem.Elements("v").Last().SetAttributeValue("desc", ((FieldUrlValue)objValue).Description);
            }
            else if (objValue is User)
            {
                SiteStore.fnSetValue(xItem, strName, ((User)objValue).Id.ToString(), "user");
            }
            else
            {
                SiteStore.fnSetValue(xItem, strName, Convert.ToString(objValue, CultureInfo.InvariantCulture));
            }
        }
    }

    public class File : ClientObject
    {
        internal File(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
        }

        public string Name
        {
            get { return SiteStore.fnValue(El, "FileLeafRef"); }
        }

        public string ServerRelativeUrl
        {
            get { return SiteStore.fnUrl(El); }
        }

        public ListItem ListItemAllFields
        {
            get { return new ListItem(ctx, fnFind); }
        }

        public CheckOutType CheckOutType
        {
            // This stub never reports Offline: any checked-out file reads as Online, whereas CSOM
            // reports the check-out type the file actually has.
            get { return string.IsNullOrEmpty(fnAttr("checkedOutBy")) ? CheckOutType.None : CheckOutType.Online; }
        }

        /// <summary>The user who has the file checked out; null when it is checked in.</summary>
        public User CheckedOutByUser
        {
            get { return fnUser("checkedOutBy"); }
        }

        /// <summary>The user who has the file open for editing (locked); null when it is not locked.</summary>
        public User LockedByUser
        {
            get { return fnUser("lockedBy"); }
        }

        public ClientResult<Stream> OpenBinaryStream()
        {
            ClientResult<Stream> result = new ClientResult<Stream>();
            ctx.fnQueue(s =>
            {
                result.Value = new MemoryStream(System.IO.File.ReadAllBytes(SiteStore.fnDiskPath(ctx.Folder, SiteStore.fnUrl(fnFind(s)))));
                return false;
            });
            return result;
        }

        /// <summary>Replaces the file's content, as the context's user.</summary>
        public void SaveBinary(FileSaveBinaryInformation parameters)
        {
            fnQueueWrite(xItem =>
            {
                System.IO.File.WriteAllBytes(SiteStore.fnDiskPath(ctx.Folder, SiteStore.fnUrl(xItem)), parameters.Content);
                ListItem.fnStamp(ctx, xItem);
            });
        }

        public void CheckOut()
        {
            fnQueueWrite(xItem => xItem.SetAttributeValue("checkedOutBy", ctx.CurrentUserId));
        }

        /// <summary>
        /// checkInType is ignored because this stub keeps no versions, unlike SharePoint, where
        /// minor, major or overwrite decides which version the check-in creates.
        /// </summary>
        public void CheckIn(string strComment, CheckinType checkInType)
        {
            fnQueueWrite(xItem =>
            {
                xItem.SetAttributeValue("checkedOutBy", null);
                SiteStore.fnSetValue(xItem, "CheckinComment", strComment);
            });
        }

        /// <summary>Queues a change that SharePoint refuses while another user has the file checked out.</summary>
        private void fnQueueWrite(Action<XElement> fnWrite)
        {
            ctx.fnQueue(s =>
            {
                XElement xItem = fnFind(s);
                string strCheckedOutBy = (string)xItem.Attribute("checkedOutBy");
                if (!string.IsNullOrEmpty(strCheckedOutBy) && strCheckedOutBy != ctx.CurrentUserId.ToString())
                {
                    XElement xUser = s.Elements("user").FirstOrDefault(u => SiteStore.fnIs(u, "id", strCheckedOutBy));
                    throw new ServerException(string.Format("The file \"{0}\" is checked out for editing by {1}.", SiteStore.fnUrl(xItem), (string)xUser?.Attribute("login") ?? strCheckedOutBy));
                }
                fnWrite(xItem);
                return true;
            });
        }

        private User fnUser(string strAttribute)
        {
            string strUserId = fnAttr(strAttribute);
            return string.IsNullOrEmpty(strUserId) ? null : new User(ctx, Principal.fnById("user", int.Parse(strUserId)));
        }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext ctx, Func<XElement, XElement> fnFind) : base(ctx, fnFind)
        {
            Files = new ClientObjectCollection<File>(ctx, fnFind, s => fnInside(s, "File").Select(i => new File(ctx, ListItem.fnSameItem(i))));
            Folders = new ClientObjectCollection<Folder>(ctx, fnFind, s => fnInside(s, "Folder").Select(i => new Folder(ctx, ListItem.fnSameItem(i))));
        }

        public string Name
        {
            get { return SiteStore.fnValue(El, "FileLeafRef"); }
        }

        public string ServerRelativeUrl
        {
            get { return SiteStore.fnUrl(El); }
        }

        public ListItem ListItemAllFields
        {
            get { return new ListItem(ctx, fnFind); }
        }

        public ClientObjectCollection<File> Files { get; private set; }

        public ClientObjectCollection<Folder> Folders { get; private set; }

        public void MoveTo(string strNewUrl)
        {
            ctx.fnQueue(s =>
            {
                SiteStore.fnMove(ctx.Folder, fnFind(s), strNewUrl);
                return true;
            });
        }

        private IEnumerable<XElement> fnInside(XElement xSite, string strType)
        {
            XElement xFolder = fnFind(xSite);
            string strUrl = SiteStore.fnUrl(xFolder);
            return xFolder.Parent.Elements("item").Where(i => SiteStore.fnIs(i, "type", strType) && SiteStore.fnValue(i, "FileDirRef") == strUrl);
        }
    }
}
