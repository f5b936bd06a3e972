<%@ Application Inherits="Quatefen.SharePoint.Web.MvcApplication" Language="C#" %>
