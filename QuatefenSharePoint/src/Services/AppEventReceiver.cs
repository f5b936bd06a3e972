using System;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.EventReceivers;
using Quatefen.SharePoint.Authentication;
using Quatefen.SharePoint.Common;

namespace Quatefen.SharePoint.Services
{
    /// <summary>
    /// Receives the app's remote events; only the synchronous ProcessEvent path does any work.
    /// </summary>
    public class AppEventReceiver : IRemoteEventService
    {
        /// <summary>
        /// Handles app events that occur after the app is installed or upgraded, or when app is being uninstalled.
        /// </summary>
        /// <param name="properties">Holds information about the app event.</param>
        /// <returns>Holds information returned from the app event.</returns>
        public SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties)
        {
            // Result stays null only if constructing it throws; otherwise an empty result is
            // returned even when later steps fail.
            SPRemoteEventResult result = null;
            ClientContext clientContext = null;
            string strSiteTitle = string.Empty;

            try
            {
                result = new SPRemoteEventResult();
                // A null context means no app-event context could be made for this request, and
                // then nothing is done but the final log line.
                clientContext = TokenHelper.CreateAppEventClientContext(properties, false);
                if (clientContext != null)
                {
                    strSiteTitle = SpUtilityFunctions.fnGetSiteTitle(clientContext);
                    LogHelper.fnLogInfo(strSiteTitle, "Received control to ProcessEvent while installing Addin.", null);
                    clientContext.Load(clientContext.Web);
                    clientContext.ExecuteQuery();

                    fnAddCustomColumn(clientContext, strSiteTitle);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the install event never reports a failure
                // back.
                LogHelper.fnLogException(strSiteTitle, ex);
            }
            finally
            {
                if (clientContext != null)
                {
                    clientContext.Dispose();
                }
            }

            // This runs whether or not the column step succeeded, so it marks the end of the
            // attempt rather than success.
            LogHelper.fnLogInfo(strSiteTitle, "Finished custom code execution while installing Addin.", null);

            return result;
        }

        /// <summary>
        /// Not applicable for Quatefen SharePoint Addin.
        /// </summary>
        /// <param name="properties">Holds information about the app event.</param>
        public void ProcessOneWayEvent(SPRemoteEventProperties properties)
        {
        }

        /// <summary>
        /// Adds a custom column in Document List.
        /// </summary>
        /// <param name="clientContext">Client Context.</param>
        private void fnAddCustomColumn(ClientContext clientContext, string strSiteTitle)
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Adding Custom column to Site's document library.", null);

                clientContext.Load(clientContext.Web);
                clientContext.Load(clientContext.Web.Lists);
                clientContext.ExecuteQuery();

                // An empty list collection skips the column step without logging anything.
                if (clientContext.Web.Lists.Count > 0)
                {
                    foreach (List list in clientContext.Web.Lists)
                    {
                        // Each list costs its own server round trip because it is loaded and
                        // executed one at a time.
                        clientContext.Load(list);
                        clientContext.ExecuteQuery();

                        //Check whether list type is document list and the list title is Documents
                        if (list.BaseType == BaseType.DocumentLibrary && list.Title.Equals("Documents"))
                        {
                            clientContext.Load(list.Fields);
                            clientContext.ExecuteQuery();

                            // GetByTitle only builds a request; a missing column surfaces as an
                            // exception on the next ExecuteQuery.
                            Field field = list.Fields.GetByTitle("Quatefen Secured");

                            // The catch below is the "not found" branch; any other failure on this
                            // load also leads to an attempt to add the column.
                            try
                            {
                                clientContext.Load(field);
                                clientContext.ExecuteQuery();
                            }
                            catch (Exception)
                            {
                                LogHelper.fnLogInfo(strSiteTitle, String.Format("Custom column NOT found in {0}, so adding it.", list.Title), null);
                                //Create a new GUID 
                                Guid newGuid = Guid.NewGuid();
                                // A fresh ID is made on every add, so the column's ID differs from
                                // site to site.
                                string fieldCommandFormatting = "<Field ID='" + newGuid.ToString() + "' Type='URL' Name='QuatefenSecured'" +
                                                                " StaticName='QuatefenSecured' DisplayName='Quatefen Secured'" +
                                                                " Format='Image' />";
                                // The internal name hint asks for QuatefenSecured as the internal
                                // name instead of one derived from the display name.
                                list.Fields.AddFieldAsXml(fieldCommandFormatting, true, AddFieldOptions.AddFieldInternalNameHint);
                                clientContext.ExecuteQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }
    }
}
