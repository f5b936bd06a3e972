/*
 * Reads a secured file's header and payload straight from a remote URL with HTTP Range requests,
 * one request per field, through a single RestClient and RestRequest reused by every read. The
 * constructor attaches a bearer header and reads a 4-byte integer at bytes 5-8. fnLoadGxkFromUrl
 * uses that integer as the byte length of a version string starting at byte 9. For accepted
 * versions it reads a length-prefixed recipient XML block whose length sits at bytes 12-15, then a
 * length-prefixed document XML block after it. Parsed users, owner, sync flag, signature and
 * prompt stay in fields until fnCopyToGxkFile transfers them onto a GALVOLINFile, so the load must
 * run first. Failures are logged and reported through Error and Loaded, or through a false return,
 * rather than thrown.
 */
using System;
using System.Collections;
using System.Xml;

using GALVOLIN;
using KSecure;
using Quatefen.SharePoint.Common;

using RestSharp;
using Constants = GALVOLIN.Constants;

namespace Quatefen.SharePoint.Models
{
    /// <summary>
    /// This is our own secured file extention which is specific for online documents
    /// </summary>
    public class GxkFileExtension
    {
        private string strSignature = "";
        private string strSecondaryPasswordPrompt = "";
        private bool bLoaded;
        /// <summary>
        /// Filled from the securedby element during a load; the Owner setter writes it only while
        /// it is empty.
        /// </summary>
        private string strOwner;
        private bool bSecuredForSync;
        /// <summary>
        /// Null until fnLoadSecuredUsers finds an email element; each parse resets it to null
        /// first.
        /// </summary>
        private ArrayList arrUsers;
        /// <summary>
        /// Created on the first successful load; each successful load appends one document, so
        /// repeated loads accumulate.
        /// </summary>
        private ArrayList arrDocuments;

        private readonly string strUrl;
        private readonly string strAuthorisationToken;
        private readonly string strSiteTitle;
        /// <summary>
        /// Integer from bytes 5-8, used as the byte length of the version string and by
        /// fnIsSecured; stays 0 if fnGetVersion fails.
        /// </summary>
        private int nVersion;
        private string strGxkVersion;

        /// <summary>
        /// Shared by all range reads: each read replaces the Range header and then executes, so
        /// overlapping calls on one instance would mix their ranges.
        /// </summary>
        private RestClient client;
        private RestRequest request;
        /// <summary>
        /// Holds only the latest response; every read overwrites it.
        /// </summary>
        private IRestResponse response;

        #region Properties

        public bool Loaded
        {
            get { return bLoaded; }
            set { bLoaded = value; }
        }

        public string Owner
        {
            get { return strOwner; }
            // First non-empty write wins: after Owner = "a", a later Owner = "b" leaves "a". A
            // load also sets the field directly, which bypasses this rule.
            set
            {
                if (string.IsNullOrEmpty(strOwner))
                {
                    strOwner = value;
                }
            }
        }

        public bool SecuredForSync
        {
            get { return bSecuredForSync; }
            set { bSecuredForSync = value; }
        }

        public string Signature
        {
            get { return strSignature; }
            set { strSignature = value; }
        }

        public string SecondaryPasswordPrompt
        {
            get { return strSecondaryPasswordPrompt; }
            set { strSecondaryPasswordPrompt = value; }
        }

        /// <summary>
        /// Last failure message; set by the constructor, the version read, a load or the XML parse,
        /// and not cleared by a later success.
        /// </summary>
        public string Error { get; private set; }

        
        public ArrayList Users
        {
            get { return arrUsers; }
            private set { arrUsers = value; }
        }

        public ArrayList Documents
        {
            get { return arrDocuments; }
            private set { arrDocuments = value; }
        }

        #endregion

        public GxkFileExtension(string strUrl, string strAuthorisationToken, string strSiteTitle)
        {
            // Validation throws inside this try, so an empty URL or token never reaches the
            // caller: it is logged, copied into Error and Loaded becomes false.
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Inside GxkFileExtension constructor.");

                this.strSiteTitle = strSiteTitle;

                this.strUrl = string.IsNullOrEmpty(strUrl) == false ? strUrl : throw new Exception("URL cannot be empty");
                this.strAuthorisationToken = string.IsNullOrEmpty(strAuthorisationToken) == false ? strUrl : throw new Exception("Authorisation token cannot be Empty");
                strSignature = string.Empty;
                strSecondaryPasswordPrompt = string.Empty;
                strOwner = string.Empty;
                strGxkVersion = string.Empty;
                Error = string.Empty;
                // Loaded starts true before any network call, so only a later failure here or in
                // fnGetVersion turns it false.
                bLoaded = true;

                client = new RestClient(strUrl) { Timeout = -1 };
                request = new RestRequest(Method.GET);

                // The bearer header is added once and carried by every later range request on this
                // shared request.
                request.AddHeader("Authorization", "Bearer " + strAuthorisationToken);

                // Reads the header integer now, so fnIsSecured and fnLoadGxkFromUrl use nVersion
                // without another request.
                fnGetVersion();
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                Error = ex.Message;
                bLoaded = false;
            }
        }

        public bool fnIsSecured()
        {
            // True only for values 1 through 19; 0, which is also the value after a failed version
            // read, and anything 20 or higher count as not secured.
            return nVersion < 20 && nVersion > 0;
        }

        /// <summary>
        /// Loads Quatefen secured document by hitting the url of the blob 
        /// </summary>
        /// <returns></returns>
        public bool fnLoadGxkFromUrl()
        {
            try
            {
                LogHelper.fnLogInfo(strSiteTitle, "Trying to Load GXK From Url.");

                bool bReturn = true;

                // get file version from the file header
                strGxkVersion = fnGetGxkVersion(nVersion);

                // When the version equals GXK_VERSION no bytes beyond the header are read, and the
                // method returns true with no users or documents.
                if (strGxkVersion.Equals(Constants.GXK_VERSION) == false)
                {
                    // if the version is right
                    if (strGxkVersion.Equals(Constants.GXK_VERSION2) || strGxkVersion.Equals(Constants.GXK_VERSION2_1) || strGxkVersion.Equals(Constants.GXK_VERSION2_2) || strGxkVersion.Equals(Constants.GXK_VERSION2_3) || strGxkVersion.Equals(Constants.GXK_VERSION2_4) || strGxkVersion.Equals(Constants.GXK_VERSION2_5))
                    {
                        // Step 1 -
                        // Load the security xml  - which is of the format
                        // <sec><u><email><id>EmailID</id><data>encrypted key</data></email>...</u><securedby>emailId</securedby><securedforsync>true|false</securedforsync></sec>
                        // get 4 bytes - which gives the information on the length of the security xml child elements

                        request.AddOrUpdateParameter("Range", "bytes=12-15", ParameterType.HttpHeader);
                        response = client.Execute(request);

                        // Four raw bytes at offsets 12-15 give the recipient XML length;
                        // BitConverter reads them in the machine's byte order.
                        int nLengthOfSecuredUsers = BitConverter.ToInt32(response.RawBytes, 0);

                        // Rejects a zero or negative length and any end offset past int.MaxValue;
                        // long arithmetic keeps the sum itself from wrapping. Example: a length of
                        // 100 passes and gives nEndByteSecurity 115.
                        if (nLengthOfSecuredUsers <= 0 || 16L + nLengthOfSecuredUsers + 5 > int.MaxValue)
                        {
                            Error = strUrl + " is not a valid Quatefen secured file";
                            return false;
                        }

                        // HTTP ranges are inclusive, so a block of n bytes that starts at byte 16
                        // ends at 16 + n - 1.
                        int nEndByteSecurity = 16 + nLengthOfSecuredUsers - 1;
                        // get bytes from 16th byte to the length read above - which gives the secured users xml child nodes         
                        request.AddOrUpdateParameter("Range", "bytes=16-" + nEndByteSecurity.ToString(), ParameterType.HttpHeader);
                        response = client.Execute(request);


                        string strSecuredUsersXml = System.Text.Encoding.UTF8.GetString(response.RawBytes);
                        // When the recipient XML fails to parse, no document is read and the
                        // method returns false; the parse message is left in Error.
                        if (fnLoadSecuredUsers(strSecuredUsersXml))
                        {
                            // Step 2 -
                            // load document
                            request.AddOrUpdateParameter("Range", "bytes=" + (nEndByteSecurity + 1) + "-" + (nEndByteSecurity + 5), ParameterType.HttpHeader);
                            // The document length prefix follows the recipient block; with
                            // nEndByteSecurity 115 this requests bytes 116-120, and only the first
                            // four are read.
                            response = client.Execute(request);
                            int nLengthOfDocument = BitConverter.ToInt32(response.RawBytes, 0);

                            // Same guard as for the recipient block: a non-positive length or an
                            // end offset beyond int.MaxValue marks the file invalid.
                            if (nLengthOfDocument <= 0 || (long)nEndByteSecurity + 5 + nLengthOfDocument - 1 > int.MaxValue)
                            {
                                Error = strUrl + " is not a valid Quatefen secured file";
                                return false;
                            }
                           
                            // The document body starts at nEndByteSecurity + 5; continuing the
                            // example with a length of 200, it spans bytes 120-319.
                            request.AddOrUpdateParameter("Range", "bytes=" + (nEndByteSecurity + 5) + "-" + (nEndByteSecurity + 5 + nLengthOfDocument - 1), ParameterType.HttpHeader);
                            response = client.Execute(request);

                            string strSecuredDocumentXml = System.Text.Encoding.UTF8.GetString(response.RawBytes);

                            SecuredDocument objDocument = new SecuredDocument();
                            // Parsing of the document XML is left to SecuredDocument; the result
                            // is appended, so loading twice adds the same document twice.
                            objDocument.fnLoadFromXML(strSecuredDocumentXml);

                            if (arrDocuments == null)
                            {
                                arrDocuments = new ArrayList();
                            }

                            arrDocuments.Add(objDocument);
                        }
                        else
                        {
                            bReturn = false;
                        }
                    }
                    else // see if it is an error in the file or if its not a valid gxk file
                    {
                        // for an error occuring in the file version number should be like 2.2a,2.2b etc...
                        string[] arrTempArray = strGxkVersion.Split(new char[] { '.' });
                        // Only reached for a version matching none of the constants. For example,
                        // "3.0" gives the newer-version message, and "2.5a" fails to parse its
                        // minor part and reports an invalid file. A major and minor of 2 or less
                        // set no error, and the method still returns true with nothing loaded.
                        if (arrTempArray.Length > 0)
                        {
                            int nMajorVersion;
                            if (Int32.TryParse(arrTempArray[0], out nMajorVersion))
                            {
                                if (nMajorVersion > 2)
                                {
                                    Error = "application only supports GXK version 1.0, 2.0, 2.1 and 2.2, check for updates to support version " + strGxkVersion;
                                    bReturn = false;
                                }
                                else
                                {
                                    int nMinorVersion;
                                    if (arrTempArray.Length > 1 && Int32.TryParse(arrTempArray[1], out nMinorVersion))
                                    {
                                        if (nMinorVersion > 2)
                                        {
                                            Error = "application only supports GXK version 1.0, 2.0, 2.1, 2.2, check for updates to support version " + strGxkVersion;
                                            bReturn = false;
                                        }
                                    }
                                    else
                                    {
                                        Error = strUrl + " is not a valid Quatefen secured file";
                                        bReturn = false;
                                    }
                                }
                            }
                            else
                            {
                                Error = strUrl + " doesn't represent a valid Quatefen secured file";
                                bReturn = false;
                            }
                        }
                    }
                }
                
                return bReturn;
            }
            catch(Exception ex)
            {
                // Any exception ends the load with false and its message in Error. Examples are a
                // failed request, or a response shorter than four bytes that makes BitConverter
                // throw.
                LogHelper.fnLogException(strSiteTitle, ex);
                Error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Value in the Gxk file extension will override the gxk file which is passed
        /// </summary>
        /// <param name="gxkFile"></param>
        public void fnCopyToGxkFile(ref GALVOLINFile gxkFile)
        {
            // A null target is ignored. Users and the scalar fields replace the target's values,
            // while documents are added one by one through fnAddDocument. An exception is logged
            // and not rethrown, so the target may be left partly updated.
            try
            {
                if (gxkFile != null)
                {
                    LogHelper.fnLogInfo(strSiteTitle, "Copying Extension values to original GxkFile object.");

                    gxkFile.Users = arrUsers;

                    if (arrDocuments != null)
                    {
                        foreach (SecuredDocument objSecuredDocument in arrDocuments)
                        {
                            gxkFile.fnAddDocument(objSecuredDocument);
                        }
                    }

                    gxkFile.Owner = strOwner;
                    gxkFile.SecondaryPasswordPrompt = strSecondaryPasswordPrompt;
                    gxkFile.Signature = strSignature;
                    gxkFile.SecuredForSync = bSecuredForSync;
                }
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
            }
        }

        /// <summary>
        /// This method gets the version number from the Quatefen file as byte buffer, the method also assigns the integer value of the version - if an error 
        /// resets the value of error and bLoaded status, no message box is shown from this function any message box should be handled by the caller
        /// </summary>
        private void fnGetVersion()
        {
            try
            {
                // Bytes 5-8 are the four bytes of the integer. On failure nVersion keeps its
                // previous value (0 after construction) and Loaded becomes false.
                request.AddOrUpdateParameter("Range", "bytes=5-8", ParameterType.HttpHeader);
                response = client.Execute(request);

                this.nVersion = BitConverter.ToInt32(response.RawBytes, 0);
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);
                Error = ex.Message;
                bLoaded = false;
            }
        }

        /// <summary>
        /// returns the Gxk version as a string 
        /// </summary>
        /// <returns></returns>
        private string fnGetGxkVersion(int nVersion)
        {
            try
            {
                // Rejects non-positive lengths and any length whose end offset 9 + nVersion - 1
                // would overflow, returning empty without a request. Example: nVersion 3 requests
                // bytes 9-11.
                if (nVersion <= 0 || nVersion > int.MaxValue - 8)
                {
                    return string.Empty;
                }

                request.AddOrUpdateParameter("Range", "bytes=9-" + (9 + nVersion - 1).ToString(), ParameterType.HttpHeader);
                response = client.Execute(request);

                return System.Text.Encoding.UTF8.GetString(response.RawBytes);
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(strSiteTitle, ex);                
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads Array list of users fraom the xml which contains the user details which are secured 
        /// </summary>
        /// <param name="strSecurityXML"></param>
        /// <returns></returns>
        private bool fnLoadSecuredUsers(string strSecurityXML)
        {
            bool blnRetVal = true;
            XmlDocument objSecXmlDoc = null;
            // Cleared first so a re-parse cannot keep users from an earlier call; it stays null
            // when no email element exists.
            arrUsers = null;

            try
            {
                objSecXmlDoc = new XmlDocument();
                objSecXmlDoc.LoadXml(strSecurityXML);

                //Loop All email elements in sec
                XmlNodeList objNodeList = objSecXmlDoc.SelectNodes("//email");
                // The //email path matches email elements at any depth, not only those under u.
                if (objNodeList != null)
                {
                    XmlNode objNode = null;

                    for (int i = 0; i < objNodeList.Count; i++)
                    {
                        objNode = objNodeList[i];

                        if (objNode != null)
                        {

                            QuatefenUser objQuatefenUser = new QuatefenUser();
                            XmlNode objTempNode = null;

                            // Each child is matched by name: id fills EmailId and data fills
                            // SecuredDataNode. A missing child leaves that property at its
                            // default, and a repeated child overwrites the earlier value.
                            for (int j = 0; j < objNode.ChildNodes.Count; j++)
                            {
                                objTempNode = objNode.ChildNodes[j];

                                if (objTempNode != null)
                                {

                                    if (objTempNode.Name == "id")
                                    {
                                        objQuatefenUser.EmailId = objTempNode.InnerText;
                                    }

                                    if (objTempNode.Name == "data")
                                    {
                                        objQuatefenUser.SecuredDataNode = objTempNode.InnerText;
                                    }
                                }
                            }

                            if (arrUsers == null)
                            {
                                arrUsers = new ArrayList();
                            }

                            // Every email element adds a user, even one with neither id nor data.
                            arrUsers.Add(objQuatefenUser);
                        }
                    }
                }

                //Get the userid of who encrypted this file
                XmlNode objEncryptUserNode = objSecXmlDoc.SelectSingleNode("//securedby");
                if (objEncryptUserNode != null)
                {
                    // Writes the field directly, so the first-write-only rule of the Owner setter
                    // does not apply here.
                    strOwner = objEncryptUserNode.InnerText;
                }

                //get the value whether the document is secured for syncing
                XmlNode objSecuredForSyncNode = objSecXmlDoc.SelectSingleNode("//securedforsync");
                if (objSecuredForSyncNode != null)
                {
                    string strValue = objSecuredForSyncNode.InnerText;
                    // Convert.ToBoolean accepts only true or false text, in any case; any other
                    // value throws, and the parse reports failure with the users already filled.
                    this.SecuredForSync = Convert.ToBoolean(strValue);
                }

                // The signature and spp elements are optional; when one is absent, the value from
                // construction or an earlier load stays.
                XmlNode objSignatureNode = objSecXmlDoc.SelectSingleNode("//signature");
                if (objSignatureNode != null)
                {
                    this.strSignature = objSignatureNode.InnerText;
                }

                XmlNode objSecondaryPasswordPromptNode = objSecXmlDoc.SelectSingleNode("//spp");
                if (objSecondaryPasswordPromptNode != null)
                {
                    this.strSecondaryPasswordPrompt = objSecondaryPasswordPromptNode.InnerText;
                }
            }
            catch (Exception ex)
            {
                // Fields filled before the exception keep their values; only the false return and
                // Error report the failure.
                blnRetVal = false;
                Error = ex.Message;
            }
            finally
            {
                objSecXmlDoc = null;
            }

            return blnRetVal;
        }
    }
}
