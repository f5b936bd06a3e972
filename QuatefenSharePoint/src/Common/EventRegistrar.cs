/*
 * Registers remote event receivers on a SharePoint list through the client object model and points
 * them at a WCF service next to the one handling the current call. The list is loaded first, so a
 * missing list fails before anything is added. Each event type is then added and committed with
 * its own query.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ServiceModel;

namespace Quatefen.SharePoint.Common
{
    public static class EventRegistrar
    {
        /// <summary>
        /// Adds a remote event receiver to the named list for each requested event type, all
        /// pointing at the service called strReceiverName next to the current WCF endpoint.
        /// False when the registration failed.
        /// </summary>
        public static bool fnRegisterEvents(ClientContext clientContext, string strCollectionName, string strReceiverName, List<EventReceiverType> eventsToRegister)
        {
            string strSiteTitle = SpUtilityFunctions.fnGetSiteTitle(clientContext);
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, string.Format("Starting to register Document events."));
                // GetByTitle only builds a client proxy. The list is not looked up until the
                // ExecuteQuery below, where an unknown title throws into the catch.
                List notificationList = clientContext.Web.Lists.GetByTitle(strCollectionName);
                if (notificationList != null)
                {
                    clientContext.Load(notificationList);
                    clientContext.ExecuteQuery();
                    // Cuts the current WCF endpoint address at its last "/" and appends the
                    // receiver name; for example, …/app/Main.svc with "DocEvents" gives
                    // …/app/DocEvents.svc. Outside a WCF operation, OperationContext.Current is
                    // null, and the resulting exception makes the method return false.
                    string serviceUriFullPath = string.Format("{0}/{1}.svc",
                        OperationContext.Current.Channel.LocalAddress.Uri.AbsoluteUri.Substring(0, OperationContext.Current.Channel.LocalAddress.Uri.AbsoluteUri.LastIndexOf("/")), strReceiverName);
                    // An empty list registers nothing and still returns true.
                    if (eventsToRegister.Count > 0)
                    {
                        LogHelper.fnLogInfo(strSiteTitle, string.Format("Registering Document events."), eventsToRegister);
                        foreach (EventReceiverType item in eventsToRegister)
                        {
                            // Every receiver gets the same name, URL and sequence number 1000;
                            // only the event type differs.
                            EventReceiverDefinitionCreationInformation eventReceiverDefinition = new EventReceiverDefinitionCreationInformation()
                            {
                                EventType = item,
                                ReceiverName = strReceiverName,
                                ReceiverUrl = serviceUriFullPath,
                                SequenceNumber = 1000
                            };
                            // Each event type is committed on its own, so if one add fails, the
                            // ones before it stay registered while the method returns false.
                            notificationList.EventReceivers.Add(eventReceiverDefinition);
                            clientContext.Web.Context.ExecuteQuery();
                            clientContext.ExecuteQuery();
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return false;
            }
        }
    }
}
