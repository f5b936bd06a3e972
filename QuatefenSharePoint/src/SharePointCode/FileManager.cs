using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Client;
using Quatefen.SharePoint.Models;
using Microsoft.SharePoint.Client.Utilities;
using System.Globalization;
using Quatefen.SharePoint.Enums;
using System.Diagnostics.Contracts;
using static Quatefen.SharePoint.Common.SpUtilityFunctions;
using static Quatefen.SharePoint.Common.LogHelper;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Principal;
using Quatefen.SharePoint.Common;

namespace Quatefen.SharePoint.SharePointCode
{
    public class FileManager
    {
        private FileManager()
        {
        }

        private static readonly Lazy<FileManager> fileManager = new Lazy<FileManager>(() => new FileManager());

        public static FileManager GetFileManager()
        {
            return fileManager.Value;
        }

        public List<ListItem> fnGetListItemsFromRequest(ClientContext clientContext, HttpRequestBase Request, string strSiteTitle, out string strServerRelativeUrl, out Dictionary<ListItem, int> folders)
        {
            try
            {
                fnLogInfo(strSiteTitle, "Getting the SharePoint ListItem which initialised the request.");
                List<ListItem> lstListItems = new List<ListItem>();
                strServerRelativeUrl = string.Empty;
                clientContext.Load(clientContext.Web);
                clientContext.Load(clientContext.Web.Lists);
                clientContext.ExecuteQuery();

                Guid gListId = new Guid(Request.Params.Get("SPListId"));
                var documentsList = clientContext.Web.Lists.GetById(gListId);
                clientContext.Load(documentsList);
                clientContext.ExecuteQuery();

                if (documentsList == null)
                {
                    throw new Exception(string.Format("Unable to load list with id - {0}.", gListId.ToString()));
                }

                string sListItemId = Request.Params.Get("SPListItemId");
                var listItem = documentsList.GetItemById(sListItemId);
                clientContext.Load(listItem);
                clientContext.Load(listItem.File);
                clientContext.Load(listItem.Folder);
                clientContext.ExecuteQuery();

                if (listItem == null)
                {
                    throw new Exception(string.Format("Unable to load listItem with id - {0}.", sListItemId));
                }

                if (listItem.FileSystemObjectType.Equals(FileSystemObjectType.File))
                {
                    fnLogInfo(strSiteTitle, "Request received from single file.");
                    strServerRelativeUrl = listItem.File.ServerRelativeUrl.Replace(listItem.File.Name, "");
                    lstListItems.Add(listItem);
                    folders = null;
                }
                else
                {
                    fnLogInfo(strSiteTitle, "Request received from a folder.");
                    folders = new Dictionary<ListItem, int>();
                    strServerRelativeUrl = listItem.Folder.ServerRelativeUrl.Replace(listItem.Folder.Name, "");
                    lstListItems.AddRange(fnExtractFilesFromFolder(clientContext, listItem.Folder, ref folders));
                }

                if (strServerRelativeUrl.StartsWith("/"))
                {
                    strServerRelativeUrl = strServerRelativeUrl.Substring(1, strServerRelativeUrl.Length - 1);
                }
                return lstListItems;
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                strServerRelativeUrl = string.Empty;
                folders = null;
                return null;
            }
        }

        public List<Document> fnGetUserAccessInformation(ClientContextCollection clientContextCollection, ref List<ListItem> listItems, string strSiteTitle, out List<string> lstUnionUsers, Operation operation, string strCurrentUserEmail)
        {
            try
            {
                fnLogInfo(strSiteTitle, "Iterating all listitems pertaining to the HttpRequest received and forming a list of Users and its union.");
                lstUnionUsers = new List<string>();
                List<Document> lstDocuments = new List<Document>();
                Group adGroup;
                string strEmailToCompare = string.Empty;
                List<ListItem> listItemsForRemoval = new List<ListItem>();
                foreach (var listItem in listItems)
                {
                    var document = new Document(clientContextCollection, listItem, strSiteTitle, strCurrentUserEmail);
                    if (operation.Equals(Operation.Encryption) || operation.Equals(Operation.Synchronisation))
                    {
                        clientContextCollection.AddinClientContext.Load(listItem.RoleAssignments);
                        clientContextCollection.AddinClientContext.ExecuteQuery();

                        if (listItem.RoleAssignments.Count > 0)
                        {
                            foreach (RoleAssignment ra in listItem.RoleAssignments)
                            {
                                try
                                {
                                    clientContextCollection.AddinClientContext.Load(ra);
                                    clientContextCollection.AddinClientContext.Load(ra.RoleDefinitionBindings);
                                    clientContextCollection.AddinClientContext.Load(ra.Member);
                                    clientContextCollection.AddinClientContext.ExecuteQuery();

                                    var principalType = ra.Member.PrincipalType;
                                    if (principalType.Equals(PrincipalType.SharePointGroup))
                                    {

                                        adGroup = clientContextCollection.AddinClientContext.Web.SiteGroups.GetById(ra.Member.Id);
                                        clientContextCollection.AddinClientContext.Load(adGroup);
                                        clientContextCollection.AddinClientContext.Load(adGroup.Users);
                                        clientContextCollection.AddinClientContext.ExecuteQuery();
                                        if (adGroup.Users.Count > 0)
                                        {
                                            foreach (User user in adGroup.Users)
                                            {
                                                try
                                                {
                                                    if (!string.IsNullOrEmpty(user.Email))
                                                    {
                                                        strEmailToCompare = user.Email.ToLower();
                                                        if (!lstUnionUsers.Contains(strEmailToCompare, StringComparer.OrdinalIgnoreCase))
                                                        {
                                                            lstUnionUsers.Add(strEmailToCompare);
                                                        }
                                                        if (ra.RoleDefinitionBindings.Count > 0)
                                                        {
                                                            foreach (RoleDefinition roleDefinition in ra.RoleDefinitionBindings)
                                                            {
                                                                document.fnAddSharepointUser(strEmailToCompare, roleDefinition.Name);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception exAdUser)
                                                {
                                                    fnLogException(strSiteTitle, exAdUser);
                                                }
                                            }
                                        }
                                    }
                                    else if (principalType.Equals(PrincipalType.User))
                                    {
                                        User user = null;
                                        try
                                        {
                                            user = clientContextCollection.AddinClientContext.Web.SiteUsers.GetById(ra.Member.Id);
                                            clientContextCollection.AddinClientContext.Load(user);
                                            clientContextCollection.AddinClientContext.ExecuteQuery();
                                        }
                                        catch (Exception exUser)
                                        {
                                            fnLogException(strSiteTitle, exUser);
                                        }

                                        if (user != null && !string.IsNullOrEmpty(user.Email))
                                        {
                                            strEmailToCompare = user.Email.ToLower();
                                            if (!lstUnionUsers.Contains(strEmailToCompare, StringComparer.OrdinalIgnoreCase))
                                            {
                                                lstUnionUsers.Add(strEmailToCompare);
                                            }
                                            if (ra.RoleDefinitionBindings.Count > 0)
                                            {
                                                foreach (RoleDefinition roleDefinition in ra.RoleDefinitionBindings)
                                                {
                                                    document.fnAddSharepointUser(strEmailToCompare, roleDefinition.Name);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception exInner)
                                {
                                    fnLogException(strSiteTitle, exInner);
                                }
                            }
                        }

                        if (clientContextCollection.UserClientContext.Web.CurrentUser.IsSiteAdmin)
                        {
                            if (!document.SharepointUsers.ContainsKey(strCurrentUserEmail))
                            {
                                document.fnAddSharepointUser(strCurrentUserEmail, "Full Control");
                                if (!lstUnionUsers.Contains(strCurrentUserEmail, StringComparer.OrdinalIgnoreCase))
                                {
                                    lstUnionUsers.Add(strCurrentUserEmail);
                                }
                            }
                        }

                        if (!document.SharepointUsers.ContainsKey(strCurrentUserEmail) && !clientContextCollection.UserClientContext.Web.CurrentUser.IsSiteAdmin)
                        {
                            listItemsForRemoval.Add(listItem);
                        }
                        else
                        {
                            lstDocuments.Add(document);
                        }
                    }
                    else
                    {
                        lstDocuments.Add(document);
                    }
                }

                if (operation.Equals(Operation.Encryption) || operation.Equals(Operation.Synchronisation))
                {
                    if (listItemsForRemoval != null && listItemsForRemoval.Count > 0)
                    {
                        foreach (ListItem listItemForRemoval in listItemsForRemoval)
                        {
                            listItems.Remove(listItemForRemoval);
                        }
                    }
                }
                return lstDocuments;
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                lstUnionUsers = null;
                return null;
            }
        }

        public void fnReloadListItem(ClientContext clientContext, ref ListItem item, Operation operation, string strSiteTitle)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, string.Format("Refreshing ListItem after completion of {0}.", operation.ToString()));
                item.RefreshLoad();
                clientContext.ExecuteQuery();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        public bool fnSetIconFolder(string strSiteTitle, ClientContextCollection clientContextCollection, ListItem listItem, int iFilesCount)
        {
            try
            {
                int i = 1;
                fnLogInfo(strSiteTitle, "Attempting to add Quatefen Secured Icon after encryption.");
                if (i != 0)
                {
                    FieldUrlValue field = (FieldUrlValue)listItem.FieldValues["QuatefenSecured"];
                    if (field == null)
                    {
                        field = new FieldUrlValue();
                    }

                    if (listItem.FileSystemObjectType.Equals(FileSystemObjectType.Folder) && !((string)listItem["FileLeafRef"]).Equals("OneNote_RecycleBin"))
                    {
                        if (listItem["HTML_x0020_File_x0020_Type"] != null && listItem["HTML_x0020_File_x0020_Type"].ToString().Equals("OneNote.Notebook", StringComparison.InvariantCultureIgnoreCase))
                        {
                            field.Description = "OneNote Notebook Secured by Quatefen";
                            field.Url = fnReadWebConfigValue("secure_icon_url", true);
                            listItem["QuatefenSecured"] = field;
                            listItem["HTML_x0020_File_x0020_Type"] = "OneNbGxk";
                            listItem.Update();
                            clientContextCollection.AddinClientContext.ExecuteQuery();
                            fnAddGxkExtensionNotebook(clientContextCollection, strSiteTitle, listItem);
                        }
                        else
                        {
                            if (iFilesCount == 0)
                            {
                                field.Description = "No files inside this folder";
                            }
                            else if (iFilesCount == 1)
                            {
                                field.Description = string.Format("Files Secured by Quatefen inside", iFilesCount);
                            }
                            else
                            {
                                field.Description = string.Format("Files Secured by Quatefen inside", iFilesCount);
                            }

                            field.Url = fnReadWebConfigValue("secure_icon_url", true);
                            listItem["QuatefenSecured"] = field;
                            listItem.Update();
                            clientContextCollection.AddinClientContext.ExecuteQuery();
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                return false;
            }
            finally
            {
                User user = fnGetCurrentUser(clientContextCollection, Operation.Encryption);
                fnChangeModifiedByFolder(clientContextCollection, strSiteTitle, listItem, user);
            }
        }

        public bool fnRemoveIconFolder(string strSiteTitle, ClientContextCollection clientContextCollection, ListItem listItem)
        {
            try
            {
                fnLogInfo(strSiteTitle, "Attempting to remove Quatefen Secured Icon after decryption.");
                FieldUrlValue field = (FieldUrlValue)listItem.FieldValues["QuatefenSecured"];

                if (field != null)
                {
                    field.Description = "Not secured by Quatefen";
                    field.Url = fnReadWebConfigValue("unsecure_icon_url", true);
                    listItem["QuatefenSecured"] = field;
                    if (listItem["HTML_x0020_File_x0020_Type"] != null && listItem["HTML_x0020_File_x0020_Type"].Equals("OneNbGxk"))
                    {
                        listItem["HTML_x0020_File_x0020_Type"] = "OneNote.NoteBook";
                    }
                    listItem.Update();
                    clientContextCollection.UserClientContext.ExecuteQuery();
                    fnRemoveGxkExtensionNotebook(clientContextCollection, strSiteTitle, listItem);
                }
                return true;
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                return false;
            }
            finally
            {
                User user = fnGetCurrentUser(clientContextCollection, Operation.Decryption);
                fnChangeModifiedByFolder(clientContextCollection, strSiteTitle, listItem, user);
            }
        }

        public bool fnSynchroniseIconFolder(string strSiteTitle, ClientContextCollection clientContextCollection, ListItem listItem, int iFilesCount)
        {
            try
            {
                int i = 1;
                fnLogInfo(strSiteTitle, "Attempting to update Quatefen Secured Icon after synchronisation.");
                if (i != 0)
                {
                    FieldUrlValue field = (FieldUrlValue)listItem.FieldValues["QuatefenSecured"];
                    if (field == null)
                    {
                        field = new FieldUrlValue();
                    }

                    if (listItem.FileSystemObjectType.Equals(FileSystemObjectType.Folder) && !((string)listItem["FileLeafRef"]).Equals("OneNote_RecycleBin"))
                    {
                        if (listItem["HTML_x0020_File_x0020_Type"] != null && listItem["HTML_x0020_File_x0020_Type"].Equals("OneNote.Notebook"))
                        {
                            field.Description = string.Format("OneNote Notebook Secured and Syncrhonised by Quatefen", iFilesCount);
                            field.Url = fnReadWebConfigValue("sync_icon_url", true);
                            listItem["QuatefenSecured"] = field;
                            listItem["HTML_x0020_File_x0020_Type"] = "OneNbGxk";
                            listItem.Update();
                            clientContextCollection.AddinClientContext.ExecuteQuery();
                            fnAddGxkExtensionNotebook(clientContextCollection, strSiteTitle, listItem);
                        }
                        else
                        {
                            if (iFilesCount == 0)
                            {
                                field.Description = "No files inside this folder";
                            }
                            else if (iFilesCount == 1)
                            {
                                field.Description = string.Format("Files Secured and Synchronised by Quatefen inside", iFilesCount);
                            }
                            else
                            {
                                field.Description = string.Format("Files Secured and Synchronised by Quatefen inside", iFilesCount);
                            }

                            field.Url = fnReadWebConfigValue("sync_icon_url", true);
                            listItem["QuatefenSecured"] = field;
                            listItem.Update();
                            clientContextCollection.AddinClientContext.ExecuteQuery();
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                return false;
            }
            finally
            {
                User user = fnGetCurrentUser(clientContextCollection, Operation.Synchronisation);
                fnChangeModifiedByFolder(clientContextCollection, strSiteTitle, listItem, user);
            }
        }

        public string fnGetUniqueFileName(ClientContext clientContext, Microsoft.SharePoint.Client.File file, string strRequestedFileName, string strSiteTitle)
        {
            try
            {
                fnLogInfo(strSiteTitle, "Determining the name of file to use, in order to avoid duplication.");
                string strBetFileName = strRequestedFileName;
                ListItem currentListItem = null;
                int iFileNameIndex = 0;
                string[] strfilesplit = strRequestedFileName.Split('.');
                if (strfilesplit.Length > 0)
                {
                    do
                    {
                        if (iFileNameIndex == 0)
                        {
                            currentListItem = clientContext.Web.GetListItem(file.ServerRelativeUrl.Replace(file.Name, strRequestedFileName));
                        }
                        else if (iFileNameIndex == 1)
                        {
                            strfilesplit[0] = strfilesplit[0].Replace(string.Format(CultureInfo.InvariantCulture, " ({0})", iFileNameIndex), "") + string.Format(CultureInfo.InvariantCulture, " ({0})", iFileNameIndex.ToString());
                            strBetFileName = string.Join(".", strfilesplit);
                            currentListItem = clientContext.Web.GetListItem(file.ServerRelativeUrl.Replace(file.Name, strBetFileName));
                        }
                        else
                        {
                            strfilesplit[0] = strfilesplit[0].Replace(string.Format(CultureInfo.InvariantCulture, " ({0})", (iFileNameIndex - 1)), "") + string.Format(CultureInfo.InvariantCulture, " ({0})", iFileNameIndex.ToString());
                            strBetFileName = string.Join(".", strfilesplit);
                            currentListItem = clientContext.Web.GetListItem(file.ServerRelativeUrl.Replace(file.Name, strBetFileName));
                        }

                        try
                        {
                            clientContext.Load(currentListItem);
                            clientContext.ExecuteQuery();
                        }
                        catch (ServerException exServer)
                        {
                            if (exServer.Message.Equals("file not found.", StringComparison.OrdinalIgnoreCase))
                            {
                                break;
                            }
                        }
                        iFileNameIndex++;
                    } while (currentListItem != null);
                }
                return strBetFileName;
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                return null;
            }
        }

        public bool fnAddCustomColumn(ClientContextCollection clientContextCollection, string strSiteTitle)
        {
            try
            {
                bool bSuccess = false;
                fnLogInfo(strSiteTitle, "Adding Custom column to Site's document library.");
                clientContextCollection.AddinClientContext.Load(clientContextCollection.AddinClientContext.Web);
                clientContextCollection.AddinClientContext.Load(clientContextCollection.AddinClientContext.Web.Lists);
                clientContextCollection.AddinClientContext.ExecuteQuery();

                if (clientContextCollection.AddinClientContext.Web.Lists.Count > 0)
                {
                    var list = clientContextCollection.AddinClientContext.Web.Lists.GetByTitle("Documents");
                    clientContextCollection.AddinClientContext.Load(list);
                    clientContextCollection.AddinClientContext.ExecuteQuery();
                    if (list.BaseType == BaseType.DocumentLibrary && list.Title.Equals("Documents"))
                    {
                        clientContextCollection.AddinClientContext.Load(list.Fields);
                        clientContextCollection.AddinClientContext.ExecuteQuery();
                        Field fieldCustom = list.Fields.GetByTitle("Quatefen Secured");
                        try
                        {
                            clientContextCollection.AddinClientContext.Load(fieldCustom);
                            clientContextCollection.AddinClientContext.ExecuteQuery();
                        }
                        catch (Exception)
                        {
                            fnLogInfo(strSiteTitle, string.Format("Custom column NOT found in {0}, so adding it.", list.Title));
                            Guid gCustomId = Guid.NewGuid();
                            string strfieldCustomSchema = "<Field ID='" + gCustomId.ToString() + "' Type='URL' Name='QuatefenSecured' StaticName='QuatefenSecured' DisplayName='Quatefen Secured' Format='Image' />";
                            list.Fields.AddFieldAsXml(strfieldCustomSchema, true, AddFieldOptions.AddFieldInternalNameHint);
                            clientContextCollection.AddinClientContext.ExecuteQuery();
                        }
                    }
                }
                return bSuccess;
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                return false;
            }
        }

        private List<ListItem> fnExtractFilesFromFolder(ClientContext clientContext, Folder folder, ref Dictionary<ListItem, int> folders)
        {
            List<ListItem> lstListItems = new List<ListItem>();
            clientContext.Load(folder.Folders);
            clientContext.Load(folder.Files);
            clientContext.ExecuteQuery();
            if (folder.Files.Count > 0)
            {
                foreach (Microsoft.SharePoint.Client.File file in folder.Files)
                {
                    lstListItems.Add(file.ListItemAllFields);
                }
            }
            folders.Add(folder.ListItemAllFields, folder.Files.Count);

            if (folder.Folders.Count > 0)
            {
                foreach (Folder innerFolder in folder.Folders)
                {
                    lstListItems.AddRange(fnExtractFilesFromFolder(clientContext, innerFolder, ref folders));
                }
            }
            return lstListItems;
        }

        private void fnChangeModifiedByFolder(ClientContextCollection clientContextCollection, string strSiteTitle, ListItem listItem, User user)
        {
            try
            {
                fnLogInfo(strSiteTitle, "Changing modified by for Folder to the current user.");
                listItem["Editor"] = user;
                listItem.Update();
                clientContextCollection.AddinClientContext.ExecuteQuery();
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
            }
        }

        private bool fnAddGxkExtensionNotebook(ClientContextCollection clientContextCollection, string strSiteTitle, ListItem listItem)
        {
            try
            {
                fnLogInfo(strSiteTitle, "Adding .gxk extension to OneNote Notebook.");
                fnReloadListItem(clientContextCollection.AddinClientContext, ref listItem, Operation.Encryption, strSiteTitle);
                if (!((string)listItem["FileLeafRef"]).EndsWith(".notebook.gxk", StringComparison.OrdinalIgnoreCase))
                {
                    listItem.Folder.MoveTo(listItem["FileDirRef"] + "/" + listItem["FileLeafRef"] + ".notebook.gxk");
                    clientContextCollection.AddinClientContext.ExecuteQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                return false;
            }
        }

        private bool fnRemoveGxkExtensionNotebook(ClientContextCollection clientContextCollection, string strSiteTitle, ListItem listItem)
        {
            try
            {
                fnLogInfo(strSiteTitle, "Removing .gxk extension From OneNote Notebook.");
                fnReloadListItem(clientContextCollection.UserClientContext, ref listItem, Operation.Decryption, strSiteTitle);
                if (((string)listItem["FileLeafRef"]).EndsWith(".notebook.gxk", StringComparison.OrdinalIgnoreCase))
                {
                    listItem.Folder.MoveTo(listItem["FileDirRef"] + "/" + ((string)listItem["FileLeafRef"]).Replace(".notebook.gxk", ""));
                    clientContextCollection.UserClientContext.ExecuteQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                fnLogException(strSiteTitle, ex);
                return false;
            }
        }

        public static readonly byte[] gxkSearchBytes = new byte[] { 0x3C, 0x2F, 0x64, 0x6F, 0x63, 0x75, 0x6D, 0x65, 0x6E, 0x74, 0x3E }; //"</document>".getBytes()

    }
}
