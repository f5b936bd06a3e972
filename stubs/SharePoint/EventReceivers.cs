// Stand-in for SharePoint CSOM's Microsoft.SharePoint.Client.EventReceivers (the remote event receiver contract and
// the app event's data) and Microsoft.SharePoint.Client.Utilities (imported by FileManager; nothing in it is called).
// The contracts carry SharePoint's WCF names and namespace, so the site stand-in's SOAP call is the one SharePoint makes
// (action http://schemas.microsoft.com/sharepoint/remoteapp/IRemoteEventService/ProcessEvent).
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Microsoft.SharePoint.Client.EventReceivers
{
    internal static class RemoteApp
    {
        internal const string NAMESPACE = "http://schemas.microsoft.com/sharepoint/remoteapp/";
    }

    [ServiceContract(Namespace = RemoteApp.NAMESPACE)]
    public interface IRemoteEventService
    {
        [OperationContract]
        SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties);

        [OperationContract(IsOneWay = true)]
        void ProcessOneWayEvent(SPRemoteEventProperties properties);
    }

    [DataContract(Name = "RemoteEventType", Namespace = RemoteApp.NAMESPACE)]
    public enum SPRemoteEventType
    {
        [EnumMember]
        AppInstalled
    }

    [DataContract(Name = "RemoteEventProperties", Namespace = RemoteApp.NAMESPACE)]
    public class SPRemoteEventProperties
    {
        [DataMember]
        public SPRemoteEventType EventType { get; set; }

        /// <summary>The context token the site sends with the event.</summary>
        [DataMember]
        public string ContextToken { get; set; }

        [DataMember]
        public SPRemoteAppEventProperties AppEventProperties { get; set; }
    }

    [DataContract(Name = "RemoteAppEventProperties", Namespace = RemoteApp.NAMESPACE)]
    public class SPRemoteAppEventProperties
    {
        [DataMember]
        public Uri HostWebFullUrl { get; set; }
    }

    [DataContract(Name = "RemoteEventResult", Namespace = RemoteApp.NAMESPACE)]
    public class SPRemoteEventResult
    {
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public static class Utility
    {
    }
}
