/*
 * Keeps access requests either in an encrypted XML file, with one request element per request
 * under an /rms root, or in rows of a MySQL rms table whose xmldata column holds one encrypted
 * request fragment. Both stores support adding or reusing a request, reading one or many requests,
 * and changing a status. File methods decrypt and parse the whole file, edit it in memory, then
 * save it and pass the path to KHelper.EncryptFileData. The _Cloud methods need an already open
 * connection and close it in their finally block, so callers must reopen it before each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using KSecure;
using MySql.Data.MySqlClient;
using System.Globalization;
namespace KHelperFunctions
{
    /// <summary>
    /// Static helpers only; no field holds state between calls, so the file on disk or the rms
    /// table is the only data the methods share.
    /// </summary>
    public class RMSFunctions
    {
        /// <summary>
        /// This functions adds an request to the RMS XML File
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="RMSFilePath">The path of the xml file which will be read</param>
        /// <param name="strRequester">The requester's email</param>
        /// <param name="gxkid">Thje gxkid</param>
        /// <param name="reasonforrequest">The reason for the request</param>
        /// <param name="emails">The email that is required for that file</param>
        /// <param name="requestid">The request id of the request generated</param>
        /// <param name="strerror">The error if any exists</param>
        /// <returns>A boolean value that represents fail or success</returns>
        public static bool fnAddRMSRequest(string sender, string RMSFilePath, string strRequester, string gxkid, string reasonforrequest, string emails,string strsubject,string senton, out string requestid, out string strerror)
        {
            // Returns true when a matching request was refreshed or a new one was written. A
            // request is reused when its gxkid and requester equal the inputs ignoring case, its
            // status is not Denied, and its emails hold the same set. Otherwise a new request with
            // status Requested is appended, or, when the file does not exist or is empty, a new
            // file holding only that request is written. Exceptions are turned into false with
            // strerror set, never thrown to the caller.
            bool blnret = false;
            requestid = string.Empty;
            strerror = string.Empty;
            try
            {
                //This is the request id for this request
                string requestidforthisrequest = Guid.NewGuid().ToString();

                // requestid is set before any check, so after a decrypt failure or a caught
                // exception the caller still receives this new id although nothing was written;
                // callers must look at the return value, not at requestid.
                requestid = requestidforthisrequest;
                //This date time has been set to now
                DateTime headerdate = DateTime.Now;

                // senton is parsed before the file is opened. A string that Convert.ToDateTime
                // cannot read with the invariant culture throws FormatException, which the catch
                // turns into false with that message, so a bad date leaves the file untouched. An
                // empty senton keeps the current time, but that value is then not written, because
                // every senton element is guarded by the same emptiness check.
                if (!string.IsNullOrEmpty(senton)) {
                    headerdate = Convert.ToDateTime(senton, CultureInfo.InvariantCulture);
                }
                //Check if the file is present
                if (File.Exists(RMSFilePath))
                {
                    // The file holds encrypted text; SymmIOS.Decrypt produces the readable XML
                    // into strxmlfilecontentdec, and only that decrypted text is parsed.
                    string strxmlfilecontent = File.ReadAllText(RMSFilePath);
                    string strxmlfilecontentdec = string.Empty;
                    // When the file cannot be decrypted, the failure is logged, and the method
                    // returns false with strerror set.
                    if (!SymmIOS.Decrypt(strxmlfilecontent, KSecure.Constants.IOSEXCHANGE, ref strxmlfilecontentdec))
                    {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");
                        strerror = "Unable to decrypt the Authorised Data Distribution file";
                    }
                    else
                    {

                        // When the file is empty no XML is loaded and the document has no root, so
                        // the /rms/request query finds nothing and control goes to the branch that
                        // writes a brand new file.
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strxmlfilecontent))
                        {
                            xmldoc.LoadXml(strxmlfilecontentdec);
                        }


                        //Gets the xml
                        XmlNodeList xmlnodelist = xmldoc.SelectNodes("/rms/request");

                        //If the xml has some nodes
                        if (xmlnodelist.Count > 0)
                        {

                            //This variable check if the actual request has been added 
                            bool blnRequestProcessed = false;

                            //this variable gets the list of email ids as a list of string
                            List<string> emailids = emails.Split(';').ToList<string>();



                            //This loop check for the request in the request list if they already exists or not.

                            //If they already exists then this function updates the file.
                            //If not then it creates a new node.
                            foreach (XmlNode xmlnode in xmlnodelist)
                            {
                                // Each stored request is read field by field. gxkid, emails and
                                // requester fall back to an empty string when their element is
                                // absent, so such a request simply fails the match below instead
                                // of raising an error.
                                XmlNode xmlnoderef = xmlnode;
                                XmlNode storedgxkidnode = xmlnode.SelectSingleNode("gxkid");
                                // When a request has no status element, reading InnerText below throws,
                                // and the whole add fails through the catch.
                                XmlNode storedstatusnode = xmlnode.SelectSingleNode("status");
                                string gxkidfromxml = string.Empty;
                                if (storedgxkidnode != null)
                                {
                                    gxkidfromxml = storedgxkidnode.InnerText;
                                }

                                XmlNode requestedemails = xmlnode.SelectSingleNode("emails");
                                string strrequestedemailsfromxml = string.Empty;

                                if (requestedemails != null)
                                {
                                    strrequestedemailsfromxml = requestedemails.InnerText;
                                }

                                string strstatusfromxml = storedstatusnode.InnerText;

                                XmlNode requesternode = xmlnode.SelectSingleNode("requester");
                                string requesterfromxml = string.Empty;
                                if (requesternode != null)
                                {
                                    requesterfromxml = requesternode.InnerText;
                                }
                                //The requester in the file and requester in the xml node should be the same
                                if (gxkidfromxml.Equals(gxkid, StringComparison.OrdinalIgnoreCase) && !strstatusfromxml.Equals("Denied",StringComparison.OrdinalIgnoreCase) && requesterfromxml.Equals(strRequester,StringComparison.OrdinalIgnoreCase))
                                {
                                    // Reached only when gxkid and requester match ignoring case
                                    // and the stored status is not Denied. A denied request is
                                    // therefore never reused, and submitting again after a denial
                                    // appends a new request, while any other stored status lets
                                    // the request be refreshed. The new email list comes from
                                    // splitting emails on ';' with no trimming, and a null emails
                                    // throws there and fails the call through the catch.
                                    int matchedemailscount = 0;
                                    // Email sets are compared by counting. Each entry of the new
                                    // list that also appears in the stored list, ignoring case,
                                    // adds one, but only when both lists have the same length.
                                    // Example: stored 'a@x;b@x' and new 'B@x;a@x' give 2 of 2 and
                                    // match. Stored 'a@x;b@x;c@x' and new 'a@x;b@x' give 0 because
                                    // the lengths differ. Duplicates count each time, so new
                                    // 'a@x;a@x' against stored 'a@x;b@x' also gives 2. Entries are
                                    // not trimmed, so 'a@x; b@x' holds ' b@x'.
                                    if (!string.IsNullOrEmpty(strrequestedemailsfromxml))
                                    {
                                        List<string> strrequestedemailsfromxmlSplitted = strrequestedemailsfromxml.Split(';').ToList();
                                        foreach (string email in emailids)
                                        {
                                            //this for each gets the email id from xml node that are already present in the xml and compare it with the current email ids present in the request

                                            //If the email ids matches then the emails are similar and if the both count are equals then both the request should be same too
                                            if (strrequestedemailsfromxmlSplitted.Contains(email,StringComparer.OrdinalIgnoreCase) && (strrequestedemailsfromxmlSplitted.Count == emailids.Count))
                                            {
                                                matchedemailscount++;
                                            }
                                        }
                                    }




                                    // An empty stored emails element leaves the count at 0, while
                                    // the new list has at least one entry (splitting an empty
                                    // string yields one empty entry). Such a request therefore
                                    // never matches, and a new one is appended instead.
                                    if (matchedemailscount == emailids.Count)
                                    {
                                        blnret = true;
                                        // The stored id replaces the fresh GUID, so the caller
                                        // gets back the id of the existing request; a matched
                                        // request without a requestid element throws here and the
                                        // whole call returns false.
                                        requestid = xmlnode.SelectSingleNode("requestid").InnerText;
                                        XmlNode requestnodeinitial = xmldoc.SelectSingleNode("/rms");
                                        XmlNode requestnodereplace = xmldoc.SelectSingleNode("/rms");
                                        //This variable updates the time
                                        XmlNode modifiednodebefore = xmlnode.SelectSingleNode("modified");
                                        XmlNode modifiednodeafter = xmlnode.SelectSingleNode("modified");

                                        //This variable updates the reason for request
                                        XmlNode reasonrequestbefore = xmlnode.SelectSingleNode("reasonforrequest");
                                        XmlNode reasonrequestafter = xmlnode.SelectSingleNode("reasonforrequest");
                                        if (modifiednodebefore != null)
                                        {
                                            // The modified stamp is refreshed only when the
                                            // element exists. The '/' and ':' in this pattern are
                                            // the current culture's date and time separators, so
                                            // the stored text follows the thread culture; every
                                            // created and modified stamp in this class uses the
                                            // same pattern.
                                            modifiednodebefore.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                            xmlnode.ReplaceChild(modifiednodebefore, modifiednodeafter);
                                            requestnodereplace.ReplaceChild(xmlnode, xmlnoderef);
                                            xmldoc.ReplaceChild(requestnodereplace, requestnodeinitial);
                                        }

                                        // An empty reasonforrequest keeps the stored reason. A
                                        // non-empty one overwrites it, and throws if the matched
                                        // request has no reasonforrequest element.
                                        if (!string.IsNullOrEmpty(reasonforrequest))
                                        {
                                            reasonrequestbefore.InnerText = reasonforrequest;
                                            xmlnode.ReplaceChild(reasonrequestbefore, reasonrequestafter);
                                            requestnodereplace.ReplaceChild(xmlnode, xmlnoderef);
                                            xmldoc.ReplaceChild(requestnodereplace, requestnodeinitial);
                                        }
                                        blnRequestProcessed = true;
                                        // The whole document is saved as plain XML and then handed
                                        // to KHelper.EncryptFileData, matching the decrypt step
                                        // that each file reader in this class performs first. The
                                        // break means only the first matching request is refreshed
                                        // when several match.
                                        xmldoc.Save(RMSFilePath);
                                        KHelper.EncryptFileData(RMSFilePath);
                                        break;

                                    }




                                }

                            }

                            //If the previous request is not selected to be updated then new request will be added.
                            if (!blnRequestProcessed)
                            {
                                // Builds the new request element. Its children appear in a fixed
                                // order, but every reader in this class looks children up by name,
                                // so the order carries no meaning; the cloud insert uses a
                                // different order.
                                XmlNode requestNodeToBeAppended = xmldoc.CreateNode(XmlNodeType.Element, "request", null);
                                XmlNode requester = xmldoc.CreateNode(XmlNodeType.Element, "requester", null);
                                requester.InnerText = strRequester;

                                XmlNode requestidnode = xmldoc.CreateNode(XmlNodeType.Element, "requestid", null);
                                requestidnode.InnerText = requestidforthisrequest;

                                XmlNode gxkidnode = xmldoc.CreateNode(XmlNodeType.Element, "gxkid", null);
                                gxkidnode.InnerText = gxkid;

                                XmlNode emailsnode = xmldoc.CreateNode(XmlNodeType.Element, "emails", null);
                                emailsnode.InnerText = emails;

                                XmlNode reasonforrequestnode = xmldoc.CreateNode(XmlNodeType.Element, "reasonforrequest", null);
                                reasonforrequestnode.InnerText = reasonforrequest;

                                XmlNode statusnode = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                                // New requests start with status Requested and an empty
                                // reasonfordeny. fnChangeRMSStatus later replaces the status, and
                                // in the add methods only a status of Denied stops a request from
                                // being reused.
                                statusnode.InnerText = "Requested";

                                XmlNode reasonfordeny = xmldoc.CreateNode(XmlNodeType.Element, "reasonfordeny", null);
                                reasonfordeny.InnerText = "";

                                XmlNode creationdatenode = xmldoc.CreateNode(XmlNodeType.Element, "created", null);
                                // created and modified each take their own DateTime.Now reading,
                                // so the two stamps can differ when the clock crosses a second
                                // between them.
                                creationdatenode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode modificationdatenode = xmldoc.CreateNode(XmlNodeType.Element, "modified", null);
                                modificationdatenode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode sendernode = xmldoc.CreateNode(XmlNodeType.Element, "sender", null);
                                sendernode.InnerText = sender; 

                                XmlNode subjectnode = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                                subjectnode.InnerText = strsubject;
                                requestNodeToBeAppended.AppendChild(requester);
                                requestNodeToBeAppended.AppendChild(requestidnode);
                                requestNodeToBeAppended.AppendChild(gxkidnode);
                                requestNodeToBeAppended.AppendChild(emailsnode);
                                requestNodeToBeAppended.AppendChild(reasonforrequestnode);
                                requestNodeToBeAppended.AppendChild(statusnode);
                                requestNodeToBeAppended.AppendChild(reasonfordeny);
                                requestNodeToBeAppended.AppendChild(creationdatenode);
                                requestNodeToBeAppended.AppendChild(modificationdatenode);
                                requestNodeToBeAppended.AppendChild(sendernode);
                                requestNodeToBeAppended.AppendChild(subjectnode);

                                // The senton element is added only when senton was supplied, so
                                // requests from callers without it have no such element.
                                if (!string.IsNullOrEmpty(senton)) {
                                    XmlNode headerdatenode = xmldoc.CreateNode(XmlNodeType.Element, "senton", null);
                                    headerdatenode.InnerText = headerdate.ToString("yyyy/MM/dd HH:mm:ss");

                                    requestNodeToBeAppended.AppendChild(headerdatenode);
                                }
                                XmlNode copynode = xmldoc.SelectSingleNode("/rms");

                                XmlNode rmsnode = xmldoc.SelectSingleNode("/rms");
                                rmsnode.AppendChild(requestNodeToBeAppended);

                                xmldoc.ReplaceChild(rmsnode, copynode);

                                // Only one request is appended per call, and the save followed by
                                // KHelper.EncryptFileData rewrites the entire file.
                                xmldoc.Save(RMSFilePath);
                                KHelper.EncryptFileData(RMSFilePath);
                                blnret = true;
                            }
                        }
                        else
                        {
                            // Reached when the parsed document holds no /rms/request elements. An
                            // empty file is rebuilt from scratch below; a non-empty one, such as
                            // an rms root without requests, gets the request appended instead.
                            if (string.IsNullOrEmpty(strxmlfilecontent))
                            {
                                

                                // The text from fnGetXml is wrapped in rms and request tags by
                                // hand, giving the one-request-under-/rms shape that the readers
                                // query.
                                KParameterXmlGenerator kpgenerator = new KParameterXmlGenerator();

                                kpgenerator.fnAddParameter("requester", strRequester,true);

                                kpgenerator.fnAddParameter("requestid", requestidforthisrequest,true);

                                kpgenerator.fnAddParameter("gxkid", gxkid, true);

                                kpgenerator.fnAddParameter("emails", emails, true);

                                kpgenerator.fnAddParameter("reasonforrequest", reasonforrequest, true);

                                kpgenerator.fnAddParameter("status", "Requested",true);

                                kpgenerator.fnAddParameter("reasonfordeny", "", true);

                                kpgenerator.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);

                                kpgenerator.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);

                                kpgenerator.fnAddParameter("sender", sender, true);

                                kpgenerator.fnAddParameter("subject", strsubject, true);

                                if (!string.IsNullOrEmpty(senton)) {
                                    kpgenerator.fnAddParameter("senton", headerdate.ToString("yyyy/MM/dd HH:mm:ss"), true);
                                }

                                string strxmlgenerated = "<rms><request>" + kpgenerator.fnGetXml(string.Empty) + "</request></rms>";
                                
                                // File.WriteAllText replaces the empty file, and
                                // KHelper.EncryptFileData then processes it like every other saved
                                // document.
                                File.WriteAllText(RMSFilePath, strxmlgenerated);
                                KHelper.EncryptFileData(RMSFilePath);
                                blnret = true;
                            }
                            else
                            {
                                // Same element layout as the append in the branch above; the two
                                // must be kept in step, along with the KParameterXmlGenerator
                                // fields used when a file is created.
                                XmlNode requestNodeToBeAppended = xmldoc.CreateNode(XmlNodeType.Element, "request", null);
                                XmlNode requester = xmldoc.CreateNode(XmlNodeType.Element, "requester", null);
                                requester.InnerText = strRequester;

                                XmlNode requestidnode = xmldoc.CreateNode(XmlNodeType.Element,"requestid", null);
                                requestidnode.InnerText = requestidforthisrequest;

                                XmlNode gxkidnode = xmldoc.CreateNode(XmlNodeType.Element,"gxkid", null);
                                gxkidnode.InnerText = gxkid;
                               
                                XmlNode emailsnode = xmldoc.CreateNode(XmlNodeType.Element,"emails", null);
                                emailsnode.InnerText = emails;

                                XmlNode reasonforrequestnode = xmldoc.CreateNode(XmlNodeType.Element, "reasonforrequest", null);
                                reasonforrequestnode.InnerText = reasonforrequest;

                                XmlNode statusnode = xmldoc.CreateNode(XmlNodeType.Element,"status", null);
                                statusnode.InnerText = "Requested";

                                XmlNode reasonfordeny = xmldoc.CreateNode(XmlNodeType.Element, "reasonfordeny", null);
                                reasonfordeny.InnerText = "";

                                XmlNode creationdatenode = xmldoc.CreateNode(XmlNodeType.Element,"created", null);
                                creationdatenode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode modificationdatenode = xmldoc.CreateNode(XmlNodeType.Element,"modified", null);
                                modificationdatenode.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode sendernode = xmldoc.CreateNode(XmlNodeType.Element,"sender", null);
                                sendernode.InnerText = sender;

                                XmlNode subjectnode = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                                subjectnode.InnerText = strsubject;
                                requestNodeToBeAppended.AppendChild(requester);
                                requestNodeToBeAppended.AppendChild(requestidnode);
                                requestNodeToBeAppended.AppendChild(gxkidnode);
                                requestNodeToBeAppended.AppendChild(emailsnode);
                                requestNodeToBeAppended.AppendChild(reasonforrequestnode);
                                requestNodeToBeAppended.AppendChild(statusnode);
                                requestNodeToBeAppended.AppendChild(reasonfordeny);
                                requestNodeToBeAppended.AppendChild(creationdatenode);
                                requestNodeToBeAppended.AppendChild(modificationdatenode);
                                requestNodeToBeAppended.AppendChild(sendernode);
                                requestNodeToBeAppended.AppendChild(subjectnode);

                                if (!string.IsNullOrEmpty(senton)) {
                                    XmlNode headerdatenode = xmldoc.CreateNode(XmlNodeType.Element, "senton", null);
                                    headerdatenode.InnerText = headerdate.ToString("yyyy/MM/dd HH:mm:ss");

                                    requestNodeToBeAppended.AppendChild(headerdatenode);
                                }
                                // If the document's root element is not rms, this lookup returns
                                // null, AppendChild throws, and the call returns false with the
                                // exception message.
                                XmlNode copynode = xmldoc.SelectSingleNode("/rms");

                                XmlNode rmsnode = xmldoc.SelectSingleNode("/rms");
                                rmsnode.AppendChild(requestNodeToBeAppended);

                                xmldoc.ReplaceChild(rmsnode, copynode);

                                xmldoc.Save(RMSFilePath);
                                KHelper.EncryptFileData(RMSFilePath);
                                blnret = true;

                            }


                        }
                    }
                }
                else
                {
                    // A file that does not exist is created with this single request, so the first
                    // add for a new path succeeds unless the write or KHelper.EncryptFileData
                    // throws.
                    KParameterXmlGenerator kpgenerator = new KParameterXmlGenerator();


                    kpgenerator.fnAddParameter("requester", strRequester, true);

                    kpgenerator.fnAddParameter("requestid", requestidforthisrequest, true);

                    kpgenerator.fnAddParameter("gxkid", gxkid, true);

                    kpgenerator.fnAddParameter("emails", emails, true);

                    kpgenerator.fnAddParameter("reasonforrequest", reasonforrequest, true);

                    kpgenerator.fnAddParameter("status", "Requested", true);

                    kpgenerator.fnAddParameter("reasonfordeny", "", true);

                    kpgenerator.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);

                    kpgenerator.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);

                    kpgenerator.fnAddParameter("sender", sender, true);

                    kpgenerator.fnAddParameter("subject", strsubject, true);

                    if (!string.IsNullOrEmpty(senton)) {
                        kpgenerator.fnAddParameter("senton", headerdate.ToString("yyyy/MM/dd HH:mm:ss"), true);
                    }

                    // The requestid returned to the caller is the fresh GUID generated at the
                    // start, which is also stored in the new request.
                    string strxmlgenerated = "<rms><request>" + kpgenerator.fnGetXml(string.Empty)+ "</request></rms>";
                    File.WriteAllText(RMSFilePath, strxmlgenerated);
                    KHelper.EncryptFileData(RMSFilePath);
                    blnret = true;
                }

            }
            catch (Exception ex)
            {
                //Capture the error if any exist
                strerror = ex.Message;
            }
            // blnret is true only on the paths that saved or created the file; a failed decrypt
            // reaches here with false and strerror set.
            return blnret;
        }

        /// <summary>
        /// Cloud version of fnAddRMSRequest over the rms table. Every row for the gxkid is read and
        /// decrypted, and a row whose request matches strRequester, is not Denied and holds the
        /// same email set is reused; otherwise a new row with a fresh GUID is inserted. Unlike the
        /// file version, exceptions are rethrown after strerror is set, and the connection passed
        /// in is closed when the call ends.
        /// </summary>
        public static bool fnAddRMSRequest_Cloud(MySqlConnection connection,string sender, string strRequester, string gxkid, string reasonforrequest, string emails,out string requestid, string strsubject, string senton, out string strerror)
        {
            
			MySqlDataReader datastore = null;
            MySqlCommand cmd = null;
            strerror = string.Empty;
            string strquery = "";
            string xmlstring = string.Empty;
            bool blnretres = false;
            requestid = string.Empty;
            
            strerror = string.Empty;
            try
            {
                // The gxkid match is done in SQL with Lower on both sides, so case does not
                // matter; all rows for that gxkid are read, whatever their requester or status.
                strquery = "SELECT requestid,xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid)";
                cmd = new MySqlCommand(strquery, connection);
				cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                datastore = cmd.ExecuteReader();

                while (datastore.Read())
                {

                    // The xmldata column holds one encrypted request fragment per row. The insert
                    // below stores the encrypted output of fnGetXml, and the update stores a
                    // request's InnerXml, in neither case with a surrounding element.
                    string strxmlcontent = datastore["xmldata"].ToString();

                    string strxmldec = string.Empty;


                    SymmIOS.Decrypt(strxmlcontent, KSecure.Constants.IOSEXCHANGE, ref strxmldec);

                   
                    // With an empty strRequester no row is examined, so the method falls through
                    // to inserting a new request.
                    if (!string.IsNullOrEmpty(strRequester))
                    {
                        // The fragment has several top-level elements and no root, which LoadXml
                        // rejects, so it is wrapped in a request element first; the /request query
                        // then yields exactly that one element.
                        strxmldec = "<request>" + strxmldec + "</request>";
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strxmldec))
                        {
                             xmldoc.LoadXml(strxmldec);
                        }

                       
                       
                        //Gets the xml
                        XmlNodeList xmlnodelist = xmldoc.SelectNodes("/request");
                        foreach (XmlNode xmlnode in xmlnodelist)
                        {
                            //If the xml has some nodes
                            if (xmlnodelist.Count > 0)
                            {

                              

                                //this variable gets the list of email ids as a list of string
                                List<string> emailids = emails.Split(';').ToList<string>();

                             



                                //This check looks for the request in the stored requests to see if it already exists or not.

                                    XmlNode requester = xmlnode.SelectSingleNode("requester");
                                    XmlNode gxkidnode = xmlnode.SelectSingleNode("gxkid");
                                    XmlNode requesteremail = xmlnode.SelectSingleNode("emails");
                                    XmlNode requesterstatus = xmlnode.SelectSingleNode("status");

                                    XmlNode requesterglobal = xmlnode.SelectSingleNode("requester");
                                    string requesterfromxmlnodeglobal = string.Empty;
                                    if (requesterglobal != null)
                                    {
                                        requesterfromxmlnodeglobal = requesterglobal.InnerText;
                                    }

                                    // Rows lacking a requester, gxkid or emails element are
                                    // skipped rather than failing. A row that has those but no
                                    // status element throws on the next lines, and the exception
                                    // is rethrown.
                                    if (requester != null && gxkidnode != null && requesteremail != null)
                                    {
                                        string requesterfromxmlnode = requester.InnerText;
                                        string gxkidfromxmlnode = gxkidnode.InnerText;
                                        string requesteremailstoragefromxml = requesteremail.InnerText;
                                        string requesterstoragestatusfromxml = requesterstatus.InnerText;

                                        //If the recipient is the person who has sent the mail
                                        if (requesterfromxmlnode.Equals(strRequester, StringComparison.OrdinalIgnoreCase) && gxkid.Equals(gxkidfromxmlnode, StringComparison.OrdinalIgnoreCase) && !requesterstoragestatusfromxml.Equals("Denied", StringComparison.OrdinalIgnoreCase) && requesterfromxmlnodeglobal.Equals(strRequester, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Same counting rule as the file version: a new email
                                            // found in the stored list counts only when both lists
                                            // have equal length, so 'x@a;y@a' matches stored
                                            // 'y@a;x@a' with 2 of 2.
                                            int matchedemails = 0;
                                            if (!string.IsNullOrEmpty(requesteremailstoragefromxml))
                                            {
                                                List<string> requesteremailsplitted = requesteremailstoragefromxml.Split(';').ToList<string>();
                                                foreach (string email in emailids)
                                                {
                                                    //this for each gets the email id from xml node that are already present in the xml and compare it with the current email ids present in the request

                                                    //If the email ids matches then the emails are similar and if the both count are equals then both the request should be same too
                                                    if (requesteremailsplitted.Contains(email, StringComparer.OrdinalIgnoreCase) && (requesteremailsplitted.Count == emailids.Count))
                                                    {
                                                        matchedemails++;
                                                    }
                                                }
                                            }


                                            if (matchedemails == emailids.Count)
                                            {


                                                // The break leaves only the loop over this row's
                                                // single request element. The reader loop continues,
                                                // so if several rows match, requestid ends up
                                                // holding the last one read.
                                                blnretres = true;
                                                requestid = datastore["requestid"].ToString();
                                                break;
                                            }
                                        }
                                    }

                            }
                        }
                    }

                }

                // The reader is closed before any further command, because a MySQL connection
                // allows only one open data reader at a time and the select, update or insert
                // below reuse the same connection.
                if (datastore != null)
                {
                    datastore.Close();
                    datastore = null;
                }

                //Because the request is already sent
                if (!string.IsNullOrEmpty(requestid))
                {
                    // When a match was found, its row is fetched again by gxkid and requestid so
                    // the stored request can be edited; if several rows share that pair, the text
                    // of the last one read is used.
                    strquery = "SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)";
                    cmd = new MySqlCommand(strquery, connection);
                    cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
                    cmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid;
                    datastore = cmd.ExecuteReader();

                    string decxmldata = string.Empty;

                    while (datastore.Read())
                    {

                        string strxmlcontent = datastore["xmldata"].ToString();

                        SymmIOS.Decrypt(strxmlcontent, KSecure.Constants.IOSEXCHANGE, ref decxmldata);
                        decxmldata = "<request>" + decxmldata + "</request>";


                    }

                    if (datastore != null)
                    {
                        datastore.Close();
                        datastore = null;
                    }

                    XmlDocument xmldoc = new XmlDocument();

                    if (!string.IsNullOrEmpty(decxmldata))
                    {
                        xmldoc.LoadXml(decxmldata);
                    }

                    XmlNodeList xmlnodelist = xmldoc.SelectNodes("/request");

                    foreach (XmlNode xmlnode in xmlnodelist)
                    {
                        if (xmlnodelist.Count > 0)
                        {

                           XmlNode modifiednodebefore = xmlnode.SelectSingleNode("modified");
                            XmlNode modifiednodeafter = xmlnode.SelectSingleNode("modified");

                            //This variable updates the reason for request
                            XmlNode reasonrequestbefore = xmlnode.SelectSingleNode("reasonforrequest");
                            XmlNode reasonrequestafter = xmlnode.SelectSingleNode("reasonforrequest");

                            // The row is rewritten only when a non-empty reasonforrequest is
                            // supplied, and modified is refreshed only in that case. With an empty
                            // reason the row is left as it is, blnretres stays true from the
                            // match, and the existing requestid is returned without any update.
                            if (!string.IsNullOrEmpty(reasonforrequest))
                            {
                                reasonrequestbefore.InnerText = reasonforrequest;
                                xmlnode.ReplaceChild(reasonrequestbefore, reasonrequestafter);

                                if (modifiednodebefore != null)
                                {
                                    modifiednodebefore.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                    xmlnode.ReplaceChild(modifiednodebefore, modifiednodeafter);
                                }

                                string strxmlsource = xmlnode.InnerXml;

                                // InnerXml drops the wrapping request element again, so the stored
                                // text keeps the same root-less shape that the insert writes.
                                string encxmlsource = SymmIOS.Encrypt(strxmlsource, KSecure.Constants.IOSEXCHANGE);


                                // The columns are lowered in SQL but the parameters are not, so
                                // the values are lowered in C# instead; both sides then compare in
                                // lower case.
                                strquery = "UPDATE rms SET xmldata=@xmldata, modification_date=@modified WHERE Lower(gxkid)=@gxkid AND Lower(requestid)=@requestid";
                                cmd = new MySqlCommand(strquery, connection);
                                cmd.Parameters.Add("@xmldata", MySqlDbType.VarChar).Value = encxmlsource;
                                cmd.Parameters.Add("@modified", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid.ToLower();
                                cmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid.ToLower();
								int nRowsAffected = cmd.ExecuteNonQuery();
                                // If no row is updated, blnretres turns false and the insert below
                                // runs, giving the caller a brand new request id instead of the
                                // matched one.
                                if (nRowsAffected >= 1)
                                {
                                    blnretres = true;
                                }
                                else
                                {
                                    blnretres = false;
                                }
                            }
                            break;
                        }
                    }
                  
                }


                if (!blnretres)
                {


                    // A new row gets a fresh GUID as its requestid, which is also returned to the
                    // caller and written into the fragment.
                    string reqguid= Guid.NewGuid().ToString();

                    requestid = reqguid;


                    KParameterXmlGenerator kpgenerator = new KParameterXmlGenerator();

                    kpgenerator.fnAddParameter("requester", strRequester, true);

                    kpgenerator.fnAddParameter("requestid", reqguid, true);

                    kpgenerator.fnAddParameter("gxkid", gxkid, true);

                    kpgenerator.fnAddParameter("emails", emails, true);

                    kpgenerator.fnAddParameter("reasonforrequest", reasonforrequest, true);

                    kpgenerator.fnAddParameter("status", "Requested", true);

                    kpgenerator.fnAddParameter("sender", sender, true);

                    kpgenerator.fnAddParameter("reasonfordeny", "", true);

                    kpgenerator.fnAddParameter("subject", strsubject, true);

                    if (!string.IsNullOrEmpty(senton)) {

                        // senton is parsed only here, after the lookups. An unreadable value
                        // throws, and because the catch rethrows, the caller gets the exception
                        // and no row is inserted.
                        DateTime headerdate = Convert.ToDateTime(senton, CultureInfo.InvariantCulture);
                        kpgenerator.fnAddParameter("senton", headerdate.ToString("yyyy/MM/dd HH:mm:ss"), true);
                    }
                    kpgenerator.fnAddParameter("created", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);

                    kpgenerator.fnAddParameter("modified", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), true);

                    // The generated fields are encrypted without a root element; readers wrap the
                    // decrypted text in a request element before parsing.
                    string strxmlgenerated = kpgenerator.fnGetXml(string.Empty);

                    strxmlgenerated = SymmIOS.Encrypt(strxmlgenerated, KSecure.Constants.IOSEXCHANGE);

                    // The plain gxkid, requestid and sender columns are what the selects in this
                    // class filter on, since xmldata is encrypted. A null gxkid, sender or xmldata
                    // is stored as an empty string.
                    strquery = "INSERT INTO rms (creation_date,modification_date,gxkid,requestid,sender,xmldata) VALUES (@created,@modified,@gxkid,@requestid,@sender,@xmldata)";

                    cmd = new MySqlCommand(strquery, connection);
                    cmd.Parameters.Add("@created", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    cmd.Parameters.Add("@modified", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid ?? string.Empty;
                    cmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = reqguid;
                    cmd.Parameters.Add("@sender", MySqlDbType.VarChar).Value = sender ?? string.Empty;
                    cmd.Parameters.Add("@xmldata", MySqlDbType.VarChar).Value = strxmlgenerated ?? string.Empty;
					cmd.ExecuteNonQuery();
                    blnretres = true;

                }
            }
            catch (Exception ex)
            {
                blnretres = false;
                //Capture the error if any exist
                strerror = ex.Message;
                // strerror and blnretres are set, but the exception is rethrown, so the caller
                // sees the exception and not a false return; the finally block still closes the
                // reader and the connection.
                throw;
            }
            finally
            {
                if (datastore != null)
                {
                    datastore.Close();
                    datastore = null;
                }
                // The supplied connection is closed on every exit, success or failure, so the
                // caller cannot reuse it without opening it again.
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return blnretres;
        }

        /// <summary>
        /// Returns stored request XML from the rms table. With a requestid it returns the one row
        /// matching gxkid and requestid; otherwise, with a requester, it returns every row for the
        /// gxkid whose request names that requester. An unknown requestid returns false with a
        /// message, while a requester with no requests returns true and an empty requestxml. Status
        /// is not filtered, so Denied requests are returned too.
        /// </summary>
        public static bool fnCheckRMSStatus_Cloud(MySqlConnection connection,string gxkid, string requestid,string requester, out string strerror, out string requestxml)
        {
            
			
			MySqlDataReader datastore = null;
			
            MySqlCommand cmd = null;
            strerror = string.Empty;
            string strquery = "";
            string xmlstring = string.Empty;
            bool blnretres = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            try
            {

                // The requestid takes precedence over the requester. If both are empty no command
                // is built, cmd stays null, the ExecuteReader call below throws, and the catch
                // rethrows it.
                if (!string.IsNullOrEmpty(requestid))
                {
                    strquery = "SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)";
                    cmd = new MySqlCommand(strquery, connection);
					cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
					cmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid;
				}
                else if(!string.IsNullOrEmpty(requester))
                {
                    strquery = "SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid)";
                    cmd = new MySqlCommand(strquery, connection);
					cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
				}
                datastore = cmd.ExecuteReader();

                while (datastore.Read())
                {

                    string strxmlrms = datastore["xmldata"].ToString();

                    string decxmldata = string.Empty;

                   

                    SymmIOS.Decrypt(strxmlrms, KSecure.Constants.IOSEXCHANGE, ref decxmldata);

                       
                        
                    //If request id is present then only one request status can be returned
                    if (!string.IsNullOrEmpty(requestid))
                    {
                        // Only the first row read is returned, wrapped in a request element so the
                        // result has the same shape as the file version's single-request answer.
                        blnretres = true;
                        requestxml = "<request>" + decxmldata + "</request>";
                        break;

                    }
                    else if (!string.IsNullOrEmpty(requester))
                    {
                        // The decrypted fragment is wrapped so it parses, and the wrapped text
                        // itself is what gets appended to requestxml.
                        decxmldata = "<request>" + decxmldata + "</request>";
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(decxmldata))
                        {
                            xmldoc.LoadXml(decxmldata);
                        }
                        //Gets the xml
                        XmlNodeList xmlnodelist = xmldoc.SelectNodes("/request");

                        foreach (XmlNode xmlnode in xmlnodelist)
                        {
                            //If the xml has some nodes
                            if (xmlnodelist.Count > 0)
                            {
                               //If the request id is not present then we will return all the xml that belongs to that request
                                XmlNode requesternode = xmlnode.SelectSingleNode("requester");
                                XmlNode inputgxkidnode = xmlnode.SelectSingleNode("gxkid");
                                if (requesternode != null && inputgxkidnode != null)
                                {
                                    string requesternodefromxml = requesternode.InnerText;
                                    string gxkidfromnodexml = inputgxkidnode.InnerText;

                                    //If the recipient is the person who has sent the mail
                                    if (requesternodefromxml.Equals(requester, StringComparison.OrdinalIgnoreCase) && gxkid.Equals(gxkidfromnodexml, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Matching rows are concatenated with no outer element.
                                        // Example: two matching rows give
                                        // '<request>…</request><request>…</request>', which
                                        // callers must wrap again before loading it as one XML
                                        // document.
                                        requestxml = requestxml + "" + decxmldata;
                                        blnretres = true;
                                    }
                                }
                            }
                        }
                    }
                   


                   
                }


                // Not finding the id is an error, but finding no requests for a requester is a
                // normal empty answer: blnretres becomes true with an empty requestxml.
                if (!blnretres)
                {
                    if (!string.IsNullOrEmpty(requestid))
                    {
                        strerror = "There is no request present with the id:" + requestid;
                    }
                    else
                    {
                        requestxml = string.Empty;
                        blnretres = true;
                    }
                }
               
            }
            catch (Exception ex)
            {
                // requestxml is cleared so a partial concatenation is not handed back, then the
                // exception is rethrown.
                requestxml = string.Empty;
                blnretres = false;
                //Capture the error if any exist
                strerror = ex.Message;
                throw;
            }
            finally
            {
                if (datastore != null)
                {
                    datastore.Close();
                    datastore = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }


            return blnretres;
        }

        /// <summary>
        /// Checks the status of the request file
        /// </summary>
        /// <param name="RMSFilePath">The path of the Authorized file</param>
        /// <param name="gxkid">The gxkid of the user who has authenticated</param>
        /// <param name="requestid">The request id of the request</param>
        /// <param name="strerror">The error if any</param>
        /// <returns>A boolean value </returns>
        public static bool fnCheckRMSStatus(string RMSFilePath, string gxkid, string requestid,string requester, out string strerror,out string requestxml)
        {
            // File version of the status lookup. With a requestid it returns the first request
            // matching requestid and gxkid; otherwise, with a requester, it returns every request
            // matching requester and gxkid, each wrapped in its own request element. A file that
            // does not exist counts as having no requests and returns true with an empty
            // requestxml, while a decrypt failure or an exception returns false.
            bool blnret = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            try
            {
                if (File.Exists(RMSFilePath))
                {
                    string strxmlfilecontent = File.ReadAllText(RMSFilePath);
                    string strxmlfilecontentdec = string.Empty;

                    // A decrypt failure is logged and returns false with strerror set, leaving
                    // requestxml empty.
                    if(!SymmIOS.Decrypt(strxmlfilecontent, KSecure.Constants.IOSEXCHANGE, ref strxmlfilecontentdec))
                    {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");
                        strerror = "Unable to get the status of file";
                    }
                    else
                    {

                       
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strxmlfilecontent))
                        {
                            xmldoc.LoadXml(strxmlfilecontentdec);
                        }
                        //Gets the xml
                        XmlNodeList xmlnodelist = xmldoc.SelectNodes("/rms/request");

                        //If the xml has some nodes
                        if (xmlnodelist.Count > 0)
                        {

                            for (int i = 0; i < xmlnodelist.Count; i++)
                            {
                                XmlNode curnode = xmlnodelist.Item(i);

                                // Requests lacking requestid or gxkid are skipped. The requester
                                // element is read without that check, so a request without one
                                // throws, and the catch returns false and discards any XML
                                // gathered so far.
                                if (curnode.SelectSingleNode("requestid") != null && curnode.SelectSingleNode("gxkid") != null)
                                {

                                    string requestidstorage = curnode.SelectSingleNode("requestid").InnerText;
                                    string gxkidfromfile = curnode.SelectSingleNode("gxkid").InnerText;
                                    string requesterfromfile= curnode.SelectSingleNode("requester").InnerText;


                                    // A non-empty requestid selects this branch for every request,
                                    // so the requester argument is ignored even when it is
                                    // supplied.
                                    if (!string.IsNullOrEmpty(requestid))
                                    {
                                        if (string.Compare(requestidstorage, requestid, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(gxkid, gxkidfromfile, StringComparison.OrdinalIgnoreCase) == 0)
                                        {

                                            // InnerXml gives the children without the stored
                                            // request element, so they are rewrapped here; the
                                            // break stops at the first match.
                                            requestxml =  "<request>" + curnode.InnerXml + "</request>";
                                            blnret = true;
                                            break;
                                        }
                                    }else if(!string.IsNullOrEmpty(requester)){

                                        if(requester.Equals(requesterfromfile,StringComparison.OrdinalIgnoreCase) && gxkid.Equals(gxkidfromfile,StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Every match is appended, so two requests from the
                                            // same requester yield two adjacent request elements
                                            // with no root around them.
                                            requestxml += "<request>" + curnode.InnerXml + "</request>";
                                            blnret = true;
                                        }

                                    }

                                }

                            }
                        }
                        // Same rule as the cloud version: an unknown requestid is an error, and an
                        // empty requester result is a successful empty answer. When neither
                        // requestid nor requester is given, nothing matches and the call also
                        // returns true with empty XML.
                        if (!blnret)
                        {
                            if (!string.IsNullOrEmpty(requestid))
                            {
                                strerror = "There is no request present with the id:" + requestid;
                            }
                            else
                            {
                                requestxml = string.Empty;
                                blnret = true;
                            }
                        }
                    }
                }
                else
                {
                    // A file that does not exist is treated as an empty store rather than an
                    // error.
                    requestxml = string.Empty;
                    blnret = true;
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                requestxml = string.Empty;
                blnret = false;
            }
            return blnret;
        }

        
        /// <summary>
        /// Returns every request whose sender column equals email ignoring case, each decrypted,
        /// wrapped in a request element and concatenated, with no status or requester filter. No
        /// rows give false with an empty strerror. An empty email leaves cmd null, so ExecuteReader
        /// throws and the exception is rethrown.
        /// </summary>
        public static bool fnAllRequestforSender_Cloud(MySqlConnection connection,string email,out string strerror, out string requestxml)
        {
			
			 MySqlDataReader datastore = null;
			
            MySqlCommand cmd = null;
            strerror = string.Empty;
            string strquery = "";
            string xmlstring = string.Empty;
            bool blnretres = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            try
            {

                if (!string.IsNullOrEmpty(email))
                {
                    strquery = "SELECT xmldata FROM rms WHERE Lower(sender)=Lower(@sender)";
                    cmd = new MySqlCommand(strquery, connection);
					cmd.Parameters.Add("@sender", MySqlDbType.VarChar).Value = email;
				}
               
                datastore = cmd.ExecuteReader();
                while (datastore.Read())
                {

                    string strxmlrms = datastore["xmldata"].ToString();

                    string decxmldata = string.Empty;



                    SymmIOS.Decrypt(strxmlrms, KSecure.Constants.IOSEXCHANGE, ref decxmldata);

                    // blnretres becomes true on the first row. The output grows by one wrapped
                    // request per row, in the order the reader returns them, which the query does
                    // not fix.
                    blnretres = true;
                    requestxml += "<request>" + decxmldata + "</request>";





                }
            }
            catch (Exception ex)
            {
                requestxml = string.Empty;
                blnretres = false;
                //Capture the error if any exist
                strerror = ex.Message;
                throw;
            }
            finally
            {
                if (datastore != null)
                {
                    datastore.Close();
                    datastore = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return blnretres;
        }
        /// <summary>
        /// This all request for sender will return back everything for the logged in user
        /// </summary>
        /// <param name="RMSFolderPath">The folder path of the whole rms request</param>
        /// <param name="strerror">The string error</param>
        /// <param name="requestxml">The request xml</param>
        /// <returns>Returns a boolean value</returns>
        public static bool fnAllRequestforSender(string RMSFolderPath, out string strerror, out string requestxml)
        {
            // Gathers every request from every .rms file directly in RMSFolderPath, with no filter
            // on sender or status, each rewrapped in a request element and concatenated. A folder
            // that does not exist returns false with a message, and a folder whose files hold no
            // requests returns false with an empty strerror.
            bool blnret = false;
            requestxml = string.Empty;
            strerror = string.Empty;
            try
            {
                if (Directory.Exists(RMSFolderPath))
                {
                    string[] allFiles = Directory.GetFiles(RMSFolderPath);
                    foreach (string rmsfile in allFiles)
                    {
                        // Files are chosen by the .rms extension, ignoring case. This
                        // Directory.GetFiles overload lists only the top folder, so files in
                        // subfolders are not read.
                        if (rmsfile.EndsWith(".rms", StringComparison.OrdinalIgnoreCase))
                        {
                            string fullpath = Path.Combine(RMSFolderPath, rmsfile);
                            string strxmlfilecontent = File.ReadAllText(fullpath);
                            string strxmlfilecontentdec = string.Empty;
                            // A file that fails to decrypt is logged and skipped, and the loop
                            // goes on. The call can therefore return true with requests from other
                            // files while strerror still reports the failure.
                            if (!SymmIOS.Decrypt(strxmlfilecontent, KSecure.Constants.IOSEXCHANGE, ref strxmlfilecontentdec))
                            {
                                KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");
                                strerror = "Unable to get the status of file";
                            }
                            else
                            {

                               
                                XmlDocument xmldoc = new XmlDocument();
                                if (!string.IsNullOrEmpty(strxmlfilecontent))
                                {
                                    xmldoc.LoadXml(strxmlfilecontentdec);
                                }
                                //Gets the xml
                                XmlNodeList xmlnodelist = xmldoc.SelectNodes("/rms/request");

                                //If the xml has some nodes
                                if (xmlnodelist.Count > 0)
                                {
                                        foreach (XmlNode xmlnode in xmlnodelist)
                                        {
                                            // Each request's children are rewrapped, so three
                                            // requests across two files give three adjacent
                                            // request elements.
                                            requestxml += "<request>" + xmlnode.InnerXml + "</request>";

                                            blnret = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                else
                {
                    strerror = "No request for the logged in user";
                    blnret = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable file or malformed XML, discards everything
                // collected so far and returns false.
                strerror = ex.Message;
                requestxml = string.Empty;
                blnret = false;
            }
            return blnret;
        }

        /// <summary>
        /// This function will change the rms status and if needed also add the reason for the denial
        /// </summary>
        /// <param name="RMSFilePath">This parameter has the rms config path</param>
        /// <param name="gxkid">The gxkid of the user</param>
        /// <param name="status">Status which will replace the previous status</param>
        /// <param name="requestid">The request id</param>
        /// <param name="reasonfordeny">The reason fro the denial</param>
        /// <param name="strerror">The error if any occurs</param>
        public static bool fnChangeRMSStatus(string RMSFilePath, string gxkid, string status, string requestid, string reasonfordeny, out string strerror)
        {
            // Sets status on the request matching requestid and gxkid ignoring case, and refreshes
            // its modified stamp. reasonfordeny is replaced only when a non-empty reason is given,
            // so an empty reason keeps the stored one. Any string is accepted as status, and only
            // Denied changes how the add methods treat the request. The file is saved and passed
            // to KHelper.EncryptFileData only after a successful change.
            bool blnret = false;
            strerror = string.Empty;
            try
            {
                if (File.Exists(RMSFilePath))
                {
                    string strxmlfilecontent = File.ReadAllText(RMSFilePath);
                    string strxmlfilecontentdec = string.Empty;

                    if(!SymmIOS.Decrypt(strxmlfilecontent, KSecure.Constants.IOSEXCHANGE, ref strxmlfilecontentdec))
                    {
                        KHelper.fnCaptureExceptionToLogs("RMSFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the Authorised Data Distribution file", "");
                        strerror = "Unable to change the status of file";
                    }
                    else
                    {

                        
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strxmlfilecontent))
                        {
                            xmldoc.LoadXml(strxmlfilecontentdec);
                        }
                        //Gets the xml
                        XmlNodeList xmlnodelist = xmldoc.SelectNodes("/rms/request");


                        if (xmlnodelist.Count > 0)
                        {
                            bool blnchangedrequeststatus = false;
                            for (int i = 0; i < xmlnodelist.Count; i++)
                            {

                                XmlNode curnode = xmlnodelist.Item(i);
                                XmlNode copycurnode = xmlnodelist.Item(i);
                                // Requests lacking requestid or gxkid are skipped, so this call
                                // can never change them.
                                if (curnode.SelectSingleNode("requestid") != null && curnode.SelectSingleNode("gxkid") != null)
                                {
                                    XmlNode rmsnodeinitial = xmldoc.SelectSingleNode("/rms");
                                    XmlNode rmsnodereplace = xmldoc.SelectSingleNode("/rms");
                                    string requestidstorage = curnode.SelectSingleNode("requestid").InnerText;
                                    string gxkidfromfile = curnode.SelectSingleNode("gxkid").InnerText;
                                    if (string.Compare(requestidstorage, requestid, StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(gxkid, gxkidfromfile, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        blnchangedrequeststatus = true;
                                        // A matched request without a status element is not
                                        // changed: strerror is set and the loop moves on to later
                                        // requests instead of stopping. A later match that does
                                        // have a status can still succeed and set blnret to true,
                                        // and strerror is not cleared then.
                                        XmlNode statusbefore = curnode.SelectSingleNode("status");
                                        XmlNode statusafter = curnode.SelectSingleNode("status");
                                        XmlNode modifiednodebefore = curnode.SelectSingleNode("modified");
                                        XmlNode modifiednodeafter = curnode.SelectSingleNode("modified");
                                        XmlNode reasondenybefore = curnode.SelectSingleNode("reasonfordeny");
                                        XmlNode reasondenyafter = curnode.SelectSingleNode("reasonfordeny");
                                        if (statusbefore != null)
                                        {
                                            statusbefore.InnerText = status;
                                            curnode.ReplaceChild(statusbefore, statusafter);
                                            
                                            if(modifiednodebefore != null)
                                            {
                                                modifiednodebefore.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                                curnode.ReplaceChild(modifiednodebefore, modifiednodeafter);
                                            }

                                            // A non-empty reason throws if the request has no
                                            // reasonfordeny element, and the catch returns false
                                            // before anything is saved.
                                            if (!string.IsNullOrEmpty(reasonfordeny))
                                            {
                                                reasondenybefore.InnerText = reasonfordeny;
                                                curnode.ReplaceChild(reasondenybefore, reasondenyafter);
                                            }
                                            rmsnodereplace.ReplaceChild(curnode, copycurnode);
                                            xmldoc.ReplaceChild(rmsnodereplace, rmsnodeinitial);
                                            blnret = true;
                                            // Save writes the whole edited document as plain XML,
                                            // and KHelper.EncryptFileData then processes the file,
                                            // as in the add method; the break limits the change to
                                            // the first matching request.
                                            xmldoc.Save(RMSFilePath);
                                            KHelper.EncryptFileData(RMSFilePath);
                                            break;


                                        }
                                        else
                                        {
                                            blnret = false;
                                            strerror = "Unable to change the status of the request: " + requestid;
                                        }
                                    }
                                }

                            }

                            // blnchangedrequeststatus records whether any request matched at all,
                            // so this message separates an id with no match from the
                            // status-element case above.
                            if (!blnchangedrequeststatus)
                            {
                                blnret = false;
                                strerror = "Unable to change the status of the request: " + requestid + " as no such request present";
                            }
                        }
                        else
                        {
                            blnret = false;
                            strerror = "Unable to change the status of the request: " + requestid + " as no such request present in the file";
                        }
                    }
                }
                else
                {
                    blnret = false;
                    strerror = "Unable to change the status of the request: " + requestid + " as file is not present";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                blnret = false;
            }
            return blnret;
        }

        /// <summary>
        /// Cloud version of the status change. It loads the row for gxkid and requestid, edits
        /// status, modified and, when given, reasonfordeny, then re-encrypts the request and
        /// updates the row. Unlike the other _Cloud methods, exceptions are not rethrown: they
        /// return false with strerror set. When no row exists, the call returns false with an empty
        /// strerror.
        /// </summary>
        public static bool fnChangeRMSStatus_cloud(MySqlConnection connection, string gxkid, string status, string requestid, string reasonfordeny, out string strerror)
        {
			MySqlDataReader datastore = null;
			MySqlCommand cmd = null;
            strerror = string.Empty;
            string strquery = "";
            string xmlstring = string.Empty;
            bool blnretres = false;
            strerror = string.Empty;
            try
            {
				
                strquery = "SELECT xmldata FROM rms WHERE Lower(gxkid)=Lower(@gxkid) AND Lower(requestid)=Lower(@requestid)";
                cmd = new MySqlCommand(strquery, connection);
				cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid;
				cmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid;
				datastore = cmd.ExecuteReader();

                string decxmldata = string.Empty;
                // If several rows share gxkid and requestid, each iteration overwrites decxmldata,
                // so only the last row read is edited, though the update below rewrites every row
                // with that pair.
                while (datastore.Read())
                {

                    string strxmlrms = datastore["xmldata"].ToString();

                   

                    SymmIOS.Decrypt(strxmlrms, KSecure.Constants.IOSEXCHANGE, ref decxmldata);
                    decxmldata = "<request>" + decxmldata + "</request>";

                }

                if (datastore != null)
                {
                    datastore.Close();
                    datastore = null;
                }

                // With no row found, decxmldata stays empty and nothing is loaded. The /request
                // query then yields no nodes, so the method returns false without running an
                // update.
                XmlDocument xmldoc = new XmlDocument();
                if (!string.IsNullOrEmpty(decxmldata))
                {
                    xmldoc.LoadXml(decxmldata);
                }
                //Gets the xml
                XmlNodeList xmlnodelist = xmldoc.SelectNodes("/request");
                foreach (XmlNode curnode in xmlnodelist)
                {
                    if (xmlnodelist.Count > 0)
                    {
                        //Parameters to assit in updating the xml
                        XmlNode statusbefore = curnode.SelectSingleNode("status");
                        XmlNode statusafter = curnode.SelectSingleNode("status");
                        XmlNode modifiednodebefore = curnode.SelectSingleNode("modified");
                        XmlNode modifiednodeafter = curnode.SelectSingleNode("modified");
                        XmlNode reasondenybefore = curnode.SelectSingleNode("reasonfordeny");
                        XmlNode reasondenyafter = curnode.SelectSingleNode("reasonfordeny");


                        // A stored request without a status element leaves the row unchanged and,
                        // through the break below, returns false with no message.
                        if (statusbefore != null)
                        {
                            statusbefore.InnerText = status;
                            curnode.ReplaceChild(statusbefore, statusafter);

                            if (modifiednodebefore != null)
                            {
                                modifiednodebefore.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                curnode.ReplaceChild(modifiednodebefore, modifiednodeafter);
                            }

                            if (!string.IsNullOrEmpty(reasonfordeny))
                            {
                                reasondenybefore.InnerText = reasonfordeny;
                                curnode.ReplaceChild(reasondenybefore, reasondenyafter);
                            }
                            // As in the cloud add, InnerXml strips the wrapping request element so
                            // the stored fragment keeps its root-less form.
                            string strupdatedxml = curnode.InnerXml;

                            string enxml = SymmIOS.Encrypt(strupdatedxml, KSecure.Constants.IOSEXCHANGE);

                            // Columns are lowered in SQL and parameters are lowered in C#, so both
                            // sides compare in lower case; zero rows affected returns false.
                            strquery = "UPDATE rms SET xmldata=@xmldata, modification_date=@modified WHERE Lower(gxkid)=@gxkid AND Lower(requestid)=@requestid";
                            cmd = new MySqlCommand(strquery, connection);
                            cmd.Parameters.Add("@xmldata", MySqlDbType.VarChar).Value = enxml;
                            cmd.Parameters.Add("@modified", MySqlDbType.VarChar).Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            cmd.Parameters.Add("@gxkid", MySqlDbType.VarChar).Value = gxkid.ToLower();
                            cmd.Parameters.Add("@requestid", MySqlDbType.VarChar).Value = requestid.ToLower();
							int nRowsAffected = cmd.ExecuteNonQuery();
                            if (nRowsAffected >= 1)
                            {
                                blnretres = true;
                            }
                            else
                            {
                                blnretres = false;
                            }
                        }
                        break;
                    }

                  
                }
                
            }
            catch (Exception ex)
            {
                blnretres = false;
                //Capture the error if any exist
                strerror = ex.Message;
            }
            finally
            {
                if (datastore != null)
                {
                    datastore.Close();
                    datastore = null;
                }
                if (connection != null)
                {
                    // The supplied connection is closed on every exit here as well, so it must be
                    // reopened before it is used again.
                    connection.Close();
                }
            }
            return blnretres;
        }
    }
}
