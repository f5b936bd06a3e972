/*
 * Sends one SOAP fnExecuteCommand call and returns the raw response body. The endpoint comes from
 * the argument or, when that is empty, from the gwp_url configuration value, and is made to end in
 * /GWPService.asmx. The object name, command and escaped parameter text are concatenated into a
 * fixed envelope and posted with RestSharp. Any exception is logged and yields an empty string, so
 * a failure looks the same as an empty reply.
 */
using System;
using RestSharp;

using Quatefen.SharePoint.Common;

namespace Quatefen.SharePoint.QuatefenCode
{
    public static class WebServiceWorker
    {
        public static string fnHitAndGetResponse_GWP(string strSiteTitle, string strObjectName, string strCommand, string strXMLParameters, string strServicePoint = "")
        {
            try
            {
                if (string.IsNullOrEmpty(strServicePoint))
                {
                    //If the service point is empty read from config
                    strServicePoint = SpUtilityFunctions.fnReadWebConfigValue("gwp_url", true);
                }

                // Case-insensitive check: a base ending .../app becomes .../app/GWPService.asmx,
                // while one already ending in that file name is kept.
                if (strServicePoint.EndsWith("/GWPService.asmx", StringComparison.OrdinalIgnoreCase) == false)
                {
                    strServicePoint = strServicePoint + "/GWPService.asmx";
                }
                
                LogHelper.fnLogInfo(strSiteTitle, string.Format("Hitting '{0}' with the Object Name  - '{1}' and Command Name - '{2}'", strServicePoint, strObjectName, strCommand));

                // In an absolute URL, element 2 of a split on '/' is the host and port, after the
                // scheme and the empty element. A URL without a scheme gives a different element
                // or throws, and the catch then returns an empty string.
                var strHost = strServicePoint.Split('/')[2];

                // Escaping &, < and > means the parameters travel as text inside strXMLParameters
                // rather than as child elements. A null strXMLParameters throws here.
                if (strXMLParameters.Contains("&"))
                {
                    // The ampersand is escaped before the angle brackets so the &lt; and &gt;
                    // added next are not escaped again; for example a<b&c becomes a&lt;b&amp;c.
                    strXMLParameters = strXMLParameters.Replace("&", "&amp;");
                }

                if (strXMLParameters.Contains("<"))
                {
                    strXMLParameters = strXMLParameters.Replace("<", "&lt;");
                }

                if (strXMLParameters.Contains(">"))
                {
                    strXMLParameters = strXMLParameters.Replace(">", "&gt;");
                }

                var client = new RestClient(strServicePoint);

                var request = new RestRequest(Method.POST);

                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("Connection", "keep-alive");
                request.AddHeader("accept-encoding", "gzip, deflate");
                // Host is set to the authority taken from the service point above.
                request.AddHeader("Host", strHost);

                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("Accept", "*/*");
                request.AddHeader("User-Agent", "PostmanRuntime/7.15.0");
                request.AddHeader("SOAPAction", "https://soapservice.example/fnExecuteCommand");
                request.AddHeader("Content-Type", "text/xml; charset=UTF-8");

                // Only strXMLParameters is escaped; the object name and command are inserted as
                // given, so they must already be valid XML text.
                request.AddParameter("undefined", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\n  <soap:Body>\n    <fnExecuteCommand xmlns=\"https://soapservice.example\">\n      <strObjectName>" + strObjectName + "</strObjectName>\n      <strCommand>" + strCommand + "</strCommand>\n      <strXMLParameters>" + strXMLParameters + "</strXMLParameters>\n    </fnExecuteCommand>\n  </soap:Body>\n</soap:Envelope>", ParameterType.RequestBody);

                var response = client.Execute(request);
                // The body is returned without checking the HTTP status.
                return response.Content;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                return string.Empty;
            }
        }
    }
}
