/*
 * Keeps the signing workflow's document metadata in two stores. The metadata is XML with a
 * securedocument root and one metadata element per document. One store is an encrypted file per
 * owner under <folder>/<login>/Created/metadata.xml; the other is an encrypted blob per user in
 * the securesign MySQL table. Entries are found by docreference and usually lid, edited as
 * XmlDocument nodes, re-encrypted with SymmIOS and the IOSEXCHANGE constant, and written back.
 * put_document and the hybrid and owner-service methods mark the signer in each signatory's row
 * inside one transaction, update the owner, and pass Sequential entries to the next signatory.
 * Several methods close the connection they receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KSecure;
using System.Xml;

using System.Web.Script.Serialization;
using System.Web;
using System.IO;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using System.Data;
using System.Data.SqlClient;
using KHelperFunctions;
using System.Reflection;
using System.Security;
using System.Globalization;
using System.IO.Compression;

namespace KHelperFunctions
{
    /// <summary>
    /// Holds only static helpers, apart from the empty instance method NotifySignatory, and has no
    /// fields. All shared state lives in the metadata files, the securesign and user_notification
    /// tables and the securesign_transactions log. Some methods close the connection passed in, in
    /// their finally block. After calling one of those, a caller must open a new connection before
    /// the next call.
    /// </summary>
    public class SecureSignFunctions
    {

        /// <summary>
        ///     Returns the list of all documents with all the metadata
        /// </summary>
        public static string fnListAllDocumentsCreated(string strIndividualFolderPath, string strLoginID, out string strError)
        {
            // strError is an out parameter, so it is set before anything can throw. It stays empty
            // when the file was found and decrypted, which is how callers tell success from an
            // empty result.
            strError = string.Empty;
            // Holds the decrypted XML. It comes back empty both when the file is missing and when
            // decryption fails, so an empty return alone does not say which case happened.
            string strMetaDataInXML = string.Empty;
            
            try
            {
                
                // This is the owner's file layout, shared by the other file-based methods:
                // <strIndividualFolderPath>/<strLoginID>/Created/metadata.xml. strLoginID is used
                // with the casing given, while fnSaveDocumentMetaData lowercases it before
                // building this path. On a case-sensitive file system callers must therefore pass
                // the id in the casing the file was saved under.
                string strsecureSignMetaDataFilePath = Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");
                // A missing file does not throw: the else branch only fills strError, and the
                // method returns an empty string.
                if (File.Exists(strsecureSignMetaDataFilePath))
                {
                    // Spins with no pause until CheckIfFileIsBeingUsed can open the file
                    // exclusively, then reads it once. It leaves through the break below whether
                    // or not decryption worked. If the file stays locked, or opening it keeps
                    // throwing for any other reason, the call does not return.
                    while (true)
                    {
                        // The empty branch means the loop simply tries again at once.
                        if (CheckIfFileIsBeingUsed(strsecureSignMetaDataFilePath))
                        {

                        }
                        else
                        {
                            // The file holds the encrypted form of the XML as text. ReadAllText
                            // detects a byte-order mark and otherwise reads it as UTF-8.
                            string strsecuresignmetadata = File.ReadAllText(strsecureSignMetaDataFilePath);
                            // SymmIOS.Decrypt reports success through its bool result and writes
                            // the plain XML through the ref argument. A false result fills
                            // strError, and the method still returns whatever that argument holds.
                            if (!SymmIOS.Decrypt(strsecuresignmetadata, Constants.IOSEXCHANGE, ref strMetaDataInXML))
                            {
                                strError = "Unable to decrypt the file: " + strsecureSignMetaDataFilePath;
                            }
                            // Leaves the retry loop after the single read, on both the success
                            // path and the decryption-failure path.
                            break;

                        }
                    }

                }
                else
                {
                    strError = "Can not list the documents , file: " + strsecureSignMetaDataFilePath + " does not exists";
                }

            }
            catch (Exception ex)
            {
                // Any I/O or decryption exception is logged under this class and method name, then
                // rethrown unchanged. Callers still see the original exception, and strError stays
                // empty in that case.
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            // On success the text has a securedocument root with one metadata child per document;
            // fnGetListofSecureDocumentsfromXML turns text of this shape into objects.
            return strMetaDataInXML;
        }


        /// <summary>
        /// Answers whether the login has a securesign row at all. It opens its own connection from
        /// the configured connection string, so unlike most methods here it needs none from the
        /// caller, and it closes that connection in finally. The row's metadata is neither read nor
        /// decrypted, so a row whose document list is empty still gives true.
        /// </summary>
        public static bool fnIsAnyDocumentPresentForSign(string strLoginID)
        {
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;           
            string commandText = "";            
            MySqlConnection connection = null;
            string file = string.Empty;
            bool docAvailable = false;

            try
            {
                // The local was set to null just above, so this branch always runs and a new
                // connection is always opened. If Open throws, the exception ends up in the catch
                // below and is rethrown.
                if (connection == null)
                {
                    // The connection string is looked up by name through ConfigReader. A missing
                    // or bad entry surfaces as an exception, here or at Open, that is logged and
                    // rethrown.
                    string connstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb");
                    connection = new MySqlConnection(connstring);
                    connection.Open();
                }
                // Lower() on both sides makes the email match ignore case. Every securesign query
                // in this class uses the same lookup.
                commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";

                // If the connection is not open, the query is skipped and the method returns
                // false.
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    command = new MySqlCommand(commandText, connection);
                    // The login id is passed as a parameter, not spliced into the SQL text.
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                    mysqlDataReader = command.ExecuteReader();                    
                    string finalSecureSignMetaData = string.Empty;
                                       
                    // One successful Read means at least one matching row; further rows are not
                    // read.
                    if (mysqlDataReader.Read())
                    {                       
                            docAvailable = true;                      
                    }

                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }

            finally
            {
                // The finally block closes the reader first, then the connection this method
                // opened, on both the normal path and the exception path.
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            // True only when a row for the login id was found.
            return docAvailable;
        }


        /// <summary>
        /// Turns decrypted securedocument XML into SecureSignDocument objects, filtered by type.
        /// Type 1 keeps entries whose lid equals strLoginID, type 2 keeps entries strLoginID has
        /// not signed, and type 3 keeps entries strLoginID has signed. Any other type returns an
        /// empty list. With a non-empty referenceNo only the entry with that docreference is
        /// wanted, and the scan stops once it is added.
        /// </summary>
        public static List<SecureSignDocument> fnGetListofSecureDocumentsfromXML(string securesigndocumentData,string strLoginID,string referenceNo, int type)
        {
            List<SecureSignDocument> docsToSign = new List<SecureSignDocument>();
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed XML makes LoadXml throw an XmlException, which is logged and rethrown
                // rather than giving an empty list.
                doc.LoadXml(securesigndocumentData);
                // The absolute path requires the root element to be named securedocument; any
                // other root gives zero nodes and an empty list.
                XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                if (metadatalist.Count > 0)
                {
                    for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                    {
                        XmlNode metadataInf = metadatalist.Item(mdindex);
                        // lid is compared only for type 1, but it must be present for every type.
                        // Entries without lid never appear in any result.
                        if (metadataInf.SelectSingleNode("lid") != null)
                        {
                            bool addMetadata = false;
                            string lid = metadataInf.SelectSingleNode("lid").InnerText;
                            // The owner match ignores case, so a lid that differs from strLoginID
                            // only in letter case still counts.
                            if (type == 1 && string.Compare(lid, strLoginID, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                addMetadata = true;
                            }
                            // Types 2 and 3 take every entry at this point. Whether the entry is
                            // kept depends on hasSigned, which is worked out from the signatory
                            // list below.
                            if (type == 2 || type == 3)
                            {
                                addMetadata = true;
                            }

                            // Entries that fail the type filter build nothing and cannot be added.
                            if (addMetadata)
                            {
                                SecureSignDocument tosigndocument = new SecureSignDocument();

                                string docName = string.Empty;
                                // The XmlNode indexer returns the first child element with that
                                // name, or null. Each missing optional element leaves its local
                                // empty. The IsNullOrEmpty checks below then skip assigning it, so
                                // the property keeps whatever default SecureSignDocument gives it.
                                if (metadataInf["docname"] != null)
                                {
                                    docName = metadataInf["docname"].InnerText;
                                }

                                string docextensionvalue = string.Empty;
                                if (metadataInf["docext"] != null)
                                {
                                    docextensionvalue = metadataInf["docext"].InnerText;
                                }

                                string docreferencevalue = string.Empty;
                                if (metadataInf["docreference"] != null)
                                {
                                    docreferencevalue = metadataInf["docreference"].InnerText;
                                }

                                string docsubjectvalue = string.Empty;
                                if (metadataInf["docsubject"] != null)
                                {
                                    docsubjectvalue = metadataInf["docsubject"].InnerText;
                                }

                                string docfilenamevalue = string.Empty;
                                if (metadataInf["docfilename"] != null)
                                {
                                    docfilenamevalue = metadataInf["docfilename"].InnerText;
                                }

                                string docpathvalue = string.Empty;
                                if (metadataInf["docpath"] != null)
                                    docpathvalue = metadataInf["docpath"].InnerText;


                                string signtypevalue = string.Empty;
                                if (metadataInf["signtype"] != null)
                                    signtypevalue = metadataInf["signtype"].InnerText;

                                string docstatusvalue = string.Empty;
                                if (metadataInf["docstatus"] != null)
                                    docstatusvalue = metadataInf["docstatus"].InnerText;

                                string docownervalue = string.Empty;
                                if (metadataInf["docowner"] != null)
                                    docownervalue = metadataInf["docowner"].InnerText;

                                string docexpiryvalue = string.Empty;
                                if (metadataInf["docexpiry"] != null)
                                    docexpiryvalue = metadataInf["docexpiry"].InnerText;

                                string docexpiryfromdatevalue = string.Empty;
                                if (metadataInf["docexpiryfromdate"] != null)
                                    docexpiryfromdatevalue = metadataInf["docexpiryfromdate"].InnerText;

                                string allowexpiryvalue = string.Empty;
                                if (metadataInf["allowexpiry"] != null)
                                    allowexpiryvalue = metadataInf["allowexpiry"].InnerText;

                                string creationdatevalue = string.Empty;
                                if (metadataInf["creationdate"] != null)
                                    creationdatevalue = metadataInf["creationdate"].InnerText;

                                string ownermanagerurlvalue = string.Empty;
                                if (metadataInf["ownermanagerurl"] != null)
                                {
                                    ownermanagerurlvalue = metadataInf["ownermanagerurl"].InnerText;
                                }

                                // An entry that passes the filter must contain a signatories
                                // element. Without one, singatoriesNode stays null and the
                                // SelectNodes call just below throws, which aborts the whole list
                                // through the catch.
                                XmlNode singatoriesNode = null;
                                if (metadataInf.SelectSingleNode("signatories") != null)
                                    singatoriesNode = metadataInf.SelectSingleNode("signatories");


                                XmlNodeList signatoryLinkNodeList = null;
                                if (singatoriesNode.SelectNodes("signatoryinfo") != null)
                                    signatoryLinkNodeList = singatoriesNode.SelectNodes("signatoryinfo");


                                // Stamp data is optional at two levels, DocumentStampInfo and its
                                // SigningInfo child. If either is missing, stampInfoLinkNodeList
                                // stays null and the stamp loop below is skipped.
                                XmlNode documentStampInfoInfo = null;
                                if (metadataInf.SelectSingleNode("DocumentStampInfo") != null)
                                    documentStampInfoInfo = metadataInf.SelectSingleNode("DocumentStampInfo");

                                XmlNode signingInfo = null;
                                XmlNodeList stampInfoLinkNodeList = null;
                                if (documentStampInfoInfo != null)
                                {
                                    if (documentStampInfoInfo.SelectSingleNode("SigningInfo") != null)
                                        signingInfo = documentStampInfoInfo.SelectSingleNode("SigningInfo");

                                    if (signingInfo != null)
                                    {
                                        if (signingInfo.SelectNodes("StampInfo") != null)
                                            stampInfoLinkNodeList = signingInfo.SelectNodes("StampInfo");
                                    }
                                }

                                // Only non-empty text is copied, so an element that is present but
                                // blank behaves like a missing one.
                                if (!string.IsNullOrEmpty(ownermanagerurlvalue))
                                {
                                    tosigndocument.ownermanagerurl = ownermanagerurlvalue;
                                }
                                if (!string.IsNullOrEmpty(docName))
                                {
                                    tosigndocument.document_message = docName;
                                }
                                if (!string.IsNullOrEmpty(docreferencevalue))
                                {
                                    tosigndocument.document_Reference = docreferencevalue;
                                }
                                if (!string.IsNullOrEmpty(docsubjectvalue))
                                {
                                    tosigndocument.document_subject = docsubjectvalue;
                                }
                                if (!string.IsNullOrEmpty(docfilenamevalue))
                                {
                                    tosigndocument.document_file_name = docfilenamevalue;
                                }
                                if (!string.IsNullOrEmpty(docextensionvalue))
                                {
                                    tosigndocument.document_file_extension = docextensionvalue;
                                }
                                if (!string.IsNullOrEmpty(docpathvalue))
                                {
                                    tosigndocument.document_path = docpathvalue;
                                }
                                if (!string.IsNullOrEmpty(signtypevalue))
                                {
                                    tosigndocument.sign_method = signtypevalue;
                                }
                                if (!string.IsNullOrEmpty(docstatusvalue))
                                {
                                    tosigndocument.document_status = docstatusvalue;
                                }
                                if (!string.IsNullOrEmpty(docownervalue))
                                {
                                    tosigndocument.document_owner = docownervalue;
                                }
                                if (!string.IsNullOrEmpty(docexpiryvalue))
                                {
                                    // Dates are parsed with the invariant culture, so text in the
                                    // yyyy-MM-dd HH:mm:ss form this class writes reads the same on
                                    // any server. Text that cannot be parsed throws
                                    // FormatException, and the whole call fails.
                                    tosigndocument.expiry_date = Convert.ToDateTime(docexpiryvalue, CultureInfo.InvariantCulture);
                                }

                                if (!string.IsNullOrEmpty(docexpiryfromdatevalue))
                                {
                                    tosigndocument.from_expiry_date = Convert.ToDateTime(docexpiryfromdatevalue, CultureInfo.InvariantCulture);
                                }

                                if (!string.IsNullOrEmpty(creationdatevalue))
                                {
                                    tosigndocument.CreationDate = Convert.ToDateTime(creationdatevalue, CultureInfo.InvariantCulture);
                                }
                                // allow_Expiry is kept as raw text; it is not converted to a bool.
                                if (!string.IsNullOrEmpty(allowexpiryvalue))
                                {
                                    tosigndocument.allow_Expiry = allowexpiryvalue;
                                }

                                // Becomes true only when a signatoryinfo whose signatoryname
                                // equals strLoginID (ignoring case) has hassigned equal to Yes.
                                // Types 2 and 3 filter on this flag.
                                bool hasSigned = false;
                                // The signatory and stamp lists are built only when the entry has
                                // at least one signatoryinfo. With none, lstSignatoryInfo and
                                // lstStampInfo are not assigned here.
                                if (signatoryLinkNodeList.Count > 0)
                                {
                                    tosigndocument.lstSignatoryInfo = new List<SignatoryInfo>();
                                    for (int siglen = 0; siglen < signatoryLinkNodeList.Count; siglen++)
                                    {
                                        XmlNode nodevalue = signatoryLinkNodeList.Item(siglen);
                                        string signatorynamevalue = string.Empty;
                                        string signatorydisplaynamevalue = string.Empty;
                                        string signstatusvalue = string.Empty;
                                        // These defaults make missing elements harmless for the
                                        // conversions below: hasdeclined reads as false and the
                                        // reminder count as 0. signatoryorder has no numeric
                                        // default, so it must be present.
                                        string hasdeclinedvalue = "false";
                                        string declinedreasonvalue = string.Empty;
                                        string signdatetime = string.Empty;
                                        string notificationremindercountvalue = "0";
                                        string signatoryordervalue = string.Empty;

                                        if (nodevalue != null)
                                        {
                                            if (nodevalue["signatoryname"] != null)
                                            {
                                                signatorynamevalue = nodevalue["signatoryname"].InnerText;
                                            }

                                            if (nodevalue["signatorydisplayname"] != null)
                                            {
                                                signatorydisplaynamevalue = nodevalue["signatorydisplayname"].InnerText;
                                            }
                                            if (nodevalue["hassigned"] != null)
                                            {
                                                signstatusvalue = nodevalue["hassigned"].InnerText;
                                            }

                                            // hasSigned looks only at the login's own signatory
                                            // entry; other signatories' Yes values do not affect
                                            // it.
                                            if (signstatusvalue.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (signatorynamevalue.Equals(strLoginID, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    hasSigned = true;
                                                }
                                            }
                                            if (nodevalue["hasdeclined"] != null)
                                            {
                                                hasdeclinedvalue = nodevalue["hasdeclined"].InnerText;
                                            }

                                            if (nodevalue["declinedreason"] != null)
                                            {
                                                declinedreasonvalue = nodevalue["declinedreason"].InnerText;
                                            }

                                            if (nodevalue["signdatetime"] != null)
                                            {
                                                string strsigndatetime = nodevalue["signdatetime"].InnerText;
                                                if (!string.IsNullOrWhiteSpace(strsigndatetime))
                                                {
                                                    // The stored text is parsed with the invariant
                                                    // culture but turned back into a string with the
                                                    // current thread culture. The format of SignDateTime
                                                    // therefore depends on the server's culture
                                                    // settings.
                                                    signdatetime = Convert.ToDateTime(strsigndatetime, CultureInfo.InvariantCulture).ToString();
                                                }
                                            }
                                            if (nodevalue["notificationremindercount"] != null)
                                            {
                                                notificationremindercountvalue = nodevalue["notificationremindercount"].InnerText;
                                            }
                                            if (nodevalue["signatoryorder"] != null)
                                            {
                                                signatoryordervalue = nodevalue["signatoryorder"].InnerText;
                                            }
                                        }

                                        // Convert.ToInt16 throws FormatException on the empty
                                        // default, so every signatoryinfo needs a numeric
                                        // signatoryorder between -32768 and 32767. HasDeclined is
                                        // true for any text other than false (ignoring case). A
                                        // value of no, or an empty hasdeclined element, both give
                                        // true.
                                        tosigndocument.lstSignatoryInfo.Add(new SignatoryInfo()
                                        {
                                            SignatoryEmail = signatorynamevalue,
                                            SignatoryName = signatorydisplaynamevalue,
                                            SignStatus = signstatusvalue,
                                            SignatoryOrderforNotification = Convert.ToInt16(signatoryordervalue),
                                            HasDeclined = (hasdeclinedvalue.Equals("false", StringComparison.InvariantCultureIgnoreCase) ? false : true),
                                            DeclineReason = declinedreasonvalue,
                                            SignDateTime=signdatetime,
                                            NotificationReminderCount = Convert.ToInt16(notificationremindercountvalue)
                                        });
                                    }

                                    // Each document gets a fresh list; stamp entries are added
                                    // only for non-null nodes.
                                    tosigndocument.lstStampInfo = new List<StampInfo>();
                                    if (stampInfoLinkNodeList != null)
                                    {
                                        // Every StampInfo node is kept whichever signatory it
                                        // belongs to; SignatoryId is copied but not compared with
                                        // strLoginID.
                                        for (int litlen = 0; litlen < stampInfoLinkNodeList.Count; litlen++)
                                        {
                                            XmlNode nodevalue = stampInfoLinkNodeList.Item(litlen);
                                            string signatoryidvalue = string.Empty;
                                            string XAxisvalue = string.Empty;
                                            string YAxisvalue = string.Empty;
                                            string Widthvalue = string.Empty;
                                            string Heightvalue = string.Empty;
                                            string Ratiovalue = string.Empty;
                                            string Pagevalue = string.Empty;
                                            string StampTypevalue = string.Empty;
                                            string FontSizevalue = string.Empty;
                                            string FontColorValue = string.Empty;
                                            string FontTextValue = string.Empty;
                                            string FontStyleValue = string.Empty;
                                            string FontWeightValue = string.Empty;
                                            StampInfo stampInfo = new StampInfo();
                                            if (nodevalue != null)
                                            {
                                                if (nodevalue["SignatoryId"] != null)
                                                {
                                                    signatoryidvalue = nodevalue["SignatoryId"].InnerText;
                                                    stampInfo.Signatory = signatoryidvalue;
                                                }

                                                if (nodevalue["XAxis"] != null)
                                                {
                                                    XAxisvalue = nodevalue["XAxis"].InnerText;
                                                    stampInfo.XAxis = Convert.ToDouble(XAxisvalue);
                                                }

                                                if (nodevalue["YAxis"] != null)
                                                {
                                                    YAxisvalue = nodevalue["YAxis"].InnerText;
                                                    stampInfo.YAxis = Convert.ToDouble(YAxisvalue);
                                                }

                                                if (nodevalue["Width"] != null)
                                                {
                                                    Widthvalue = nodevalue["Width"].InnerText;
                                                    stampInfo.Width = Convert.ToDouble(Widthvalue);
                                                }

                                                if (nodevalue["Height"] != null)
                                                {
                                                    Heightvalue = nodevalue["Height"].InnerText;
                                                    stampInfo.Height = Convert.ToDouble(Heightvalue);
                                                }

                                                if (nodevalue["Ratio"] != null)
                                                {
                                                    Ratiovalue = nodevalue["Ratio"].InnerText;
                                                    stampInfo.Ratio = Convert.ToDouble(Ratiovalue);
                                                }

                                                if (nodevalue["Page"] != null)
                                                {
                                                    Pagevalue = nodevalue["Page"].InnerText;
                                                    // Page is parsed as Int16, so the page number must
                                                    // fit that range; unparsable text throws and fails
                                                    // the whole list.
                                                    stampInfo.Page = Convert.ToInt16(Pagevalue);
                                                }

                                                if (nodevalue["StampType"] != null)
                                                {
                                                    StampTypevalue = nodevalue["StampType"].InnerText;
                                                    stampInfo.StampType = StampTypevalue;
                                                }

                                                if (nodevalue["FontSize"] != null)
                                                {
                                                    FontSizevalue = nodevalue["FontSize"].InnerText;
                                                    stampInfo.FontSize = FontSizevalue;
                                                }

                                                if (nodevalue["FontColor"] != null)
                                                {
                                                    FontColorValue = nodevalue["FontColor"].InnerText;
                                                    stampInfo.FontColor = FontColorValue;
                                                }

                                                if (nodevalue["FontText"] != null)
                                                {
                                                    FontTextValue = nodevalue["FontText"].InnerText;
                                                    stampInfo.FontText = FontTextValue;
                                                }

                                                if (nodevalue["FontStyle"] != null)
                                                {
                                                    FontStyleValue = nodevalue["FontStyle"].InnerText;
                                                    stampInfo.FontStyle = FontStyleValue;
                                                }

                                                if (nodevalue["FontWeight"] != null)
                                                {
                                                    FontWeightValue = nodevalue["FontWeight"].InnerText;
                                                    // The FontWeight text goes into the property spelled
                                                    // FontWieght.
                                                    stampInfo.FontWieght = FontWeightValue;
                                                }
                                                tosigndocument.lstStampInfo.Add(stampInfo);
                                            }
                                        }
                                    }



                                }
                                if (tosigndocument.lstStampInfo.Count > 0)
                                {

                                }
                                // With a reference number, only the entry whose docreference
                                // equals it (ignoring case) can be added, and adding it ends the
                                // scan through break. If that entry fails the type condition,
                                // nothing is added and the scan goes on. For example, type 2 on an
                                // entry already signed adds nothing. A later entry with the same
                                // reference could then still be added.
                                if (!string.IsNullOrEmpty(referenceNo) && string.Compare(docreferencevalue, referenceNo, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    if (type == 2 && !hasSigned)
                                    {
                                        docsToSign.Add(tosigndocument);
                                        break;
                                    }
                                    else if (type == 3 && hasSigned)
                                    {
                                        docsToSign.Add(tosigndocument);
                                        break;
                                    }
                                    else if (type == 1)
                                    {
                                        docsToSign.Add(tosigndocument);
                                        break;
                                    }

                                }
                                else if (string.IsNullOrEmpty(referenceNo))
                                {
                                    // Without a reference number, every entry that passed the
                                    // filter is considered. Type 2 keeps unsigned entries, type 3
                                    // keeps signed ones, and type 1 keeps all of the login's own
                                    // entries.
                                    if (type == 2 && !hasSigned)
                                    {
                                        docsToSign.Add(tosigndocument);
                                    }
                                    else if (type == 3 && hasSigned)
                                    {
                                        docsToSign.Add(tosigndocument);
                                    }
                                    else if (type == 1)
                                    {
                                        docsToSign.Add(tosigndocument);
                                    }
                                }



                            }

                        }

                    }

                }



            }
            catch (Exception ex)
            {
                // Logged and rethrown; the partly filled list is discarded.
                KHelper.fnCaptureExceptionToLogs("SucureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }

            // The list order follows the order of the metadata elements in the XML.
            return docsToSign;
        }


        /// <summary>
        ///     Returns the list of all documents with all the metadata
        /// </summary>
        public static string fnListAllDocumentsNeedToSign(string strLoginID, string docRefNo, out string strError, MySqlConnection connection)
        {
            MySqlCommand command=null;
            MySqlDataReader mysqlDataReader = null;
          
            string commandText = "";
            strError = string.Empty;
            string strMetaDataInXML = string.Empty;
            // The result is assembled by hand: it starts with the opening root tag, and the
            // closing tag is appended after the finally block. A missing row or failed decryption
            // therefore still returns an empty securedocument element, while an exception is
            // rethrown and returns nothing.
            string finalSecureSignMetaData = "<securedocument>";
            
            // Writes an info log naming the method, before any database work.
            KHelper.fnCaptureInfoToLogs("fnListAllDocumentsNeedToSign", false, "");
            try
            {


                commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                // Runs on the caller's connection, which the finally block closes, so the caller
                // cannot reuse that connection after this call.
                command = new MySqlCommand(commandText, connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginID;
                mysqlDataReader = command.ExecuteReader();
                string file = string.Empty;
                if (mysqlDataReader.Read())
                {
                    // The metadata column is read as a byte array and decoded as UTF-8 to get the
                    // encrypted text. A column value of another type makes the cast throw
                    // InvalidCastException.
                    string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                    
                    // On decryption failure strError is set and no entries are added, so the empty
                    // root is returned.
                    if (!SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref file))
                    {
                        strError = "Unable to decrypt the file: " + file;
                    }
                    else
                    {

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(file);
                        XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                        if (metadatalist.Count > 0)
                        {
                            for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                            {


                                XmlNode metadataInf = metadatalist.Item(mdindex);
                                // Entries without lid are skipped, and the check inside also skips
                                // entries without docstatus.
                                if (metadataInf.SelectSingleNode("lid") != null)
                                {
                                    if (metadataInf["docstatus"] != null)
                                    {
                                        string status = metadataInf["docstatus"].InnerText;
                                        // Keeps entries whose status is anything except recalled
                                        // or deleted (ignoring case), so statuses such as In
                                        // Progress or Completed pass.
                                        if (!status.Equals("recalled", StringComparison.OrdinalIgnoreCase) && !status.Equals("deleted", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Each kept entry is rebuilt by wrapping its InnerXml
                                            // in new metadata tags. Attributes on the original
                                            // metadata element are not carried over, and the text
                                            // is concatenated without being parsed again.
                                            finalSecureSignMetaData += "<metadata>" + metadataInf.InnerXml + "</metadata>";
                                        }
                                    }


                                }

                            }




                        }

                    }

                }
                else
                {
                    // When the login has no row, strError explains why and the empty root is still
                    // returned.
                    strError = "Can not list the documents as no record present for: " + strLoginID;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SucureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }

            finally
            {
                if(mysqlDataReader!=null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                
                // The connection passed in is closed here on every path. Setting the parameter to
                // null changes only this method's copy of the reference.
                if (connection != null)
                {

                    connection.Close();
                    connection = null;
                }
            }
            // The closing tag is added outside the try, so every normal return is a complete
            // element.
            finalSecureSignMetaData += "</securedocument>";
            return finalSecureSignMetaData;
        }



        /// <summary>
        /// Returns the file at the given path as a gwp reply. The bytes are base64-encoded through
        /// KHelper and wrapped by fnGenerateReturnXML with true in the status field. A missing path
        /// gives a false reply with a message. Other I/O errors are not caught and reach the
        /// caller.
        /// </summary>
        public static string get_document(string secureSignMetadataFileSignatory)
        {
            string toreturn = string.Empty;

            if (File.Exists(secureSignMetadataFileSignatory))
            {
                byte[] docData = File.ReadAllBytes(secureSignMetadataFileSignatory);
                string filedata = KHelper.fnConvertToBase64(docData);
                toreturn = KHelper.fnGenerateReturnXML("gwp", "true", "", filedata);
            }
            else
            {
                toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "File does not exists.", "");
            }
            return toreturn;
        }

        /// <summary>
        /// Handles one packet of a chunked upload of a signed or declined document. Each packet
        /// appends its decompressed bytes to a work file named by the encrypted fn. When lp is
        /// true, the signer is marked in every affected signatory row and in the owner's file
        /// inside one transaction, the file is copied to the owner, mails are sent, and the work
        /// file is deleted. Every outcome becomes a gwp XML reply; exceptions are logged and become
        /// failure replies, and the connection is closed in finally.
        /// </summary>
        public static string put_document(string strXMLParameters, string strIndividualFolderPath,out List<string> EmailsTobeNotified, out string status,out string owner,MySqlConnection connection)
        {
            string toreturn = "";
            status = string.Empty;
            owner = string.Empty;
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;         
            string commandText = "";
            MySqlTransaction transaction = null;
            // Set before any work, so it is non-null on every return. After a successful last
            // packet, its first two items are the owner's lid and the docname. For Sequential
            // documents the next signatories' emails follow.
            EmailsTobeNotified = new List<string>();
            // Declared outside the try so the catch block can word its failure reply as either a
            // decline or a signing.
            string hasdeclined = "False";
            try
            {
                string strFileName = "";
                int iFileSize = 0;
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strXMLParameters);
                // fn and ds are required. A missing element makes InnerText throw a
                // NullReferenceException, which the catch turns into an Unable to sign, or Unable
                // to decline, reply.
                string fn = doc.SelectSingleNode("/parameters/fn").InnerText;
                // The Decrypt result is ignored. On failure strFileName stays empty and the method
                // answers Invalid Filename.
                SymmIOS.Decrypt(fn, Constants.IOSEXCHANGE, ref strFileName);
                string ds = doc.SelectSingleNode("/parameters/ds").InnerText;
                string strDataSize = "";
                // ds carries this packet's decompressed size as encrypted text. On decryption
                // failure it stays empty and fails the parse below.
                SymmIOS.Decrypt(ds, Constants.IOSEXCHANGE, ref strDataSize);
                string lp = "false";
                bool bIsLastPacket = false;
                if (doc.SelectSingleNode("/parameters/lp") != null)
                {
                    lp = doc.SelectSingleNode("/parameters/lp").InnerText;
                }

                string referenceno = string.Empty;
                if (doc.SelectSingleNode("/parameters/referenceno") != null)
                {
                    referenceno = doc.SelectSingleNode("/parameters/referenceno").InnerText;
                }
                string useremail = string.Empty;
                if (doc.SelectSingleNode("/parameters/lid") != null)
                {
                    useremail = doc.SelectSingleNode("/parameters/lid").InnerText;
                }
                
                string machinename = string.Empty;
                if (doc.SelectSingleNode("/parameters/machine_name") != null)
                {
                    machinename = doc.SelectSingleNode("/parameters/machine_name").InnerText;
                }
                
                string machineip = string.Empty;
                if (doc.SelectSingleNode("/parameters/machine_ip") != null)
                {
                    machineip = doc.SelectSingleNode("/parameters/machine_ip").InnerText;
                }

                if (doc.SelectSingleNode("/parameters/hasdeclined") != null)
                {
                    hasdeclined = doc.SelectSingleNode("/parameters/hasdeclined").InnerText;
                }

                string declinedreason = string.Empty;
                if (doc.SelectSingleNode("/parameters/declinedreason") != null)
                {
                    declinedreason = doc.SelectSingleNode("/parameters/declinedreason").InnerText;
                }
                // Text that does not parse as a boolean is treated as false. Such a packet is
                // appended but never starts the workflow.
                try
                {
                    bIsLastPacket = Convert.ToBoolean(lp);
                }
                catch (Exception)
                {
                }
                // An unparsable or missing size leaves iFileSize at 0, which leads to the Invalid
                // Datasize reply.
                try
                {
                    iFileSize = Convert.ToInt32(strDataSize);
                }
                catch (Exception)
                {
                }
                // The signer's email is lowercased once here. It is used as a folder name, as the
                // per-signer copy folder for Parallel documents, and in comparisons with signatory
                // names that ignore case.
                useremail = useremail.ToLower();
                if (!string.IsNullOrEmpty(strFileName))
                {
                    if (iFileSize > 0)
                    {
                        XmlNode filedataNode = doc.SelectSingleNode("/parameters/d");
                        if (filedataNode != null)
                        {
                            string base64str = filedataNode.InnerText;
                            // bData is sized to exactly the ds value and the whole array is
                            // written out, so ds must equal the decompressed length. A longer
                            // stream overruns bData and throws, giving a failure reply. A shorter
                            // one leaves zero bytes at the end, and those are written too. For
                            // example, ds 3000 with 2048 decompressed bytes puts 952 zero bytes
                            // into the work file.
                            byte[] bData = new byte[iFileSize];
                            int iOffset = 0;
                            // The d element holds base64 of gzip data. Invalid base64 throws
                            // FormatException, and corrupt gzip throws while reading; both end in
                            // the catch.
                            byte[] gZipBuffer = Convert.FromBase64String(base64str);
                            // create a memory stream out of it 
                            MemoryStream ms = new MemoryStream(gZipBuffer);

                            // Decompresses in reads of up to 1024 bytes and copies each read into
                            // bData at a running offset, so the bytes land in stream order.
                            GZipStream gZipStream = new GZipStream(ms, CompressionMode.Decompress);
                            byte[] buffer = new byte[1024];
                            int nRead;
                            // gZipStream.Read initiates the physical decompression process...
                            while ((nRead = gZipStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // NOTE: decompressed bytes are now in buffer
                                for (int iCount = 0; iCount < nRead; iCount++)
                                {
                                    bData[iOffset++] = buffer[iCount];
                                }
                            }
                            gZipStream.Close();
                            ms.Close();
                            gZipStream.Dispose();
                            ms.Dispose();
                            if (bData.Length != 0)
                            {

                                /* Step - 1 - Create file for putting data */
                                string strOutDirPath = Path.Combine(strIndividualFolderPath, useremail, "TemporaryWorkFolder");
                                // Work files live in <folder>/<email>/TemporaryWorkFolder, and the
                                // decrypted file name is lowercased. Packets of one upload
                                // therefore land in the same file whatever casing the name arrives
                                // in.
                                string strOutFileName = Path.Combine(strOutDirPath, strFileName.ToLower());
                                // Rejects an email that is not one plain path segment, and a file
                                // name that resolves outside the work folder. For example, fn
                                // ../x.pdf resolves to a path beside the folder, and a rooted fn
                                // replaces the folder in Path.Combine; both get the same Invalid
                                // Filename reply as an empty name. The check runs before any
                                // directory or file is created.
                                if (!IsPlainPathSegment(useremail) || !IsPathInsideFolder(strOutFileName, strOutDirPath))
                                {
                                    return KHelper.fnGenerateReturnXML("gwp", "false", "Invalid Filename", "0");
                                }
                                if (!Directory.Exists(strOutDirPath))
                                {
                                    Directory.CreateDirectory(strOutDirPath);
                                }
                                bool append = false;
                                // An existing work file means earlier packets arrived, so this
                                // packet is appended; packets must therefore arrive in order. A
                                // work file left by an upload that never sent its last packet is
                                // appended to as well, since the file is deleted only after a last
                                // packet.
                                if (File.Exists(strOutFileName))
                                {
                                    append = true;
                                }
                                // Opens in Append or Create mode. The using blocks flush and close
                                // the file before the workflow below copies it.
                                using (FileStream outFile = new FileStream(strOutFileName, append ? FileMode.Append : FileMode.Create))
                                {
                                    using (BinaryWriter writer = new BinaryWriter(outFile))
                                    {
                                        writer.Write(bData);
                                        writer.Flush();
                                    }
                                }

                                // Only the last packet runs the workflow; earlier packets get a
                                // success reply with an empty owner.
                                if (bIsLastPacket)
                                {
                                    // Creates the root folder if needed. The owner's Created
                                    // folder is not created on the non-Parallel path, so the
                                    // File.Copy there needs it to exist already.
                                    if (!Directory.Exists(strIndividualFolderPath))
                                    {
                                        Directory.CreateDirectory(strIndividualFolderPath);
                                    }
                                    string strFileExtension = Path.GetExtension(strOutFileName);
                                    // Reads the signer's own securesign row, which holds the
                                    // entries for documents shared with them. The matching entry
                                    // there supplies the owner, the sign type and the signatory
                                    // order.
                                    commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                                    command = new MySqlCommand(commandText, connection);
                                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = useremail;
                                    mysqlDataReader = command.ExecuteReader();
                                    if (mysqlDataReader.Read())
                                    {
                                        string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                                        // The reader is closed as soon as the blob is read,
                                        // because a MySQL connection allows only one open reader
                                        // and the update commands below need the connection.
                                        if (mysqlDataReader != null)
                                        {
                                            mysqlDataReader.Close();
                                            mysqlDataReader = null;
                                        }
                                        string strGroupsXML = string.Empty;
                                        // The Decrypt result is ignored. On failure strGroupsXML
                                        // stays empty, LoadXml throws, and the catch sends a
                                        // failure reply.
                                        SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML);
                                        XmlDocument metadataDoc = new XmlDocument();
                                        metadataDoc.LoadXml(strGroupsXML);

                                        XmlNodeList metadatalist = metadataDoc.SelectNodes("/securedocument/metadata");

                                        List<string> signatoriesNames = new List<string>();
                                        if (metadatalist.Count > 0)
                                        {
                                            bool isDocumentFound = false;
                                            for (int mindex = 0; mindex < metadatalist.Count; mindex++)
                                            {
                                                XmlNode metadataInfo = metadatalist.Item(mindex);
                                                // Entries need docreference and lid. After that,
                                                // signtype, docname, docfilename and docext are read
                                                // without checks, so any scanned entry missing one
                                                // of them throws, even if it is not the one being
                                                // signed.
                                                if (metadataInfo["docreference"] != null && metadataInfo["lid"] != null)
                                                {

                                                    string docreferencevalue = metadataInfo["docreference"].InnerText;
                                                    string ownervalue = metadataInfo["lid"].InnerText;
                                                    // owner is overwritten by every entry scanned. When
                                                    // no entry matches, it ends as the lid of the last
                                                    // entry that had docreference and lid.
                                                    owner = ownervalue;
                                                    string signtype = metadataInfo["signtype"].InnerText;
                                                    string filemessage = metadataInfo["docname"].InnerText;
                                                    string docfilename = metadataInfo["docfilename"].InnerText;
                                                    // The extension from the metadata replaces the one
                                                    // taken from the uploaded name; it is only passed on
                                                    // to the mails.
                                                    strFileExtension = metadataInfo["docext"].InnerText;
                                                    if (!string.IsNullOrEmpty(ownervalue))
                                                    {
                                                        if (docreferencevalue.Equals(referenceno, StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            isDocumentFound = true;
                                                            // The owner's lid and the document name become the
                                                            // first two items of EmailsTobeNotified, even though
                                                            // the second is not an email.
                                                            EmailsTobeNotified.Add(ownervalue);
                                                            EmailsTobeNotified.Add(filemessage);
                                                            int nextidtobeupdated = 0;
                                                            bool readyToMove = false;

                                                            XmlNode signatoryNode = metadataInfo.SelectSingleNode("signatories");
                                                            XmlNodeList signatoryInfoNode = signatoryNode.SelectNodes("signatoryinfo");
                                                            List<SignatoryInfo> signatoryinfolist = new List<SignatoryInfo>();
                                                            // nextidtobeupdated sets how far the row updates
                                                            // below reach. For Parallel it is the signatory
                                                            // count, so every index is covered. Otherwise it is
                                                            // the signer's 0-based position, or 0 if the signer
                                                            // is not listed. For example, three signatories with
                                                            // the signer second gives 1 for Sequential.
                                                            if (signtype.Equals("Parallel", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                nextidtobeupdated = signatoryInfoNode.Count;
                                                            }
                                                            else
                                                            {
                                                                if (signatoryInfoNode.Count > 0)
                                                                {
                                                                    for (int index = 0; index < signatoryInfoNode.Count; index++)
                                                                    {
                                                                        XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                                        if (sigininfonode["signatoryname"] != null)
                                                                        {
                                                                            string name = sigininfonode["signatoryname"].InnerText;

                                                                            if (name.Equals(useremail, StringComparison.OrdinalIgnoreCase))
                                                                            {
                                                                                nextidtobeupdated = index;
                                                                                break;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            // The transaction starts here. Every signatory-row
                                                            // update and the next-signatory handoff run inside
                                                            // it, and it is committed only after the owner-file
                                                            // update, the file copy and the mails have finished
                                                            // without throwing.
                                                            transaction = connection.BeginTransaction();
                                                            if (signatoryInfoNode.Count > 0)
                                                            {
                                                                // Marks the signer as signed in each signatory's own
                                                                // copy, for indices 0 through nextidtobeupdated
                                                                // inclusive. Parallel with three signatories runs 0
                                                                // to 3, and Item(3) is null so it is skipped.
                                                                // Sequential with the signer second updates rows 0
                                                                // and 1, because later signatories have not received
                                                                // the entry yet. readyToMove keeps only the last
                                                                // call's result.
                                                                for (int index = 0; index <= nextidtobeupdated; index++)
                                                                {
                                                                    XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                                    string name = string.Empty;
                                                                    if (sigininfonode != null && sigininfonode["signatoryname"] != null)
                                                                    {
                                                                        name = sigininfonode["signatoryname"].InnerText;
                                                                        // signatoryorder is read for every signatory in
                                                                        // range and must exist; otherwise the
                                                                        // NullReferenceException ends in the catch.
                                                                        string order = sigininfonode["signatoryorder"].InnerText;
                                                                        int nextSignatoryIndex = 0;

                                                                        // Each call rewrites that signatory's row under the
                                                                        // same transaction; the out index from these calls
                                                                        // is not used here.
                                                                        readyToMove = UpdateSignStatusofsignatory(name, referenceno, useremail, false, hasdeclined, declinedreason, out nextSignatoryIndex, connection, transaction);

                                                                    }

                                                                }

                                                                // Collects names, display names and orders for
                                                                // indices up to nextidtobeupdated + 1, so for
                                                                // Sequential documents the list also holds the next
                                                                // signatory. For example, a signer at index 1 gives
                                                                // entries 0, 1 and 2. Each order must parse as
                                                                // Int32.
                                                                for (int index = 0; index <= nextidtobeupdated + 1; index++)
                                                                {
                                                                    XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                                    string name = string.Empty;
                                                                    string displayname = string.Empty;
                                                                    if (sigininfonode != null && sigininfonode["signatoryname"] != null)
                                                                    {
                                                                        name = sigininfonode["signatoryname"].InnerText;
                                                                        if (sigininfonode["signatorydisplayname"] != null)
                                                                        {
                                                                            displayname = sigininfonode["signatorydisplayname"].InnerText;
                                                                        }
                                                                        string order = sigininfonode["signatoryorder"].InnerText;
                                                                        signatoryinfolist.Add(new SignatoryInfo() { SignatoryEmail = name, SignatoryName= displayname, SignatoryOrderforNotification = Convert.ToInt32(order) });

                                                                    }

                                                                }
                                                                // readyToMove is true when the last signatory-row
                                                                // update changed a row.
                                                                if (readyToMove)
                                                                {
                                                                    // This is the owner's metadata file, named by the
                                                                    // lid taken from the signer's entry.
                                                                    string secureSignMetadataFileOwner = Path.Combine(strIndividualFolderPath, ownervalue, "Created", "metadata.xml");
                                                                    // Marks the signer in the owner's file, sets status
                                                                    // to Completed or In Progress, and for Sequential
                                                                    // documents still in progress appends the entry to
                                                                    // the next signatory's row under this transaction.
                                                                    // nextidtobeupdated is overwritten with the signer's
                                                                    // 1-based position, or 0 when the document is
                                                                    // completed. The file is saved before the commit
                                                                    // below, so a later rollback does not undo the file
                                                                    // change.
                                                                    bool successfullyUpdated = UpdateFileStatusandSignStatusofowner(secureSignMetadataFileOwner, referenceno, useremail, strIndividualFolderPath,hasdeclined,declinedreason, out nextidtobeupdated, out status, connection, transaction);
                                                                    if (successfullyUpdated)
                                                                    {
                                                                        string allsignatoriesList = "";
                                                                        
                                                                        // On completion, the list names every signatory with
                                                                        // a trailing comma, for example a,b,; otherwise it
                                                                        // holds just the signer.
                                                                        if (status.ToLower().Equals("completed"))
                                                                        {
                                                                            if (signatoryInfoNode.Count > 0)
                                                                            {
                                                                                for (int index = 0; index < signatoryInfoNode.Count; index++)
                                                                                {
                                                                                    XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                                                    if (sigininfonode["signatoryname"] != null)
                                                                                    {
                                                                                        allsignatoriesList += sigininfonode["signatoryname"].InnerText + ",";
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            allsignatoriesList += useremail;
                                                                        }

                                                                        /* Check if parallel then copy as different*/
                                                                        string strCreatedFolder = Path.Combine(strIndividualFolderPath, ownervalue, "Created");
                                                                        string strCreatedFilesPath = Path.Combine(strIndividualFolderPath, ownervalue, "Created", strFileName.ToLower());
                                                                        // The owner is mailed about this signature before
                                                                        // the file is copied.
                                                                        KMailManager.sendMail_DocuSignNotification(ownervalue, referenceno, useremail, docfilename, signtype, "");
                                                                        // Parallel keeps one copy per signer under
                                                                        // Created/<docreference>/<email>/. Other sign types
                                                                        // copy into Created itself, replacing the previous
                                                                        // signer's version, so the owner folder holds the
                                                                        // latest signed file.
                                                                        if (signtype.Equals("Parallel", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            string strGroupFilesPath = Path.Combine(strIndividualFolderPath, ownervalue, "Created", docreferencevalue);
                                                                            if (!Directory.Exists(strGroupFilesPath))
                                                                            {
                                                                                Directory.CreateDirectory(strGroupFilesPath);
                                                                            }
                                                                            string signatoryfolder = Path.Combine(strIndividualFolderPath, ownervalue, "Created", docreferencevalue, useremail);
                                                                            if (!Directory.Exists(signatoryfolder))
                                                                            {
                                                                                Directory.CreateDirectory(signatoryfolder);
                                                                            }

                                                                            string strFilestowhichCopy = Path.Combine(signatoryfolder, strFileName.ToLower());
                                                                            // The true argument overwrites an earlier copy from
                                                                            // the same signer.
                                                                            File.Copy(strOutFileName, strFilestowhichCopy, true);
                                                                            // On completion every signatory is mailed. Parallel
                                                                            // passes an empty attachment path here, while the
                                                                            // non-Parallel branch passes the copied file.
                                                                            if (status.ToLower().Equals("completed"))
                                                                            {
                                                                                KMailManager.sendMail_DocSignedNotificationToSignatories(ownervalue, referenceno, allsignatoriesList, docfilename, "", signtype, status.ToLower().Equals("completed"), "");
                                                                            }
                                                                            // The signer is always mailed, with the path of
                                                                            // their copy.
                                                                            KMailManager.sendMail_DocSignedNotificationToSignatories(ownervalue, referenceno, useremail, docfilename, strFilestowhichCopy, signtype, false, "");



                                                                        }
                                                                        else
                                                                        {

                                                                            string strFilestowhichCopy = Path.Combine(strIndividualFolderPath, ownervalue, "Created");
                                                                            string finalFilePath = Path.Combine(strFilestowhichCopy, strFileName.ToLower());
                                                                            File.Copy(strOutFileName, finalFilePath, true);
                                                                            if (status.ToLower().Equals("completed"))
                                                                            {
                                                                                KMailManager.sendMail_DocSignedNotificationToSignatories(ownervalue, referenceno, allsignatoriesList, docfilename, finalFilePath, signtype, status.ToLower().Equals("completed"), "");
                                                                            }

                                                                            KMailManager.sendMail_DocSignedNotificationToSignatories(ownervalue, referenceno, useremail, docfilename, finalFilePath, signtype, false, "");
                                                                        }
                                                                        // The commit comes after the owner-file save, the
                                                                        // file copies and the mails. If any of them throws,
                                                                        // the catch reports failure and the finally rolls
                                                                        // back the database changes.
                                                                        transaction.Commit();
                                                                        transaction = null;
                                                                        // The log insert runs after the commit, outside the
                                                                        // transaction. It rethrows on failure, which the
                                                                        // catch turns into a failure reply although the
                                                                        // signing is already committed.
                                                                        make_entry_in_transactions_for_optimization(useremail, "Document refernece no:" + referenceno, "DOCUMENT_SIGNED", machinename, machineip, connection);
                                                                        // The success reply carries the owner's lid in its
                                                                        // third field.
                                                                        toreturn = KHelper.fnGenerateReturnXML("gwp", "true", owner, "");
                                                                        /* Now put the file for other signatories to sign !! */
                                                                        if (signtype.Equals("Sequential", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            // For Sequential documents still in progress,
                                                                            // nextidtobeupdated is the signer's 1-based
                                                                            // position. The next signatories are those whose
                                                                            // signatoryorder equals that position plus one. For
                                                                            // example, with orders 1, 2, 3 and the signer
                                                                            // second, the position is 2, so entries with order 3
                                                                            // are mailed. A value of 0 means completed, and
                                                                            // nothing is sent.
                                                                            if (nextidtobeupdated != signatoryInfoNode.Count && nextidtobeupdated != 0)
                                                                            {
                                                                                var list = signatoryinfolist.Where(x => x.SignatoryOrderforNotification == (nextidtobeupdated + 1)).ToList();
                                                                                foreach (SignatoryInfo li in list)
                                                                                {

                                                                                    EmailsTobeNotified.Add(li.SignatoryEmail);
                                                                                }

                                                                                SecureSignDocument signdoc = new SecureSignDocument()
                                                                                {
                                                                                    document_owner = ownervalue,
                                                                                    document_Reference = docreferencevalue,
                                                                                    document_message = filemessage,
                                                                                    document_file_name = docfilename,
                                                                                    document_file_extension = strFileExtension
                                                                                };

                                                                                // A failed mail undoes nothing. The reply stays
                                                                                // successful but carries a message in its data
                                                                                // field.
                                                                                bool successfullyNotified = fnNotifySignatoriesParallely(signdoc, list);
                                                                                if (!successfullyNotified)
                                                                                {
                                                                                    toreturn = KHelper.fnGenerateReturnXML("gwp", "true", owner, "Mail not sent to next signatory");
                                                                                }
                                                                            }

                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        // The owner update failed: the signatory-row changes
                                                                        // are undone and failure is reported, with a message
                                                                        // that depends on whether this was a decline.
                                                                        if (transaction != null)
                                                                        {
                                                                            transaction.Rollback();
                                                                            transaction = null;
                                                                        }
                                                                        if (hasdeclined.Equals("true", StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Unable to decline the document", "2");
                                                                        }
                                                                        else
                                                                        {
                                                                            toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Unable to sign the document", "2");
                                                                        }
                                                                    }

                                                                }
                                                                else
                                                                {
                                                                    // The last signatory-row update changed no row, so
                                                                    // the workflow stops and rolls back.
                                                                    if (transaction != null)
                                                                    {
                                                                        transaction.Rollback();
                                                                        transaction = null;
                                                                    }
                                                                    if (hasdeclined.Equals("true", StringComparison.OrdinalIgnoreCase))
                                                                    {
                                                                        toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Unable to decline the document", "2");
                                                                    }
                                                                    else
                                                                    {
                                                                        toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Unable to sign the document", "2");
                                                                    }
                                                                }
                                                            }
                                                            // Only the first entry with the matching reference
                                                            // is processed.
                                                            break;
                                                        }
                                                    }
                                                }



                                            }

                                            // No entry in the signer's row had this reference, so
                                            // nothing was changed and a not-found reply is built.
                                            if (!isDocumentFound)
                                            {
                                                if (hasdeclined.Equals("true", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "No such file present for declining", "2");
                                                }
                                                else
                                                {
                                                    toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "No such file present for signing", "2");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (hasdeclined.Equals("true", StringComparison.OrdinalIgnoreCase))
                                            {
                                                toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "No such file present for declining", "2");
                                            }
                                            else
                                            {
                                                toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "No such file present for signing", "2");
                                            }
                                        }

                                    }
                                    
                                    // The work file is deleted after the workflow whether signing
                                    // succeeded or not. An exception earlier in the last packet
                                    // skips this step, leaving the file for a later upload of the
                                    // same name to append to.
                                    try
                                    {
                                        File.Delete(strOutFileName);
                                    }
                                    catch (Exception)
                                    {
                                        // Delete failures are rethrown into the outer catch, which
                                        // reports failure.
                                        throw;
                                    }
                                }
                                else
                                {
                                    // This is the reply for a packet that is not the last one.
                                    toreturn = KHelper.fnGenerateReturnXML("gwp", "true", owner, "");
                                }
                            }
                            else
                            {
                                toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Invalid filedata", "2");
                            }
                        }
                        else
                        {
                            // Reached when the d element is missing from the parameters.
                            toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Invalid filedata", "2");
                        }
                    }
                    else
                    {
                        // Reached when the decrypted size is 0, negative or unparsable.
                        toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Invalid Datasize", "1");
                    }
                }
                else
                {
                    toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Invalid Filename", "0");
                }
            }
            catch (Exception ex)
            {
                // Every exception ends here. Nothing is rethrown: the reply reports failure,
                // worded by hasdeclined, and a log entry is written.
                if (hasdeclined.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Unable to decline the document", "2");
                }
                else
                {
                    toreturn = KHelper.fnGenerateReturnXML("gwp", "false", "Unable to sign the document", "2");
                }
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                // A transaction still open here means the flow reached neither Commit nor an
                // explicit Rollback, so it is rolled back.
                if (transaction != null)
                {
                    transaction.Rollback();
                    transaction = null;
                }
                if(mysqlDataReader!=null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }

                // The caller's connection is closed on every path.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }

            }
            return toreturn;
        }

        /// <summary>
        /// True when segment is a single name: it has no character from
        /// Path.GetInvalidFileNameChars, which includes the directory separator, and it is not . or
        /// .. (those contain no invalid characters but still change directory). An empty string
        /// passes, and a null segment throws.
        /// </summary>
        private static bool IsPlainPathSegment(string segment)
        {
            return segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && segment != "." && segment != "..";
        }

        /// <summary>
        /// Checks that path resolves to something strictly inside folder. Both are normalised with
        /// Path.GetFullPath first, so segments such as .. are resolved before comparing.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            // A trailing separator is forced onto the folder so a sibling that only shares its
            // prefix fails. For example, with folder /a/Temp, the path /a/TempX/f does not start
            // with /a/Temp/.
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + separator;
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case, and the length test rejects the folder itself, so the
            // path must name something below it.
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase) && fullPath.Length > fullFolder.Length;
        }

        /// <summary>
        /// Marks strLoginId as signed or declined inside the entry for strReferanceNo in name's
        /// securesign row, and writes the row back within the caller's transaction. docstatus
        /// becomes Completed when every other signatory already has hassigned Yes, or when there is
        /// a single signatory; otherwise In Progress. Returns true when the UPDATE changed a row,
        /// and false when the row or entry is missing. metadatatobeupdated receives the updated
        /// entry's inner XML for the next signatory.
        /// </summary>
        private static bool UpdateSignStatusofsignatoryForHybrid(string name, string strReferanceNo, string strLoginId,
            bool p, string strDeclineStatus, string strDeclineReason,
            out int nextidtobeupdated,MySqlConnection connection,MySqlTransaction transaction,out string nameOfNextSignatory,out string metadatatobeupdated)
        {
            // Default status; only the completion checks below change it.
            string status = "In Progress";
            bool toreturn = false;           
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;
           
            string commandText = "";
            nameOfNextSignatory = "";
            metadatatobeupdated = "";
            try
            {
                // Assigned inside the try. When an exception is rethrown, the out value is never
                // seen by the caller.
                nextidtobeupdated = 0;

                commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                command = new MySqlCommand(commandText, connection);
                // name selects whose copy of the document is edited; strLoginId selects which
                // signatoryinfo inside that copy is marked.
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                mysqlDataReader = command.ExecuteReader();
                if (mysqlDataReader.Read())
                {
                    // The encrypted blob is decoded as UTF-8, and the reader is closed straight
                    // after so the UPDATE can use the connection.
                    string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }

                    string strGroupsXML = string.Empty;                    
                    // Decrypt's result is ignored. An empty result makes LoadXml throw, and the
                    // exception is logged and rethrown.
                    SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strGroupsXML);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    if (metadatalist.Count > 0)
                    {
                        for (int mindex = 0; mindex < metadatalist.Count; mindex++)
                        {
                            XmlNode metadataInfo = metadatalist.Item(mindex);
                            // metadataInfo1 is the same node object, as are the other *1
                            // variables. Replacing a node with itself takes it out and puts it
                            // back in the same place, so those ReplaceChild calls leave the tree
                            // shape unchanged. The InnerText assignments are what change the
                            // document.
                            XmlNode metadataInfo1 = metadatalist.Item(mindex);
                            if (metadataInfo["docreference"] != null)
                            {
                                string docreferencevalue = metadataInfo["docreference"].InnerText;
                                // signtype is read for every entry with docreference, so each such
                                // entry in the row must have it. The same applies to signatories
                                // on the next line.
                                string signtype = metadataInfo["signtype"].InnerText;
                                XmlNode singatoriesNode = metadataInfo.SelectSingleNode("signatories");
                                XmlNode singatoriesNode1 = metadataInfo.SelectSingleNode("signatories");
                                XmlNodeList signatoryInfoNode = singatoriesNode.SelectNodes("signatoryinfo");

                                if (docreferencevalue.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    // Counts the other signatories already marked Yes. Every
                                    // signatoryinfo must have signatoryname and hassigned, or the
                                    // loop throws. For example, three signatories with the two
                                    // others Yes gives 2, which equals 3 - 1, so the document is
                                    // Completed.
                                    int signedCount = 0;
                                    foreach (XmlNode schild in signatoryInfoNode)
                                    {
                                        XmlNode signflag = schild.SelectSingleNode("hassigned");
                                        string schildemail = schild.SelectSingleNode("signatoryname").InnerText;
                                        if (!schildemail.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (signflag.InnerText.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                            {
                                                signedCount++;
                                            }
                                        }
                                    }

                                    if (signedCount == signatoryInfoNode.Count - 1)
                                    {
                                        status = "Completed";
                                    }
                                    // A single signatory always completes the document.
                                    if (signatoryInfoNode.Count == 1)
                                    {
                                        status = "Completed";
                                    }
                                    // Counts the signatoryinfo elements that have a signatoryname,
                                    // up to and including the signer. It ends as the signer's
                                    // 1-based position, or as the number of named entries if the
                                    // signer is not found.
                                    int indextobeupdated = 0;
                                    foreach (XmlNode child in signatoryInfoNode)
                                    {

                                        XmlNode child1 = child;

                                        if (child.SelectSingleNode("signatoryname") != null)
                                        {
                                            indextobeupdated++;
                                            string email = child.SelectSingleNode("signatoryname").InnerText;
                                            // Ends as the signer's own email when the signer is
                                            // found, otherwise as the last named signatory; it
                                            // does not name the next signatory.
                                            nameOfNextSignatory = email;
                                            if (!string.IsNullOrEmpty(email))
                                            {
                                                if (email.ToLower().Equals(strLoginId.ToLower()))
                                                {

                                                    XmlNode hasdeclined = child.SelectSingleNode("hasdeclined");
                                                    XmlNode hasdeclined1 = child.SelectSingleNode("hasdeclined");
                                                    if (hasdeclined != null)
                                                    {
                                                        // The decline is recorded here, but hassigned is
                                                        // still set to Yes below, so a declining signatory
                                                        // counts as signed for completion.
                                                        hasdeclined.InnerText = strDeclineStatus;
                                                        child.ReplaceChild(hasdeclined, hasdeclined1);
                                                    }

                                                    XmlNode declinedreason = child.SelectSingleNode("declinedreason");
                                                    XmlNode declinedreason1 = child.SelectSingleNode("declinedreason");
                                                    if (declinedreason != null)
                                                    {
                                                        declinedreason.InnerText = strDeclineReason;
                                                        child.ReplaceChild(declinedreason, declinedreason1);
                                                    }

                                                    XmlNode signdatetime = child.SelectSingleNode("signdatetime");
                                                    XmlNode signdatetime1 = child.SelectSingleNode("signdatetime");
                                                    if (signdatetime != null)
                                                    {
                                                        // Stored in UTC as yyyy-MM-dd HH:mm:ss, a form
                                                        // fnGetListofSecureDocumentsfromXML parses with the
                                                        // invariant culture.
                                                        signdatetime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                                                        // The numeric info log markers trace progress
                                                        // through this method.
                                                        KHelper.fnCaptureInfoToLogs("66:", false, "");
                                                        child.ReplaceChild(signdatetime, signdatetime1);

                                                        KHelper.fnCaptureInfoToLogs("67", false, "");
                                                    }

                                                    XmlNode signflag = child.SelectSingleNode("hassigned");
                                                    XmlNode signflag1 = child.SelectSingleNode("hassigned");
                                                    if (signflag != null)
                                                    {
                                                        // The loop stops only when a hassigned element
                                                        // exists. Without one, scanning continues and
                                                        // indextobeupdated keeps growing.
                                                        signflag.InnerText = "Yes";
                                                        child.ReplaceChild(signflag, signflag1);
                                                        singatoriesNode.ReplaceChild(child, child1);
                                                        metadataInfo.ReplaceChild(singatoriesNode, singatoriesNode1);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                    }


                                    // docstatus is updated only if the element exists; the row is
                                    // written back either way.
                                    XmlNode docStatus = metadataInfo.SelectSingleNode("docstatus");
                                    XmlNode docStatus1 = metadataInfo.SelectSingleNode("docstatus");
                                    if (docStatus != null)
                                    {
                                        docStatus.InnerText = status;
                                        metadataInfo.ReplaceChild(docStatus, docStatus1);
                                        root.ReplaceChild(metadataInfo, metadataInfo1);
                                        doc.ReplaceChild(root, root1);
                                    }
                                    // The whole document, with every entry in this row, is
                                    // re-encrypted, not just the changed entry.
                                    string strUpdatedGroupXML = SymmIOS.Encrypt(doc.InnerXml, Constants.IOSEXCHANGE);
                                    // This is the inner XML of the entry without its metadata
                                    // wrapper; the next-signatory methods wrap it again.
                                    metadatatobeupdated = metadataInfo.InnerXml;
                                    byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);

                                    
                                    // Writes the row back, keyed by name ignoring case, inside the
                                    // caller's transaction.
                                    string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                    command = new MySqlCommand();
                                    command.Connection = connection;                                    
                                    command.Transaction = transaction;
                                    command.CommandText = commandText2;
                                    MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                    MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                    // The Blob parameter is sized to the byte length of the UTF-8
                                    // encrypted text.
                                    MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                    email_id_param.Value = name;
                                    // modified is stored in UTC, formatted as text for a DateTime
                                    // parameter.
                                    modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                    metaDataParam.Value = encodedupdatedString;
                                    command.Parameters.Add(email_id_param);
                                    command.Parameters.Add(modified);
                                    command.Parameters.Add(metaDataParam);
                                    int iAffectedRecords = command.ExecuteNonQuery();


                                    // At least one affected row means success.
                                    if (!(iAffectedRecords < 1))
                                    {
                                        KHelper.fnCaptureInfoToLogs("82" + iAffectedRecords, false, "");

                                        toreturn = true;
                                    }
                                    else
                                    {
                                        KHelper.fnCaptureInfoToLogs("83", false, "");
                                        toreturn = false;
                                    }
                                    // For Sequential documents, returns the signer's 1-based
                                    // position, which is also the next signatory's 0-based index,
                                    // or 0 when completed. Other sign types return 0. For example,
                                    // a signer second of three gives 2, and Item(2) is the third
                                    // signatory.
                                    if (signtype.Equals("sequential", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nextidtobeupdated = status.Equals("Completed", StringComparison.OrdinalIgnoreCase) ? 0 : indextobeupdated;
                                    }
                                    else
                                    {
                                        nextidtobeupdated = 0;
                                    }
                                    KHelper.fnCaptureInfoToLogs("84: " + nextidtobeupdated, false, "");
                                    // Only the first entry with the reference is updated.
                                    break;
                                }
                            }
                        }


                    }

                }
                
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                // Logged and rethrown so the caller's catch can roll back.
                throw;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                    KHelper.fnCaptureInfoToLogs("86", false, "");
                }

            }
            KHelper.fnCaptureInfoToLogs("87:" + toreturn.ToString(), false, "");
            return toreturn;
        }



        /// <summary>
        /// Performs the same row update as UpdateSignStatusofsignatoryForHybrid and is used by
        /// put_document. It marks strLoginId in name's row for the reference within the caller's
        /// transaction and recomputes docstatus. It has no outputs for the next signatory's name or
        /// the entry XML. nextidtobeupdated is the signer's 1-based position for every sign type,
        /// or 0 when completed.
        /// </summary>
        private static bool UpdateSignStatusofsignatory(string name, string strReferanceNo,
            string strLoginId, bool p, string strDeclineStatus, string strDeclineReason,
            out int nextidtobeupdated,MySqlConnection connection,MySqlTransaction transaction)
        {
            string status = "In Progress";
            bool toreturn = false;
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;

            string commandText = "";
            try
            {
                nextidtobeupdated = 0;
                string strGroupsXML = string.Empty;

                commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";

                command = new MySqlCommand(commandText, connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                mysqlDataReader = command.ExecuteReader();
                if (mysqlDataReader.Read())
                {
                    string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }
                    // Decrypt's result is ignored. An empty result fails LoadXml and is logged and
                    // rethrown.
                    SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strGroupsXML);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    if (metadatalist.Count > 0)
                    {
                        for (int mindex = 0; mindex < metadatalist.Count; mindex++)
                        {
                            XmlNode metadataInfo = metadatalist.Item(mindex);
                            XmlNode metadataInfo1 = metadatalist.Item(mindex);
                            if (metadataInfo["docreference"] != null)
                            {
                                string docreferencevalue = metadataInfo["docreference"].InnerText;
                                string signtype = metadataInfo["signtype"].InnerText;
                                XmlNode singatoriesNode = metadataInfo.SelectSingleNode("signatories");
                                XmlNode singatoriesNode1 = metadataInfo.SelectSingleNode("signatories");
                                XmlNodeList signatoryInfoNode = singatoriesNode.SelectNodes("signatoryinfo");

                                if (docreferencevalue.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    int signedCount = 0;
                                    foreach (XmlNode schild in signatoryInfoNode)
                                    {
                                        XmlNode signflag = schild.SelectSingleNode("hassigned");
                                        string schildemail = schild.SelectSingleNode("signatoryname").InnerText;
                                        if (!schildemail.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (signflag.InnerText.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                            {
                                                signedCount++;
                                            }
                                        }
                                    }

                                    // Completion rule: every other signatory is already Yes, or
                                    // there is only one signatory.
                                    if (signedCount == signatoryInfoNode.Count - 1)
                                    {
                                        status = "Completed";
                                    }
                                    if (signatoryInfoNode.Count == 1)
                                    {
                                        status = "Completed";
                                    }
                                    int indextobeupdated = 0;
                                    foreach (XmlNode child in signatoryInfoNode)
                                    {

                                        XmlNode child1 = child;

                                        if (child.SelectSingleNode("signatoryname") != null)
                                        {
                                            indextobeupdated++;
                                            string email = child.SelectSingleNode("signatoryname").InnerText;
                                            if (!string.IsNullOrEmpty(email))
                                            {
                                                // The email match uses ToLower on both sides rather
                                                // than an ordinal ignore-case compare.
                                                if (email.ToLower().Equals(strLoginId.ToLower()))
                                                {

                                                    XmlNode hasdeclined = child.SelectSingleNode("hasdeclined");
                                                    XmlNode hasdeclined1 = child.SelectSingleNode("hasdeclined");
                                                    if (hasdeclined != null)
                                                    {
                                                        // The decline status and reason are written as
                                                        // given; hassigned still becomes Yes.
                                                        hasdeclined.InnerText = strDeclineStatus;
                                                        child.ReplaceChild(hasdeclined, hasdeclined1);
                                                    }

                                                    XmlNode declinedreason = child.SelectSingleNode("declinedreason");
                                                    XmlNode declinedreason1 = child.SelectSingleNode("declinedreason");
                                                    if (declinedreason != null)
                                                    {
                                                        declinedreason.InnerText = strDeclineReason;
                                                        child.ReplaceChild(declinedreason, declinedreason1);
                                                    }

                                                    XmlNode signdatetime = child.SelectSingleNode("signdatetime");
                                                    XmlNode signdatetime1 = child.SelectSingleNode("signdatetime");
                                                    if (signdatetime != null)
                                                    {
                                                        signdatetime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                                                        KHelper.fnCaptureInfoToLogs("66:", false, "");

                                                        child.ReplaceChild(signdatetime, signdatetime1);
                                                        KHelper.fnCaptureInfoToLogs("67", false, "");

                                                    }
                                                    XmlNode signflag = child.SelectSingleNode("hassigned");
                                                    XmlNode signflag1 = child.SelectSingleNode("hassigned");
                                                    if (signflag != null)
                                                    {
                                                        signflag.InnerText = "Yes";
                                                        child.ReplaceChild(signflag, signflag1);
                                                        singatoriesNode.ReplaceChild(child, child1);
                                                        metadataInfo.ReplaceChild(singatoriesNode, singatoriesNode1);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                    }


                                    XmlNode docStatus = metadataInfo.SelectSingleNode("docstatus");
                                    XmlNode docStatus1 = metadataInfo.SelectSingleNode("docstatus");
                                    if (docStatus != null)
                                    {
                                        docStatus.InnerText = status;
                                        metadataInfo.ReplaceChild(docStatus, docStatus1);
                                        root.ReplaceChild(metadataInfo, metadataInfo1);
                                        doc.ReplaceChild(root, root1);
                                    }
                                    string strUpdatedGroupXML = SymmIOS.Encrypt(doc.InnerXml, Constants.IOSEXCHANGE);
                                    byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);

                                    string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                    command = new MySqlCommand();
                                    command.Connection = connection;
                                    command.Transaction = transaction;
                                    command.CommandText = commandText2;
                                    MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                    MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                    MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                    email_id_param.Value = name;
                                    modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                    metaDataParam.Value = encodedupdatedString;
                                    command.Parameters.Add(email_id_param);
                                    command.Parameters.Add(modified);
                                    command.Parameters.Add(metaDataParam);
                                    // Runs inside the caller's transaction, so put_document's
                                    // rollback undoes it.
                                    int iAffectedRecords = command.ExecuteNonQuery();


                                    if (!(iAffectedRecords < 1))
                                    {
                                        KHelper.fnCaptureInfoToLogs("82" + iAffectedRecords, false, "");

                                        toreturn = true;
                                    }
                                    else
                                    {
                                        KHelper.fnCaptureInfoToLogs("83", false, "");
                                        toreturn = false;
                                    }
                                    // Here the result does not depend on signtype.
                                    if (status.Equals("Completed", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nextidtobeupdated = 0;
                                    }
                                    else
                                    {
                                        nextidtobeupdated = indextobeupdated;
                                    }
                                    KHelper.fnCaptureInfoToLogs("84: " + nextidtobeupdated, false, "");
                                    break;
                                }
                            }

                        }


                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                    KHelper.fnCaptureInfoToLogs("86", false, "");
                }

            }
            KHelper.fnCaptureInfoToLogs("87:" + toreturn.ToString(), false, "");
            return toreturn;
        }



        /// <summary>
        /// This is the database-only signing path. It reads strLoginId's row, finds the entry for
        /// strReferanceNo, and marks the signer in each affected signatory's row through
        /// UpdateSignStatusofsignatoryForHybrid inside one transaction. For Sequential documents
        /// still in progress, it then appends the updated entry to the next signatory's row. Owner
        /// files, mails and work files are not touched. Returns true after a commit; any exception
        /// is logged, rolled back and returned as false. The connection is not closed here.
        /// </summary>
        public static bool fnUpdatesignatoriesfromhybridputdoc(MySqlConnection connection, string strReferanceNo,string strLoginId,string strHasDeclined,string strDeclineReason, out string owner,string machine_name = "", string machine_ip = "")
        {
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;
            string commandText = "";
            bool toreturn = false;
            MySqlTransaction transaction = null;
            owner = "";
            try
            {
                    commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                    command = new MySqlCommand(commandText, connection);
                    // The signer's own row supplies the entry, the owner and the signatory list.
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginId;
                    mysqlDataReader = command.ExecuteReader();
                if (mysqlDataReader.Read())
                {
                    string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                    if(mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }

                    string strGroupsXML = string.Empty;                    
                    // Decrypt's result is ignored. An empty result throws at LoadXml, and the
                    // catch returns false.
                    SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strGroupsXML);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    List<string> signatoriesNames = new List<string>();
                    if (metadatalist.Count > 0)
                    {
                        // The loop has no break after a match, so every entry carrying the
                        // reference is processed.
                        for (int mindex = 0; mindex < metadatalist.Count; mindex++)
                        {
                            XmlNode metadataInfo = metadatalist.Item(mindex);

                            if (metadataInfo["docreference"] != null && metadataInfo["lid"] != null)
                            {
                                string docreferencevalue = metadataInfo["docreference"].InnerText;
                                string ownervalue = metadataInfo["lid"].InnerText;
                                // owner ends as the lid of the last entry scanned, whether it
                                // matched or not.
                                owner = ownervalue;
                                // signtype and docname are read for every entry with docreference
                                // and lid, so each such entry must have them.
                                string signtype = metadataInfo["signtype"].InnerText;
                                string filemessage = metadataInfo["docname"].InnerText;
                                if (!string.IsNullOrEmpty(ownervalue))
                                {
                                    if (docreferencevalue.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                                    {
                                        int nextidtobeupdated = 0;
                                        bool readyToMove = false;

                                        XmlNode signatoryNode = metadataInfo.SelectSingleNode("signatories");
                                        XmlNodeList signatoryInfoNode = signatoryNode.SelectNodes("signatoryinfo");
                                        List<SignatoryInfo> signatoryinfolist = new List<SignatoryInfo>();
                                        // Parallel updates every signatory row; otherwise rows up
                                        // to and including the signer's 0-based position are
                                        // updated.
                                        if (signtype.Equals("Parallel", StringComparison.OrdinalIgnoreCase))
                                        {

                                            nextidtobeupdated = signatoryInfoNode.Count;
                                        }
                                        else
                                        {
                                            if (signatoryInfoNode.Count > 0)
                                            {
                                                for (int index = 0; index < signatoryInfoNode.Count; index++)
                                                {
                                                    XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                    if (sigininfonode["signatoryname"] != null)
                                                    {
                                                        string name = sigininfonode["signatoryname"].InnerText;

                                                        if (name.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            nextidtobeupdated = index;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Started only for the matching entry. It is committed or
                                        // rolled back below, or rolled back in the catch.
                                        transaction = connection.BeginTransaction();
                                        if (signatoryInfoNode.Count > 0)
                                        {
                                            int nextSignatoryIndex = 0;
                                            string nameOfNextSignatory = "";
                                            string metadatatobeupdated = "";
                                                // Marks each signatory's copy up to the limit.
                                                // nextSignatoryIndex, nameOfNextSignatory and
                                                // metadatatobeupdated end up holding the last call's
                                                // values, which in the Sequential case come from the
                                                // signer's own row.
                                                for (int index = 0; index <= nextidtobeupdated; index++)
                                                {
                                                    XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                    string name = string.Empty;
                                                    if (sigininfonode != null && sigininfonode["signatoryname"] != null)
                                                    {
                                                        name = sigininfonode["signatoryname"].InnerText;
                                                        string order = sigininfonode["signatoryorder"].InnerText;

                                                        // Every signatory in range must have a
                                                        // signatoryorder that parses as Int32.
                                                        signatoryinfolist.Add(new SignatoryInfo() { SignatoryName = name, 
                                                            SignatoryOrderforNotification = Convert.ToInt32(order) });
                                                    readyToMove = UpdateSignStatusofsignatoryForHybrid(name, strReferanceNo, strLoginId, false, 
                                                            strHasDeclined, strDeclineReason, out nextSignatoryIndex, connection, transaction,out nameOfNextSignatory,out metadatatobeupdated);

                                                    }

                                                }
                                            
                                            if (readyToMove)
                                            {
                                                // A handoff is needed only when the last call
                                                // returned a nonzero position, the sign type is
                                                // sequential (ignoring case), and the position is
                                                // not past the end. For example, with three
                                                // signatories and the signer second, the index is 2,
                                                // so the third signatory receives the entry. With
                                                // the signer third and all others signed, the value
                                                // is 0 and there is no handoff.
                                                if (nextSignatoryIndex != 0 && signtype.Equals("sequential", StringComparison.OrdinalIgnoreCase)
                                                    && signatoryInfoNode.Count != nextSignatoryIndex)
                                                {
                                                    string strerror = "";
                                                    // nextSignatoryIndex is the next signatory's 0-based
                                                    // index because it is the signer's 1-based position.
                                                    XmlNode nextSignatoryNode = signatoryInfoNode.Item(nextSignatoryIndex);
                                                    string nextsigname = string.Empty;
                                                    if (nextSignatoryNode != null && nextSignatoryNode["signatoryname"] != null)
                                                    {
                                                        nextsigname = nextSignatoryNode["signatoryname"].InnerText;
                                                    }


                                                    // transaction is passed by ref because the callee
                                                    // rolls it back and sets it to null when it throws;
                                                    // the null check below relies on that.
                                                    bool successfullyUpdated = updateNextSignatoryFromHybrid(strReferanceNo, metadatatobeupdated, out strerror,
                                                    connection, nextsigname, ref transaction);
                                                    if (successfullyUpdated)
                                                    {
                                                        // The commit covers all the signatory rows and the
                                                        // next signatory's new entry.
                                                        transaction.Commit();
                                                        transaction = null;
                                                        toreturn = true;
                                                    }
                                                    else
                                                    {
                                                        if (transaction != null)
                                                        {
                                                            transaction.Rollback();
                                                            KHelper.fnCaptureInfoToLogs("89. rolling back", false, "");
                                                            transaction = null;
                                                        }
                                                        toreturn = false;
                                                    }
                                                }
                                                else
                                                {
                                                    // No handoff is needed, so the signatory-row updates
                                                    // are committed.
                                                    transaction.Commit();
                                                    transaction = null;
                                                    toreturn = true;
                                                }
                                                if (toreturn)
                                                {
                                                    // The log is written only when both machine values
                                                    // are present, with the updated entry XML as
                                                    // details. It runs after the commit; a failure there
                                                    // is caught below and returns false although the
                                                    // commit stands.
                                                    if (!string.IsNullOrWhiteSpace(machine_name) && !string.IsNullOrWhiteSpace(machine_ip))
                                                    {
                                                        make_entry_in_transactions_for_optimization(strLoginId, metadatatobeupdated, "DOCUMENT_SIGNED", machine_name, machine_ip, connection);
                                                    }


                                                }
                                            }
                                            else
                                            {
                                                if (transaction != null)
                                                {
                                                    transaction.Rollback();
                                                    KHelper.fnCaptureInfoToLogs("89. rolling back", false, "");
                                                    transaction = null;
                                                }
                                                // The last row update changed nothing, so everything
                                                // is rolled back.
                                                toreturn = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }            
                
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
              
                // Rolls back whatever the failed step left open; the exception is not rethrown.
                if (transaction != null)
                {
                    transaction.Rollback();
                    KHelper.fnCaptureInfoToLogs("89. rolling back", false, "");
                    transaction = null;

                }
                toreturn = false;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                    KHelper.fnCaptureInfoToLogs("91:", false, "");
                }
            }
            KHelper.fnCaptureInfoToLogs("92:" + toreturn.ToString(), false, "");
            return toreturn;
        }


        /// <summary>
        /// Updates the sign status of the signatory and the document status in the owner's metadata file
        /// and, for a sequential document still in progress, hands the metadata to the next signatory.
        /// </summary>
        public static bool UpdateFileStatusandSignStatusofowner(string secureSignMetadataFileSignatory, string strReferanceNo,
            string strLoginId, string strIndividualFolderPath, string strDeclineStatus,string strDeclineReason,
            out int nextidtobeupdated,out string Status,MySqlConnection connection,MySqlTransaction transaction )
        {
            // Status defaults to In Progress and stays so when the file is missing, in which case
            // the method returns false.
            Status = "In Progress";
            bool toreturn = false;            
            try
            {
                nextidtobeupdated = 0;
                // A missing owner file returns false, which put_document treats as failure and
                // rolls back.
                if (File.Exists(secureSignMetadataFileSignatory))
                {
                    string strGroupsXML = string.Empty;
                    // Reads the whole file in a loop, because a single Read may return fewer bytes
                    // than asked; a 0 return stops early. The bytes are decoded as UTF-8 to get
                    // the encrypted text.
                    using (FileStream fs = new FileStream(secureSignMetadataFileSignatory, FileMode.Open, FileAccess.Read))
                    {
                        // read the data form the file into a byte array
                        byte[] data = new byte[fs.Length];
                        int nBytesRemaining = (int)fs.Length;
                        int offset = 0;
                        while (nBytesRemaining > 0)
                        {
                            int bytesRead = fs.Read(data, offset, nBytesRemaining);
                            if (bytesRead == 0)
                            {
                                break;
                            }

                            offset += bytesRead;
                            nBytesRemaining -= bytesRead;
                        }

                        strGroupsXML = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                    }
                    string strFinalDecryptedMetadata = string.Empty;
                    // The decrypt result is ignored. An empty result fails LoadXml, and the
                    // exception is rethrown.
                    SymmIOS.Decrypt(strGroupsXML, Constants.IOSEXCHANGE, ref strFinalDecryptedMetadata);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strFinalDecryptedMetadata);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    if (metadatalist.Count > 0)
                    {
                        for (int mindex = 0; mindex < metadatalist.Count; mindex++)
                        {
                            XmlNode metadataInfo = metadatalist.Item(mindex);
                            XmlNode metadataInfo1 = metadatalist.Item(mindex);
                            if (metadataInfo["docreference"] != null)
                            {
                                string docreferencevalue = metadataInfo["docreference"].InnerText;
                                string signtype = metadataInfo["signtype"].InnerText;
                                XmlNode singatoriesNode = metadataInfo.SelectSingleNode("signatories");
                                XmlNode singatoriesNode1 = metadataInfo.SelectSingleNode("signatories");
                                XmlNodeList signatoryInfoNode = singatoriesNode.SelectNodes("signatoryinfo");

                                if (docreferencevalue.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    int signedCount = 0;
                                    foreach (XmlNode schild in signatoryInfoNode)
                                    {
                                        XmlNode signflag = schild.SelectSingleNode("hassigned");
                                        string schildemail = schild.SelectSingleNode("signatoryname").InnerText;
                                        if (!schildemail.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (signflag.InnerText.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                            {
                                                signedCount++;
                                            }
                                        }
                                    }

                                    // Uses the same completion rule as the row updates: all others
                                    // signed, or a single signatory.
                                    if (signedCount == signatoryInfoNode.Count - 1)
                                    {
                                        Status = "Completed";
                                    }
                                    if (signatoryInfoNode.Count == 1)
                                    {
                                        Status = "Completed";
                                    }
                                    int indextobeupdated = 0;
                                    foreach (XmlNode child in signatoryInfoNode)
                                    {

                                        XmlNode child1 = child;

                                        if (child.SelectSingleNode("signatoryname") != null)
                                        {
                                            // Ends as the signer's 1-based position, which is the
                                            // next signatory's index passed to
                                            // updateNextSignatory.
                                            indextobeupdated++;
                                            string email = child.SelectSingleNode("signatoryname").InnerText;
                                            if (!string.IsNullOrEmpty(email))
                                            {
                                                if (email.ToLower().Equals(strLoginId.ToLower()))
                                                {

                                                    XmlNode hasdeclined = child.SelectSingleNode("hasdeclined");
                                                    XmlNode hasdeclined1 = child.SelectSingleNode("hasdeclined");
                                                    if (hasdeclined != null)
                                                    {
                                                        hasdeclined.InnerText = strDeclineStatus;
                                                        child.ReplaceChild(hasdeclined, hasdeclined1);
                                                    }

                                                    XmlNode declinedreason = child.SelectSingleNode("declinedreason");
                                                    XmlNode declinedreason1 = child.SelectSingleNode("declinedreason");
                                                    if (declinedreason != null)
                                                    {
                                                        declinedreason.InnerText = strDeclineReason;
                                                        child.ReplaceChild(declinedreason, declinedreason1);
                                                    }

                                                    XmlNode signdatetime = child.SelectSingleNode("signdatetime");
                                                    XmlNode signdatetime1 = child.SelectSingleNode("signdatetime");
                                                    if (signdatetime != null)
                                                    {
                                                        signdatetime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                                                        child.ReplaceChild(signdatetime, signdatetime1);
                                                    }
                                                    XmlNode signflag = child.SelectSingleNode("hassigned");
                                                    XmlNode signflag1 = child.SelectSingleNode("hassigned");
                                                    if (signflag != null)
                                                    {
                                                        signflag.InnerText = "Yes";
                                                        child.ReplaceChild(signflag, signflag1);
                                                        singatoriesNode.ReplaceChild(child, child1);
                                                        metadataInfo.ReplaceChild(singatoriesNode, singatoriesNode1);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                    }


                                    XmlNode docStatus = metadataInfo.SelectSingleNode("docstatus");
                                    XmlNode docStatus1 = metadataInfo.SelectSingleNode("docstatus");
                                    if (docStatus != null)
                                    {
                                        docStatus.InnerText = Status;
                                        metadataInfo.ReplaceChild(docStatus, docStatus1);
                                        root.ReplaceChild(metadataInfo, metadataInfo1);
                                        doc.ReplaceChild(root, root1);
                                    }
                                    string strnextsigname = "";
                                    // The handoff runs only for an in-progress document whose
                                    // signtype equals Sequential exactly. This comparison is
                                    // case-sensitive, unlike the ignore-case checks elsewhere.
                                    if (Status.Equals("In Progress", StringComparison.OrdinalIgnoreCase) &&
                                        signtype.Equals("Sequential"))
                                    {
                                        // The owner's updated entry, with the signer now marked,
                                        // is what the next signatory receives.
                                        toreturn = updateNextSignatory(strReferanceNo, Status, strIndividualFolderPath, signatoryInfoNode, indextobeupdated, metadataInfo.InnerXml, signtype, out strnextsigname,connection,transaction);
                                    }
                                    else
                                    {
                                        toreturn = true;
                                    }
                                    // The file is saved only when the handoff succeeded or was not
                                    // needed. The save happens before the caller commits, so a
                                    // later rollback leaves the file changed. doc.Save writes
                                    // plain XML, and KHelper.EncryptFileData is then applied to
                                    // the file; the readers here decrypt file text before parsing
                                    // it.
                                    if (toreturn)
                                    {
                                        doc.Save(secureSignMetadataFileSignatory);
                                        KHelper.EncryptFileData(secureSignMetadataFileSignatory);
                                    }
                                    else
                                    {
                                        toreturn = false;
                                    }

                                    // Returns 0 when completed, otherwise the signer's 1-based
                                    // position.
                                    if (Status.Equals("Completed", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nextidtobeupdated = 0;
                                    }
                                    else
                                    {
                                        nextidtobeupdated = indextobeupdated;
                                    }
                                    break;
                                }
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }

            return toreturn;
        }



        /// <summary>
        /// Gives the next signatory in a Sequential document their copy of the entry. It reads
        /// signatoryInfoNode[signatoryindexToBeUpdated] and appends metadata to that person's
        /// securesign row, or inserts a new row, inside the caller's transaction. When the index
        /// equals the count, or the method is not Sequential, there is nothing to do and it returns
        /// true. For Sequential with an index below the count, a Status other than In Progress
        /// (case-sensitive) returns false.
        /// </summary>
        public static bool updateNextSignatory(string strReferanceNo, string Status, string strIndividualFolderPath, XmlNodeList signatoryInfoNode, int signatoryindexToBeUpdated, string metadata,
            string signmethod,out string strError,MySqlConnection connection,MySqlTransaction transaction)
        {
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;
         
            string commandText = "";
            bool toreturn = false;
            strError = "";

            try
            {
                if (signatoryInfoNode.Count != signatoryindexToBeUpdated && signmethod.Equals("Sequential", StringComparison.OrdinalIgnoreCase))
                {
                    if (Status.Equals("In Progress"))
                    {

                        // The index is the current signer's 1-based position, which is the next
                        // signatory's 0-based index; that node must have a signatoryname.
                        XmlNode nextSignatoryNode = signatoryInfoNode[signatoryindexToBeUpdated];
                        string name = nextSignatoryNode.SelectSingleNode("signatoryname").InnerText;

                        // Lowercased so that an inserted row stores the email in lower case.
                        name = name.ToLower();

                        commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                        command = new MySqlCommand(commandText, connection);
                        command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                        mysqlDataReader = command.ExecuteReader();
                        // The reader stays open while the XML is built and is closed before the
                        // UPDATE, since the connection allows only one open reader.
                        if (mysqlDataReader.Read())
                        {
                            string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                            string strGroupsXML = string.Empty;
                            // A decryption failure sets strError and leaves the return false; the
                            // reader is then closed in finally.
                            if (!SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML))
                            {
                                strError = "Unable to save document metadata for signatories";
                                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                            }
                            else
                            {
                                bool dofurthermodification = false;
                                XmlDocument doc = new XmlDocument();
                                string content = "";
                                // The test is on the encrypted text. When it is non-empty, the
                                // decrypted text must be well-formed XML, or LoadXml throws.
                                if (!string.IsNullOrEmpty(fileTobeChecked))
                                {
                                    doc.LoadXml(strGroupsXML);
                                }
                                XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                                // No check is made for an entry with the same docreference, so
                                // each handoff appends a new metadata element.
                                if (metadatalist.Count > 0)
                                {
                                    // Setting InnerXml parses metadata as a fragment; malformed
                                    // text throws and is rethrown.
                                    XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                    metadataInfo.InnerXml = metadata;
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    root1.AppendChild(metadataInfo);
                                    doc.ReplaceChild(root1, root);
                                    content = doc.InnerXml;
                                    dofurthermodification = true;
                                }
                                else
                                {
                                    // For a loaded document without entries, an empty decrypted
                                    // string gets a new root. Otherwise the entry is appended to
                                    // the existing securedocument root, which must exist.
                                    if (string.IsNullOrEmpty(strGroupsXML))
                                    {
                                        content = "<securedocument><metadata>" + metadata + "</metadata></securedocument>";
                                        dofurthermodification = true;
                                    }
                                    else
                                    {
                                        XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                        metadataInfo.InnerXml = metadata;
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        root1.AppendChild(metadataInfo);
                                        doc.ReplaceChild(root1, root);
                                        content = doc.InnerXml;
                                        dofurthermodification = true;
                                    }


                                }
                                if (dofurthermodification)
                                {
                                    if (mysqlDataReader != null)
                                    {
                                        mysqlDataReader.Close();
                                        mysqlDataReader = null;
                                    }

                                    // Re-encrypts the whole document before writing it to the row.
                                    string strUpdatedGroupXML = SymmIOS.Encrypt(content, Constants.IOSEXCHANGE);
                                    byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);

                                    string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                    command = new MySqlCommand();
                                    command.Connection = connection;
                                    command.Transaction = transaction;
                                    command.CommandText = commandText2;
                                    MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                    MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                    MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                    email_id_param.Value = name;
                                    modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                    metaDataParam.Value = encodedupdatedString;
                                    command.Parameters.Add(email_id_param);
                                    command.Parameters.Add(modified);
                                    command.Parameters.Add(metaDataParam);
                                    int iAffectedRecords = command.ExecuteNonQuery();


                                    if (!(iAffectedRecords < 1))
                                    {


                                        toreturn = true;
                                    }
                                    else
                                    {

                                        toreturn = false;
                                    }

                                }

                            }
                        }
                        else
                        {
                            // The next signatory has no row yet, so a new one is inserted holding
                            // just this entry.
                            if (mysqlDataReader != null)
                            {
                                mysqlDataReader.Close();
                                mysqlDataReader = null;
                            }

                            string newcontent = "<securedocument><metadata>" + metadata + "</metadata></securedocument>";
                            string strUpdatedGroupXML = SymmIOS.Encrypt(newcontent, Constants.IOSEXCHANGE);
                            byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);
                            command = new MySqlCommand();
                            command.Connection = connection;
                            command.Transaction = transaction;
                            // Uses ?-prefixed parameter names and runs within the caller's
                            // transaction.
                            command.CommandText = "INSERT INTO securesign (email_id, metadata, modified) VALUES (?email_id, ?metadata, ?modified);";

                            MySqlParameter email_id_param = new MySqlParameter("?email_id", MySqlDbType.VarChar);
                            MySqlParameter modified = new MySqlParameter("?modified", MySqlDbType.DateTime);
                            MySqlParameter metaDataParam = new MySqlParameter("?metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                            email_id_param.Value = name;
                            modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                            metaDataParam.Value = encodedupdatedString;
                            command.Parameters.Add(email_id_param);
                            command.Parameters.Add(modified);
                            command.Parameters.Add(metaDataParam);
                            int iAffectedRecords = command.ExecuteNonQuery();

                            if (!(iAffectedRecords < 1))
                            {
                                toreturn = true;
                            }
                            else
                            {
                                toreturn = false;
                            }
                        }
                    }
                }
                else
                {
                    // Nothing to hand over; this is reported as success so the caller saves its
                    // file.
                    toreturn = true;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
            }
            return toreturn;
        }


        /// <summary>
        /// Appends metadata to name's securesign row, or inserts a row for name, inside the
        /// caller's transaction; the caller has already decided that a handoff is needed. Unlike
        /// updateNextSignatory, an exception is not rethrown. Instead the caller's transaction is
        /// rolled back and set to null through the ref parameter, and false is returned.
        /// </summary>
        public static bool updateNextSignatoryFromHybrid(string strReferanceNo, string metadata, out string strError, MySqlConnection connection,string name,ref MySqlTransaction transaction)
        {
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;

            string commandText = "";
            bool toreturn = false;
            strError = "";

            try
            {
               
                        // Lowercased before use, so a newly inserted row stores the email in lower
                        // case.
                        name = name.ToLower();

                        commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                        command = new MySqlCommand(commandText, connection);
                        command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                        mysqlDataReader = command.ExecuteReader();
                        if (mysqlDataReader.Read())
                        {
                            string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                            string strGroupsXML = string.Empty;
                            // Closed right after reading so the connection is free for the UPDATE.
                            if (mysqlDataReader != null)
                            {
                                mysqlDataReader.Close();
                                mysqlDataReader = null;
                            }

                            // A decryption failure returns false with strError set, and the caller
                            // then rolls back.
                            if (!SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML))
                            {
                                strError = "Unable to save document metadata for signatories";
                                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                            }
                            else
                            {
                                bool dofurthermodification = false;
                                XmlDocument doc = new XmlDocument();
                                string content = "";
                                if (!string.IsNullOrEmpty(fileTobeChecked))
                                {
                                    doc.LoadXml(strGroupsXML);
                               
                                }
                                XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                                // With existing entries, the new one is appended after them
                                // without checking for the same docreference.
                                if (metadatalist.Count > 0)
                                {
                                    XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                    metadataInfo.InnerXml = metadata;
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    root1.AppendChild(metadataInfo);
                                    doc.ReplaceChild(root1, root);
                                    content = doc.InnerXml;
                                    dofurthermodification = true;
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(strGroupsXML))
                                    {
                                        content = "<securedocument><metadata>" + metadata + "</metadata></securedocument>";
                                        dofurthermodification = true;
                                    }
                                    else
                                    {
                                        XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                        metadataInfo.InnerXml = metadata;
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        root1.AppendChild(metadataInfo);
                                        doc.ReplaceChild(root1, root);
                                        content = doc.InnerXml;
                                        dofurthermodification = true;
                                    }


                                }
                                if (dofurthermodification)
                                {
                                    if (mysqlDataReader != null)
                                    {
                                        mysqlDataReader.Close();
                                        mysqlDataReader = null;
                                    }

                                    string strUpdatedGroupXML = SymmIOS.Encrypt(content, Constants.IOSEXCHANGE);
                                    byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);
                              
                                    string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                    command = new MySqlCommand();
                                    command.Connection = connection;
                                    command.Transaction = transaction;
                                    command.CommandText = commandText2;
                                    MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                    MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                    MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                    email_id_param.Value = name;
                                    modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                    metaDataParam.Value = encodedupdatedString;
                                    command.Parameters.Add(email_id_param);
                                    command.Parameters.Add(modified);
                                    command.Parameters.Add(metaDataParam);
                                    int iAffectedRecords = command.ExecuteNonQuery();


                                    if (!(iAffectedRecords < 1))
                                    {


                                        toreturn = true;
                                    }
                                    else
                                    {

                                        toreturn = false;
                                    }

                                }

                            }
                        }
                        else
                        {
                            if (mysqlDataReader != null)
                            {
                                mysqlDataReader.Close();
                                mysqlDataReader = null;
                            }

                            string newcontent = "<securedocument><metadata>" + metadata + "</metadata></securedocument>";
                            string strUpdatedGroupXML = SymmIOS.Encrypt(newcontent, Constants.IOSEXCHANGE);
                            byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);
                            command = new MySqlCommand();
                            command.Connection = connection;
                            command.CommandText = "INSERT INTO securesign (email_id, metadata, modified) VALUES (?email_id, ?metadata, ?modified);";

                            MySqlParameter email_id_param = new MySqlParameter("?email_id", MySqlDbType.VarChar,256);
                            MySqlParameter modified = new MySqlParameter("?modified", MySqlDbType.DateTime);
                            MySqlParameter metaDataParam = new MySqlParameter("?metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                            email_id_param.Value = name;
                            modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                            metaDataParam.Value = encodedupdatedString;
                            command.Parameters.Add(email_id_param);
                            command.Parameters.Add(modified);
                            command.Parameters.Add(metaDataParam);
                            int iAffectedRecords = command.ExecuteNonQuery();

                            if (!(iAffectedRecords < 1))
                            {
                                toreturn = true;
                            }
                            else
                            {
                                toreturn = false;
                            }
                        }
                   
                
            }
            catch (Exception ex)
            {
                // Rolls back the caller's transaction and sets the caller's variable to null
                // through ref, so the caller must check for null before using it.
                if (transaction != null)
                {
                    transaction.Rollback();
                    KHelper.fnCaptureInfoToLogs("89. rolling back",false,"");
                    transaction = null;
                }
                toreturn = false;
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                toreturn = false;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
            }
            return toreturn;
        }


        /// <summary>
        /// Deletes the owner's entry for referenceno from the owner's metadata file; the entry must
        /// have lid equal to strLoginID. If any signatory has already signed, the entry is kept,
        /// moved to the end and given docstatus Deleted; otherwise it is removed. Returns true only
        /// when a matching entry was handled. No match returns false with an empty strError, and
        /// exceptions return false with a message.
        /// </summary>
        public static bool fnDeleteDocumentMetaData(string strIndividualFolderPath, string strLoginID, string referenceno, out string strError)
        {
            bool toreturn = false;
            strError = "";
            try
            {

                string strsecureSignMetaDataFilePath = Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");
                if (File.Exists(strsecureSignMetaDataFilePath))
                {
                    string strsecuresignmetadata = File.ReadAllText(strsecureSignMetaDataFilePath);
                    string file = string.Empty;
                    // The decrypt result is ignored. An empty result fails LoadXml and reaches the
                    // catch.
                    SymmIOS.Decrypt(strsecuresignmetadata, Constants.IOSEXCHANGE, ref file);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(file);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    if (metadatalist.Count > 0)
                    {
                        for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                        {
                            XmlNode metadataInf = metadatalist.Item(mdindex);
                            if (metadataInf["docreference"] != null && metadataInf["lid"] != null)
                            {
                                string docreferencevalue = metadataInf["docreference"].InnerText;
                                string ownervalue = metadataInf["lid"].InnerText;
                                // Both the reference and the owner must match (ignoring case), so
                                // only the owner's own entry can be deleted from this file.
                                if (docreferencevalue.Equals(referenceno, StringComparison.OrdinalIgnoreCase) && ownervalue.Equals(strLoginID, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode signatoriesInfo = metadataInf.SelectSingleNode("signatories");
                                    XmlNodeList signatoryInfoInfo = signatoriesInfo.SelectNodes("signatoryinfo");
                                    bool documentSigned = false;
                                    if (signatoryInfoInfo.Count > 0)
                                    {
                                        for (int sindex = 0; sindex < signatoryInfoInfo.Count; sindex++)
                                        {
                                            XmlNode signatorySingleInfo = signatoryInfoInfo.Item(sindex);
                                            // Every signatoryinfo scanned must have hassigned; the
                                            // scan stops at the first Yes.
                                            string signstatusvalue = signatorySingleInfo["hassigned"].InnerText;
                                            if (signstatusvalue.ToLower().Equals("yes"))
                                            {
                                                documentSigned = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (documentSigned)
                                    {
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        // The entry is detached first and appended again below
                                        // after its status changes, so it moves to the end of the
                                        // list. Without a docstatus element it is not appended
                                        // again, and it is gone just as in the unsigned case.
                                        root1.RemoveChild(metadataInf);
                                        doc.ReplaceChild(root1, root);
                                        XmlNode docStatus = metadataInf.SelectSingleNode("docstatus");
                                        XmlNode docStatus1 = metadataInf.SelectSingleNode("docstatus");
                                        if (docStatus != null)
                                        {
                                            docStatus.InnerText = "Deleted";
                                            metadataInf.ReplaceChild(docStatus, docStatus1);
                                            root1.AppendChild(metadataInf);
                                            doc.ReplaceChild(root1, root);
                                        }
                                    }
                                    else
                                    {
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        root1.RemoveChild(metadataInf);
                                        doc.ReplaceChild(root1, root);
                                    }

                                    // Plain XML is saved, then KHelper.EncryptFileData is applied
                                    // to the file.
                                    doc.Save(strsecureSignMetaDataFilePath);
                                    KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                                    toreturn = true;
                                    // Stops at the first matching entry.
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    strError = "Can not delete document , file: " + strsecureSignMetaDataFilePath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to delete document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                // Exceptions become false with a generic message; nothing is rethrown.
                return false;
            }
          
            return toreturn;
        }

        /// <summary>
        /// Applies the delete rule to each listed signatory's securesign row. The entry for
        /// referenceno is moved to the end with docstatus Deleted when anyone has signed, or
        /// removed otherwise. No transaction is used, so rows already written stay changed if a
        /// later one fails. The return reflects the last row that had a matching entry. The
        /// caller's connection is closed in finally.
        /// </summary>
        public static bool fnDeleteSignatoryDocumnetMetadata(string referenceno, out string strError, MySqlConnection connection,string strsignatorylist)
        {
            bool toreturn = false;
            strError = "";
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;            
            string commandText = "";
            try
            {
                // RemoveEmptyEntries drops empty names, so a list with a trailing comma such as
                // a,b, gives two names. Spaces are not trimmed, so a, b gives a second name that
                // starts with a space.
                List<string> signatorylist = strsignatorylist.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                for (int i = 0; i < signatorylist.Count; i++)
                {
                    string name = signatorylist[i];
                    // A reader left open by the previous iteration, when that row was not found,
                    // is closed before the next query.
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }
                    commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                    command = new MySqlCommand(commandText, connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                    mysqlDataReader = command.ExecuteReader();
                    // When this signatory has no row, strError is set and the loop moves on to the
                    // next signatory.
                    if (mysqlDataReader.Read())
                    {
                        string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                        if (mysqlDataReader != null)
                        {
                            mysqlDataReader.Close();
                            mysqlDataReader = null;
                        }

                        string file = string.Empty;
                        SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref file);

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(file);
                       
                            
                        XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                        if (metadatalist.Count > 0)
                        {
                            for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                            {
                                XmlNode metadataInf = metadatalist.Item(mdindex);
                                if (metadataInf["docreference"] != null)
                                {
                                    string docreferencevalue = metadataInf["docreference"].InnerText;
                                    // The match uses only the reference, not the owner.
                                    if (docreferencevalue.Equals(referenceno, StringComparison.OrdinalIgnoreCase))
                                    {
                                        XmlNode signatoriesInfo = metadataInf.SelectSingleNode("signatories");
                                        XmlNodeList signatoryInfoInfo = signatoriesInfo.SelectNodes("signatoryinfo");
                                        bool documentSigned = false;
                                        if (signatoryInfoInfo.Count > 0)
                                        {
                                            for (int sindex = 0; sindex < signatoryInfoInfo.Count; sindex++)
                                            {
                                                XmlNode signatorySingleInfo = signatoryInfoInfo.Item(sindex);
                                                string signstatusvalue = signatorySingleInfo["hassigned"].InnerText;
                                                if (signstatusvalue.ToLower().Equals("yes"))
                                                {
                                                    documentSigned = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (documentSigned)
                                        {
                                            XmlNode root = doc.SelectSingleNode("/securedocument");
                                            XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                            root1.RemoveChild(metadataInf);
                                            doc.ReplaceChild(root1, root);
                                            XmlNode docStatus = metadataInf.SelectSingleNode("docstatus");
                                            XmlNode docStatus1 = metadataInf.SelectSingleNode("docstatus");
                                            if (docStatus != null)
                                            {
                                                docStatus.InnerText = "Deleted";
                                                metadataInf.ReplaceChild(docStatus, docStatus1);
                                                root1.AppendChild(metadataInf);
                                                doc.ReplaceChild(root1, root);
                                            }
                                        }
                                        else
                                        {
                                            XmlNode root = doc.SelectSingleNode("/securedocument");
                                            XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                            root1.RemoveChild(metadataInf);
                                            doc.ReplaceChild(root1, root);
                                        }
                                        string strUpdatedGroupXML = SymmIOS.Encrypt(doc.InnerXml, Constants.IOSEXCHANGE);
                                        byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);

                                        
                                        string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                        command = new MySqlCommand();
                                        command.Connection = connection;
                                        command.CommandText = commandText2;
                                        MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                        MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                        MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                        email_id_param.Value = name;
                                        modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                        metaDataParam.Value = encodedupdatedString;
                                        command.Parameters.Add(email_id_param);
                                        command.Parameters.Add(modified);
                                        command.Parameters.Add(metaDataParam);
                                        // Runs without a transaction, so each signatory row is
                                        // written on its own.
                                        int iAffectedRecords = command.ExecuteNonQuery();


                                        if (!(iAffectedRecords < 1))
                                        {


                                            toreturn = true;
                                        }
                                        else
                                        {

                                            toreturn = false;
                                        }

                                        // Only the first matching entry per row is changed.
                                        break;
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        strError = "Unable to delete document from signatory";
                    }
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to delete document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                // Exceptions return false and are not rethrown; earlier rows keep their changes.
                return false;
            }           
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (connection != null)
                {

                    connection.Close();
                    connection = null;
                }
            }
            return toreturn;
        }


        /// <summary>
        /// Marks the entry for referenceno as Recalled in each listed signatory's securesign row
        /// and moves it to the end of that row's list, whether or not anyone has signed. Rows are
        /// written one by one without a transaction. The return reflects the last row with a
        /// matching entry, and the caller's connection is closed.
        /// </summary>
        public static bool fnRecallSignatoryDocumnetMetadata(string referenceno, out string strError, MySqlConnection connection, string strsignatorylist)
        {
            bool toreturn = false;
            strError = "";

            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;
         
            string commandText = "";
          
            try
            {

                List<string> signatorylist = strsignatorylist.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                for (int i = 0; i < signatorylist.Count; i++)
                {
                    string name = signatorylist[i];

                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }
                    commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                    command = new MySqlCommand(commandText, connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                    mysqlDataReader = command.ExecuteReader();
                    if (mysqlDataReader.Read())
                    {
                        string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                        if (mysqlDataReader != null)
                        {
                            mysqlDataReader.Close();
                            mysqlDataReader = null;
                        }

                        string file = string.Empty;
                        SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref file);

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(file);

                        XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                        if (metadatalist.Count > 0)
                        {
                            for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                            {
                                XmlNode metadataInf = metadatalist.Item(mdindex);
                                if (metadataInf["docreference"] != null)
                                {
                                    string docreferencevalue = metadataInf["docreference"].InnerText;
                                    
                                        // signatories is looked up for every entry with
                                        // docreference before the reference is compared. Any such
                                        // entry lacking it throws, even when it is not the one
                                        // being recalled.
                                        XmlNode signatoriesInfo = metadataInf.SelectSingleNode("signatories");
                                        XmlNodeList signatoryInfoInfo = signatoriesInfo.SelectNodes("signatoryinfo");
                                    if (docreferencevalue.Equals(referenceno, StringComparison.OrdinalIgnoreCase))
                                    {
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        // The entry is detached, its status set and it is
                                        // re-appended, so the recalled entry moves to the end.
                                        // Without docstatus it is dropped from the row.
                                        root1.RemoveChild(metadataInf);
                                        doc.ReplaceChild(root1, root);
                                        XmlNode docStatus = metadataInf.SelectSingleNode("docstatus");
                                        XmlNode docStatus1 = metadataInf.SelectSingleNode("docstatus");
                                        if (docStatus != null)
                                        {
                                            docStatus.InnerText = "Recalled";
                                            metadataInf.ReplaceChild(docStatus, docStatus1);
                                            root1.AppendChild(metadataInf);
                                            doc.ReplaceChild(root1, root);
                                        }
                                        // The row is rewritten with the whole document
                                        // re-encrypted.
                                        string strUpdatedGroupXML = SymmIOS.Encrypt(doc.InnerXml, Constants.IOSEXCHANGE);
                                        byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);


                                        string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                        command = new MySqlCommand();
                                        command.Connection = connection;
                                        command.CommandText = commandText2;
                                        MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                        MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                        MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                        email_id_param.Value = name;
                                        modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                        metaDataParam.Value = encodedupdatedString;
                                        command.Parameters.Add(email_id_param);
                                        command.Parameters.Add(modified);
                                        command.Parameters.Add(metaDataParam);
                                        int iAffectedRecords = command.ExecuteNonQuery();


                                        if (!(iAffectedRecords < 1))
                                        {


                                            toreturn = true;
                                        }
                                        else
                                        {

                                            toreturn = false;
                                        }

                                        break;
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        // This signatory has no row, so strError is set and the loop continues.
                        strError = "Unable to delete document from signatory";
                    }

                }
            }           
            catch (Exception ex)
            {
                strError = "Unable to delete document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                return false;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (connection != null)
                {

                    connection.Close();
                    connection = null;
                }
            }
            return toreturn;
        }


        /// <summary>
        /// Marks the owner's entry for referenceno, with lid equal to strLoginID, as Recalled in
        /// the owner's file and moves it to the end. The file is saved and true returned whenever
        /// the file exists and parses, even if no entry matched, so true does not prove a recall
        /// happened.
        /// </summary>
        public static bool fnRecallDocumentMetaData(string strIndividualFolderPath, string strLoginID, string referenceno, out string strError)
        {
            bool toreturn = false;
            strError = "";
            try
            {

                string strsecureSignMetaDataFilePath = Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");
                if (File.Exists(strsecureSignMetaDataFilePath))
                {
                    string strsecuresignmetadata = File.ReadAllText(strsecureSignMetaDataFilePath);
                    string file = string.Empty;
                    SymmIOS.Decrypt(strsecuresignmetadata, Constants.IOSEXCHANGE, ref file);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(file);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    if (metadatalist.Count > 0)
                    {
                        for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                        {
                            XmlNode metadataInf = metadatalist.Item(mdindex);

                            if (metadataInf["docreference"] != null && metadataInf["lid"] != null)
                            {
                                string docreferencevalue = metadataInf["docreference"].InnerText;
                                string ownervalue = metadataInf["lid"].InnerText;
                                if (docreferencevalue.Equals(referenceno, StringComparison.OrdinalIgnoreCase) && ownervalue.Equals(strLoginID, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode signatoriesInfo = metadataInf.SelectSingleNode("signatories");
                                    // The matching entry must have signatories, or the SelectNodes
                                    // call on the null result throws.
                                    XmlNodeList signatoryInfoInfo = signatoriesInfo.SelectNodes("signatoryinfo");
                                    
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        // The entry is detached first and re-appended with the new
                                        // status; without docstatus it is removed instead.
                                        root1.RemoveChild(metadataInf);
                                        doc.ReplaceChild(root1, root);
                                        XmlNode docStatus = metadataInf.SelectSingleNode("docstatus");
                                        XmlNode docStatus1 = metadataInf.SelectSingleNode("docstatus");
                                        if (docStatus != null)
                                        {
                                            docStatus.InnerText = "Recalled";
                                            metadataInf.ReplaceChild(docStatus, docStatus1);
                                            root1.AppendChild(metadataInf);
                                            doc.ReplaceChild(root1, root);
                                        
                                    }

                                    break;
                                }
                            }
                        }
                    }
                    // Saved outside the entry loop, so this runs even when nothing matched.
                    doc.Save(strsecureSignMetaDataFilePath);
                    KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                    toreturn = true;
                }
                else
                {
                    strError = "Can not recall document , file: " + strsecureSignMetaDataFilePath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to Recall Document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                // Exceptions return false with a message; nothing is rethrown.
                return false;
            }
            finally
            { }
            return toreturn;
        }

        /// <summary>
        /// Adds a new entry to the owner's file, with xmlparameter as the inner XML of a metadata
        /// element, creating the folders and file when needed. The login id is lowercased, so these
        /// files always live under a lowercase folder name. No check is made for an existing entry
        /// with the same reference. A decryption failure returns false with strError; other
        /// exceptions are logged and rethrown.
        /// </summary>
        public static bool fnSaveDocumentMetaData(string strIndividualFolderPath, string strLoginID, string xmlparameter, string docRefNo, List<string> signatories, out string strError)
        {
            bool toreturn = false;
            strError = "";

            try
            {
                strLoginID = strLoginID.ToLower();


                string strsecureSignMetaDataFilePath = Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");

                // Creates each folder level in turn.
                if (!Directory.Exists(strIndividualFolderPath))
                {
                    Directory.CreateDirectory(strIndividualFolderPath);
                }

                if (!Directory.Exists(Path.Combine(strIndividualFolderPath, strLoginID)))
                {
                    Directory.CreateDirectory(Path.Combine(strIndividualFolderPath, strLoginID));
                }
                if (!Directory.Exists(Path.Combine(strIndividualFolderPath, strLoginID, "Created")))
                {
                    Directory.CreateDirectory(Path.Combine(strIndividualFolderPath, strLoginID, "Created"));
                }
                if (File.Exists(strsecureSignMetaDataFilePath))
                {

                    // Waits, with no pause, until the file can be opened exclusively, then does
                    // one read-modify-write and leaves through the break. If the file never frees
                    // up, the call does not return.
                    while (true)
                    {
                        if (CheckIfFileIsBeingUsed(strsecureSignMetaDataFilePath))
                        {

                        }
                        else
                        {
                            string strsecuresignmetadata = File.ReadAllText(strsecureSignMetaDataFilePath);
                            string file = string.Empty;
                            if (!SymmIOS.Decrypt(strsecuresignmetadata, Constants.IOSEXCHANGE, ref file))
                            {
                                strError = "Unable to save document";
                                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                            }
                            else
                            {

                                XmlDocument doc = new XmlDocument();
                                
                                // The test is on the encrypted text. An empty file leaves doc
                                // empty, so the branch below writes a fresh document.
                                if (!string.IsNullOrEmpty(strsecuresignmetadata))
                                {
                                    doc.LoadXml(file);
                                }
                                XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                                if (metadatalist.Count > 0)
                                {
                                    //Create Metadata
                                    XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                    // Setting InnerXml parses xmlparameter as a fragment, so
                                    // malformed text throws here. The fresh-file branches below
                                    // concatenate it without parsing.
                                    metadataInfo.InnerXml = xmlparameter;
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    root1.AppendChild(metadataInfo);
                                    doc.ReplaceChild(root1, root);
                                    // doc.Save overwrites the file with plain XML, and
                                    // KHelper.EncryptFileData is then applied to it.
                                    doc.Save(strsecureSignMetaDataFilePath);
                                    KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                                    toreturn = true;
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(strsecuresignmetadata))
                                    {
                                        // Used when the file exists but is empty: a new root with
                                        // one entry is written.
                                        string newcontent = "<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>";
                                        File.WriteAllText(strsecureSignMetaDataFilePath, newcontent);
                                        KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                                        toreturn = true;
                                    }
                                    else
                                    {
                                        XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                        metadataInfo.InnerXml = xmlparameter;
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        root1.AppendChild(metadataInfo);
                                        doc.ReplaceChild(root1, root);
                                        doc.Save(strsecureSignMetaDataFilePath);
                                        KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                                        toreturn = true;
                                    }


                                }

                            }
                            break;
                        }
                    }
                }
                else
                {
                    //Create the whole thing 
                    string newcontent = "<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>";
                    // No file exists yet, so the root with one entry is written and then passed to
                    // KHelper.EncryptFileData.
                    File.WriteAllText(strsecureSignMetaDataFilePath, newcontent);
                    KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                    toreturn = true;
                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
        
            return toreturn;
        }

        /// <summary>
        /// Appends the entry xmlparameter to each listed signatory's securesign row, inserting a
        /// row for anyone who has none, without a transaction. The return reflects the last
        /// signatory processed, and an empty list returns false. On success, a log row is written
        /// when action, machine_name and machine_ip are all given. Exceptions are logged and return
        /// false, and the caller's connection is closed in finally.
        /// </summary>
        public static bool fnSaveSignatoriesMetaData(string strIndividualFolderPath, string strLoginID, string xmlparameter, string docRefNo, List<string> signatories, out string strError,MySqlConnection connection,string action,string machine_ip,string machine_name)
        {
            bool toreturn = false;            
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;
            string commandText = "";

            strError = "";
            try
            {
                strLoginID = strLoginID.ToLower();

                foreach (string signatory in signatories)
                {
                    // Closes a reader left open by the previous signatory, for example after a
                    // decryption failure.
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }
                    // Signatory emails are lowercased, so inserted rows use lower case.
                    string name = signatory.ToLower();

                    commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                    command = new MySqlCommand(commandText, connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                    mysqlDataReader = command.ExecuteReader();
                    if (mysqlDataReader.Read())
                    {
                        string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                        
                        string strGroupsXML = string.Empty;
                        // A decryption failure sets strError, skips this signatory and keeps the
                        // previous return value.
                        if (!SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML))
                        {
                            strError = "Unable to save document metadata for signatories";
                            KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                        }
                        else
                        {
                            bool dofurthermodification = false;
                            XmlDocument doc = new XmlDocument();
                            string content = "";
                            // The test is on the encrypted text; if it is non-empty, the decrypted
                            // text must parse as XML.
                            if (!string.IsNullOrEmpty(fileTobeChecked))
                            {
                                doc.LoadXml(strGroupsXML);
                            }
                            XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                            if (metadatalist.Count > 0)
                            {
                                XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                metadataInfo.InnerXml = xmlparameter;
                                XmlNode root = doc.SelectSingleNode("/securedocument");
                                XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                root1.AppendChild(metadataInfo);
                                doc.ReplaceChild(root1, root);
                                content = doc.InnerXml;
                                dofurthermodification = true;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(strGroupsXML))
                                {
                                    content = "<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>";
                                    dofurthermodification = true;
                                }
                                else
                                {
                                    XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                    metadataInfo.InnerXml = xmlparameter;
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    root1.AppendChild(metadataInfo);
                                    doc.ReplaceChild(root1, root);
                                    content = doc.InnerXml;
                                    dofurthermodification = true;
                                }


                            }
                            if (dofurthermodification)
                            {
                                // The reader from the SELECT is closed only now, before the UPDATE
                                // can run on the same connection.
                                if (mysqlDataReader != null)
                                {
                                    mysqlDataReader.Close();
                                    mysqlDataReader = null;
                                }

                                string strUpdatedGroupXML = SymmIOS.Encrypt(content, Constants.IOSEXCHANGE);
                                byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);
                                
                                string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                command = new MySqlCommand();
                                command.Connection = connection;
                                command.CommandText = commandText2;
                                MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                email_id_param.Value = name;
                                modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                metaDataParam.Value = encodedupdatedString;
                                command.Parameters.Add(email_id_param);
                                command.Parameters.Add(modified);
                                command.Parameters.Add(metaDataParam);
                                int iAffectedRecords = command.ExecuteNonQuery();


                                if (!(iAffectedRecords < 1))
                                {


                                    toreturn = true;
                                }
                                else
                                {

                                    toreturn = false;
                                }

                            }

                        }
                    }
                    else
                    {
                        if(mysqlDataReader != null)
                        {
                            mysqlDataReader.Close();
                            mysqlDataReader = null;
                        }
                        // This signatory has no row, so a new row holds just this entry.
                        string newcontent = "<securedocument><metadata>" + xmlparameter + "</metadata></securedocument>";
                        string strUpdatedGroupXML = SymmIOS.Encrypt(newcontent, Constants.IOSEXCHANGE);
                        byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);
                        command = new MySqlCommand();
                        command.Connection = connection;
                        command.CommandText = "INSERT INTO securesign (email_id, metadata, modified) VALUES (?email_id, ?metadata, ?modified);";

                        // The email parameter is declared VarChar with size 256.
                        MySqlParameter email_id_param = new MySqlParameter("?email_id", MySqlDbType.VarChar, 256);
                        MySqlParameter modified = new MySqlParameter("?modified", MySqlDbType.DateTime);
                        MySqlParameter metaDataParam = new MySqlParameter("?metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                        email_id_param.Value = name;
                        modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                        metaDataParam.Value = encodedupdatedString;
                        command.Parameters.Add(email_id_param);
                        command.Parameters.Add(modified);
                        command.Parameters.Add(metaDataParam);
                        int iAffectedRecords = command.ExecuteNonQuery();

                        if (iAffectedRecords > 0)
                        {
                            toreturn = true;
                        }
                        else
                        {
                            toreturn = false;
                        }
                    }
                }

                // Logs once for the whole call, under the owner's login, with the entry XML as
                // details.
                if (toreturn)
                {
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }
                    if (!string.IsNullOrWhiteSpace(action) && !string.IsNullOrWhiteSpace(machine_name) && !string.IsNullOrWhiteSpace(machine_ip))
                    {
                        make_entry_in_transactions_for_optimization(strLoginID, xmlparameter, action, machine_name, machine_ip,connection);
                    }
                }
            }
            catch (Exception ex)
            {
                // strError and false replace the exception; rows already written stay written.
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                strError = "Unable to save document metadata for signatories";
                toreturn = false;
            }
            finally
            { 
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (connection != null)
                {

                    connection.Close();
                    connection = null;
                }
            }
            return toreturn;
        }

        /// <summary>
        /// Writes xmlparameter as text to
        /// &lt;folder&gt;/&lt;login&gt;/Created/&lt;docRefNo&gt;_stampinfo.xml, replacing any
        /// earlier content, then applies KHelper.EncryptFileData to it. The login is lowercased,
        /// folders are created as needed, and docRefNo becomes part of the file name as given.
        /// Exceptions are logged and rethrown; otherwise the return is true.
        /// </summary>
        public static bool fnSaveDocumentStampInfo(string strIndividualFolderPath, string strLoginID, string xmlparameter, string docRefNo, out string strError)
        {
            bool toreturn = false;
            strError = "";
            try
            {
                strLoginID = strLoginID.ToLower();

                string strTobePlacedPath = Path.Combine(strIndividualFolderPath, strLoginID, "Created", docRefNo + "_stampinfo.xml");

                if (!Directory.Exists(strIndividualFolderPath))
                {
                    Directory.CreateDirectory(strIndividualFolderPath);
                }

                if (!Directory.Exists(Path.Combine(strIndividualFolderPath, strLoginID)))
                {
                    Directory.CreateDirectory(Path.Combine(strIndividualFolderPath, strLoginID));
                }
                if (!Directory.Exists(Path.Combine(strIndividualFolderPath, strLoginID, "Created")))
                {
                    Directory.CreateDirectory(Path.Combine(strIndividualFolderPath, strLoginID, "Created"));
                }
                // Spins until the file can be opened exclusively. A missing file counts as free,
                // so the first save goes straight through.
                while (true)
                {
                    if (CheckIfFileIsBeingUsed(strTobePlacedPath))
                    {

                    }
                    else
                    {
                        File.WriteAllText(strTobePlacedPath, xmlparameter);
                        break;
                    }

                }
                KHelper.EncryptFileData(strTobePlacedPath);
                toreturn = true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            return toreturn;
        }


        /// <summary>
        /// Reads the stamp file that fnSaveDocumentStampInfo wrote for this owner and reference,
        /// and returns its decrypted text. The owner is lowercased to match how it was saved. The
        /// decryption result is ignored, so a failure returns an empty string. A missing file
        /// throws FileNotFoundException, which is logged and rethrown, and strError is always
        /// empty.
        /// </summary>
        public static string fnGetDocumentStampInfo(string strIndividualFolderPath,string owner, string docRefNo,out string strError)
        {
            strError = "";
            try
            {
                string DecryptedStampInfoXML = string.Empty;
                owner = owner.ToLower();
                string stampingInfoFile = Path.Combine(strIndividualFolderPath, owner, "Created", docRefNo + "_stampinfo.xml");               
                string strstampingfileenc = File.ReadAllText(stampingInfoFile);
               
                SymmIOS.Decrypt(strstampingfileenc, Constants.IOSEXCHANGE, ref DecryptedStampInfoXML);
                return DecryptedStampInfoXML;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
        }

        /// <summary>
        /// Replaces the owner's entry for referenceno with strxml and copies strxml into the
        /// signatories' ToBeSigned files on disk. It does so only when nobody has signed yet or the
        /// entry's docstatus is Recalled; otherwise strError says it is already signed and false is
        /// returned. An owner file with no entries gets strxml appended. While nobody has signed,
        /// the entry is also removed from the ToBeSigned files of deletedsignatories. Exceptions
        /// return false with a message.
        /// </summary>
        public static bool fnEditDocumentMetaData(string strIndividualFolderPath, string strxml, string strLoginID, 
            string referenceno, List<string> signatories,List<string> deletedsignatories, out string strError)
        {
            bool toreturn = false;
            strError = "";
            try
            {
                strLoginID = strLoginID.ToLower();
                string strsecureSignMetaDataFilePath = Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");
                bool hasSignatureStarted = false;
                string statusvalue = string.Empty;
                if (File.Exists(strsecureSignMetaDataFilePath))
                {
                    string strsecuresignmetadata = File.ReadAllText(strsecureSignMetaDataFilePath);
                    string file = string.Empty;
                    SymmIOS.Decrypt(strsecuresignmetadata, Constants.IOSEXCHANGE, ref file);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(file);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    if (metadatalist.Count > 0)
                    {
                        for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                        {
                            XmlNode metadataInf = metadatalist.Item(mdindex);

                            // Every entry with docreference and lid must have docstatus, which is
                            // read before the reference is compared. statusvalue ends as the
                            // matched entry's status, or as the last scanned one if none matched.
                            if (metadataInf["docreference"] != null && metadataInf["lid"] != null)
                            {
                                string docreferencevalue = metadataInf["docreference"].InnerText;
                                string ownervalue = metadataInf["lid"].InnerText;
                                statusvalue = metadataInf["docstatus"].InnerText;
                                if (docreferencevalue.ToLower().Equals(referenceno.ToLower()) && ownervalue.ToLower().Equals(strLoginID.ToLower()))
                                {
                                    XmlNode signatoriesInfo = metadataInf.SelectSingleNode("signatories");
                                    XmlNodeList signatoryInfoInfo = signatoriesInfo.SelectNodes("signatoryinfo");
                                    if (signatoryInfoInfo.Count > 0)
                                    {
                                        for (int sindex = 0; sindex < signatoryInfoInfo.Count; sindex++)
                                        {
                                            XmlNode signatorySingleInfo = signatoryInfoInfo.Item(sindex);
                                            string signatoryEmail = signatorySingleInfo["signatoryname"].InnerText;
                                            string signstatusvalue = signatorySingleInfo["hassigned"].InnerText;
                                            // A single Yes counts as signing having started.
                                            if (signstatusvalue.ToLower().Equals("yes"))
                                            {
                                                hasSignatureStarted = true;
                                                break;
                                            }
                                        }
                                    }
                                    // Equivalent to: nobody has signed, or docstatus is Recalled
                                    // (ignoring case). For example, one signatory Yes with status
                                    // In Progress refuses the edit.
                                    if (!hasSignatureStarted || (hasSignatureStarted && statusvalue.Equals("Recalled", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        XmlNode nodetobechanged = metadataInf;
                                        XmlNode nodetobereplaced = metadataInf;
                                        if (nodetobechanged != null)
                                        {
                                            // Setting InnerXml replaces all of the entry's
                                            // children with the parsed strxml. The ReplaceChild
                                            // calls that follow pass the same node twice and leave
                                            // the tree shape as it was.
                                            nodetobechanged.InnerXml = strxml;
                                            root1.ReplaceChild(nodetobechanged, nodetobereplaced);
                                            doc.ReplaceChild(root1, root);
                                            doc.Save(strsecureSignMetaDataFilePath);
                                            KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                                            toreturn = true;
                                        }
                                    }
                                    else
                                    {
                                        strError = "Can not edit document as its already signed.";
                                        // Returns false with strError at once, before any
                                        // signatory file is touched.
                                        return toreturn;
                                    }

                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // An owner file without entries gets strxml as a new entry, which the
                        // signatory step below can then find by reference and lid.
                        XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                        metadataInfo.InnerXml = strxml;
                        XmlNode root = doc.SelectSingleNode("/securedocument");
                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                        root1.AppendChild(metadataInfo);
                        doc.ReplaceChild(root1, root);
                        doc.Save(strsecureSignMetaDataFilePath);
                        KHelper.EncryptFileData(strsecureSignMetaDataFilePath);
                        toreturn = true;
                    }

                    // Same condition as above. When no entry matched, hasSignatureStarted stays
                    // false and this still runs. It finds the new or replaced entry by
                    // docreference and lid, so strxml must keep both for the copy to signatories
                    // to happen.
                    if (!hasSignatureStarted || (hasSignatureStarted && statusvalue.Equals("Recalled", StringComparison.OrdinalIgnoreCase)))
                    {
                        metadatalist = doc.SelectNodes("/securedocument/metadata");
                        if (metadatalist.Count > 0)
                        {
                            for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                            {
                                XmlNode metadataInf = metadatalist.Item(mdindex);
                                if (metadataInf["docreference"] != null && metadataInf["lid"] != null)
                                {
                                    string docreferencevalue = metadataInf["docreference"].InnerText;
                                    string ownervalue = metadataInf["lid"].InnerText;
                                    if (docreferencevalue.ToLower().Equals(referenceno.ToLower()) && ownervalue.ToLower().Equals(strLoginID.ToLower()))
                                    {
                                        // The entry must have signtype, since its InnerText is
                                        // read after each signatory.
                                        XmlNode signtype = metadataInf.SelectSingleNode("signtype");
                                        XmlNode signatoriesInfo = metadataInf.SelectSingleNode("signatories");
                                        XmlNodeList signatoryInfoInfo = signatoriesInfo.SelectNodes("signatoryinfo");
                                        if (signatoryInfoInfo.Count > 0)
                                        {
                                            for (int sindex = 0; sindex < signatoryInfoInfo.Count; sindex++)
                                            {
                                                XmlNode signatorySingleInfo = signatoryInfoInfo.Item(sindex);
                                                string signatoryEmail = signatorySingleInfo["signatoryname"].InnerText;
                                                signatoryEmail = signatoryEmail.ToLower();

                                                // Each signatory's file is <folder>/<email
                                                // lowercased>/ToBeSigned/metadata.xml, separate from
                                                // the securesign rows the other methods use.
                                                string secureSignMetaDataFilePathsignatoryEmail = Path.Combine(strIndividualFolderPath, signatoryEmail, "ToBeSigned", "metadata.xml");


                                                if (!Directory.Exists(Path.Combine(strIndividualFolderPath, signatoryEmail)))
                                                {
                                                    Directory.CreateDirectory(Path.Combine(strIndividualFolderPath, signatoryEmail));
                                                }
                                                if (!Directory.Exists(Path.Combine(strIndividualFolderPath, signatoryEmail, "ToBeSigned")))
                                                {
                                                    Directory.CreateDirectory(Path.Combine(strIndividualFolderPath, signatoryEmail, "ToBeSigned"));
                                                }
                                                if (File.Exists(secureSignMetaDataFilePathsignatoryEmail))
                                                {
                                                    string signatorymetadatastr = File.ReadAllText(secureSignMetaDataFilePathsignatoryEmail);
                                                    string signatorymetadataDecryptedMetadata = string.Empty;
                                                    // Decrypt's result is ignored. An empty result fails
                                                    // LoadXml and ends in the catch.
                                                    SymmIOS.Decrypt(signatorymetadatastr, Constants.IOSEXCHANGE, ref signatorymetadataDecryptedMetadata);

                                                    XmlDocument signatorMetadatadoc = new XmlDocument();
                                                    signatorMetadatadoc.LoadXml(signatorymetadataDecryptedMetadata);
                                                    XmlNodeList signatorymetadatalist = signatorMetadatadoc.SelectNodes("/securedocument/metadata");
                                                    if (signatorymetadatalist.Count > 0)
                                                    {
                                                        bool issignatoryFound = false;
                                                        // Every entry in the signatory's file with this
                                                        // reference is replaced, not only the first.
                                                        for (int mdindexsignatory = 0; mdindexsignatory < signatorymetadatalist.Count; mdindexsignatory++)
                                                        {
                                                            XmlNode signatorymetadataInf = signatorymetadatalist.Item(mdindexsignatory);
                                                            if (signatorymetadataInf["docreference"] != null)
                                                            {
                                                                string signatorydocreferencevalue = signatorymetadataInf["docreference"].InnerText;
                                                                if (signatorydocreferencevalue.Equals(referenceno, StringComparison.OrdinalIgnoreCase))
                                                                {
                                                                    XmlNode root = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                                    XmlNode root1 = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                                    XmlNode nodetobechanged = signatorymetadataInf;
                                                                    XmlNode nodetobereplaced = signatorymetadataInf;
                                                                    if (nodetobechanged != null)
                                                                    {
                                                                        nodetobechanged.InnerXml = strxml;
                                                                        root1.ReplaceChild(nodetobechanged, nodetobereplaced);
                                                                        signatorMetadatadoc.ReplaceChild(root1, root);
                                                                        signatorMetadatadoc.Save(secureSignMetaDataFilePathsignatoryEmail);
                                                                        KHelper.EncryptFileData(secureSignMetaDataFilePathsignatoryEmail);
                                                                        toreturn = true;
                                                                        issignatoryFound = true;
                                                                    }

                                                                }
                                                            }

                                                        }
                                                        // When the file has no entry with this reference
                                                        // yet, strxml is appended.
                                                        if (!issignatoryFound)
                                                        {
                                                            XmlNode metadataInfosignatory = signatorMetadatadoc.CreateNode(XmlNodeType.Element, "metadata", "");
                                                            metadataInfosignatory.InnerXml = strxml;
                                                            XmlNode root = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                            XmlNode root1 = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                            root1.AppendChild(metadataInfosignatory);
                                                            signatorMetadatadoc.ReplaceChild(root1, root);
                                                            signatorMetadatadoc.Save(secureSignMetaDataFilePathsignatoryEmail);
                                                            KHelper.EncryptFileData(secureSignMetaDataFilePathsignatoryEmail);
                                                            toreturn = true;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        XmlNode metadataInfosignatory = signatorMetadatadoc.CreateNode(XmlNodeType.Element, "metadata", "");
                                                        metadataInfosignatory.InnerXml = strxml;
                                                        XmlNode root = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                        XmlNode root1 = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                        root1.AppendChild(metadataInfosignatory);
                                                        signatorMetadatadoc.ReplaceChild(root1, root);
                                                        signatorMetadatadoc.Save(secureSignMetaDataFilePathsignatoryEmail);
                                                        KHelper.EncryptFileData(secureSignMetaDataFilePathsignatoryEmail);
                                                        toreturn = true;
                                                    }
                                                }
                                                else
                                                {
                                                    //create
                                                    string newcontent = "<securedocument><metadata>" + strxml + "</metadata></securedocument>";
                                                    // When there is no file yet, it is written with one
                                                    // entry and then passed to KHelper.EncryptFileData.
                                                    File.WriteAllText(secureSignMetaDataFilePathsignatoryEmail, newcontent);
                                                    KHelper.EncryptFileData(secureSignMetaDataFilePathsignatoryEmail);
                                                    toreturn = true;
                                                }
                                                // For Sequential documents only the first signatory
                                                // is reached here.
                                                if (signtype.InnerText.Equals("Sequential", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    break;
                                                }

                                            }
                                        }



                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Removal from dropped signatories happens only when nobody has signed, unlike
                    // the copy step, which also runs for recalled documents.
                    if (!hasSignatureStarted)
                    {
                        //removing the person whose name has been removed

                        foreach (string delsigna in deletedsignatories)
                        {
                            // delsigna is used in the path as given, not lowercased, unlike the
                            // signatory emails above.
                            string secureSignMetaDataFilePathsignatoryEmail = Path.Combine(strIndividualFolderPath, delsigna, "ToBeSigned", "metadata.xml");
                            if (File.Exists(secureSignMetaDataFilePathsignatoryEmail))
                            {
                                string signatorymetadatastr = File.ReadAllText(secureSignMetaDataFilePathsignatoryEmail);
                                string signatorymetadataDecryptedMetadata = string.Empty;
                                SymmIOS.Decrypt(signatorymetadatastr, Constants.IOSEXCHANGE, ref signatorymetadataDecryptedMetadata);

                                XmlDocument signatorMetadatadoc = new XmlDocument();
                                signatorMetadatadoc.LoadXml(signatorymetadataDecryptedMetadata);
                                XmlNodeList signatorymetadatalist = signatorMetadatadoc.SelectNodes("/securedocument/metadata");
                                if (signatorymetadatalist.Count > 0)
                                {
                                    for (int mdindexsignatory = 0; mdindexsignatory < signatorymetadatalist.Count; mdindexsignatory++)
                                    {
                                        XmlNode signatorymetadataInf = signatorymetadatalist.Item(mdindexsignatory);


                                        if (signatorymetadataInf["docreference"] != null)
                                        {
                                            string signatorydocreferencevalue = signatorymetadataInf["docreference"].InnerText;
                                            if (signatorydocreferencevalue.Equals(referenceno, StringComparison.OrdinalIgnoreCase))
                                            {
                                                XmlNode root = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                XmlNode root1 = signatorMetadatadoc.SelectSingleNode("/securedocument");
                                                // Removes only the first entry with the reference
                                                // and saves at once.
                                                root1.RemoveChild(signatorymetadataInf);
                                                signatorMetadatadoc.ReplaceChild(root1, root);
                                                signatorMetadatadoc.Save(secureSignMetaDataFilePathsignatoryEmail);
                                                KHelper.EncryptFileData(secureSignMetaDataFilePathsignatoryEmail);
                                                toreturn = true;
                                                break;
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    strError = "Unable to edit document file:" + strsecureSignMetaDataFilePath + " not fount";
                }
            }
            catch (Exception ex)
            {
                strError = "Unable to edit document";
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                // Exceptions return false with a generic message; files already saved keep their
                // changes.
                return false;
            }
            return toreturn;
        }




        /// <summary>
        /// Mails every listed signatory that a document is shared for signing. The owner,
        /// reference, extension, file name and message come from secSignDoc, and the name and email
        /// from each signatory. Only the last mail's result is returned, and an empty list returns
        /// false. Exceptions are logged and swallowed, and the value reached so far is returned.
        /// </summary>
        public static bool fnNotifySignatoriesParallely(SecureSignDocument secSignDoc, List<SignatoryInfo> signatoriesToNotify)
        {
            bool toreturn = false;

            try
            {

                foreach (SignatoryInfo sigInfo in signatoriesToNotify)
                {
                    // put_document fills SignatoryName with the display name and SignatoryEmail
                    // with the address before calling this.
                    toreturn = KMailManager.sendMail_FileSharedforSigningNotification(secSignDoc.document_owner, secSignDoc.document_Reference, sigInfo.SignatoryName, sigInfo.SignatoryEmail, secSignDoc.document_file_extension,
                        secSignDoc.document_file_name, secSignDoc.document_message);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex,ex.Message, "");
            }
            return toreturn;
        }


        /// <summary>
        /// Same as fnNotifySignatoriesParallely, but calls the New mail method and also passes the
        /// sign method and siteName. siteName is passed to the exception log too.
        /// </summary>
        public static bool fnNotifySignatoriesParallelyNew(SecureSignDocument secSignDoc, List<SignatoryInfo> signatoriesToNotify,string siteName="")
        {
            bool toreturn = false;

            try
            {

                foreach (SignatoryInfo sigInfo in signatoriesToNotify)
                {
                    toreturn = KMailManager.sendMail_FileSharedforSigningNotificationNew(secSignDoc.document_owner,
                        secSignDoc.document_Reference, sigInfo.SignatoryName, sigInfo.SignatoryEmail,
                        secSignDoc.document_file_extension,
                        secSignDoc.document_file_name, secSignDoc.document_message, secSignDoc.sign_method,siteName: siteName);
                        
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, ex.Message,siteName);
            }
            return toreturn;
        }

        public string NotifySignatory()
        {
            string toreturn = string.Empty;
            return toreturn;
        }


        /// <summary>
        /// Reverses XML escaping for four entities, in the order quot, lt, gt, amp. Doing &amp;amp;
        /// last keeps escaped entities as text. For example, &amp;amp;lt; does not contain &amp;lt;
        /// at the lt step, so it becomes &amp;lt; at the amp step rather than &lt;. Other entities
        /// such as &amp;apos; are left alone, and a null input throws.
        /// </summary>
        public static string fnNormalizeStringToXML(string strXMLString)
        {
            string toreturn = strXMLString;
            /* Decode the &quot char */
            toreturn = toreturn.Replace("&quot;", "\"");


            /* Decode the < char */
            toreturn = toreturn.Replace("&lt;", "<");

            /* Decode the > char */
            toreturn = toreturn.Replace("&gt;", ">");

            /* Decode the & char */
            toreturn = toreturn.Replace("&amp;", "&");

            return toreturn;

        }
        /// <summary>
        /// Same as fnNormalizeStringToXML without the &amp;amp; step, so &amp;amp; stays escaped
        /// while quot, lt and gt are decoded.
        /// </summary>
        public static string fnNormalizeStringToXMLForampersand(string strXMLString)
        {
            string toreturn = strXMLString;
            /* Decode the &quot char */
            toreturn = toreturn.Replace("&quot;", "\"");


            /* Decode the < char */
            toreturn = toreturn.Replace("&lt;", "<");

            /* Decode the > char */
            toreturn = toreturn.Replace("&gt;", ">");

            return toreturn;

        }


        /// <summary>
        /// Links a push-notification ephemeral id to a user. When a user_notification row with that
        /// ephemeral_id has a non-empty email_id, its email is replaced; otherwise a new row is
        /// inserted. Returns the affected row count, rethrows errors, and closes the caller's
        /// connection.
        /// </summary>
        public static int update_device_id_for_pushnotification(string strIndividualFolder, string strUserID,string ephemeralid, MySqlConnection connection)
        {
            MySqlDataReader mysqlDataReader = null;
            MySqlCommand command = null;

            string commandText = "";
            int iAffectedRecords = 0;
            try
            {

                commandText = "SELECT * FROM user_notification WHERE ephemeral_id=@ephemeral_id";
                command = new MySqlCommand(commandText, connection);
                command.Parameters.Add("@ephemeral_id", MySqlDbType.VarChar).Value = ephemeralid;
                mysqlDataReader = command.ExecuteReader();
                string valueemail = "";
                // Only the first matching row is read. A null email_id becomes an empty string
                // through DBNull.ToString, which leads to the INSERT branch and a second row with
                // the same ephemeral_id, unless the table has a unique key on it.
                if (mysqlDataReader.Read())
                {
                    valueemail = mysqlDataReader["email_id"].ToString();
                }
                // The reader must be closed before the UPDATE or INSERT can run on the same
                // connection.
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (!string.IsNullOrEmpty(valueemail))
                {
                    commandText = "UPDATE user_notification SET email_id=@email_id, modified_date=@modified_date WHERE ephemeral_id=@ephemeral_id";
                    command = new MySqlCommand(commandText, connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strUserID;
                    // Dates are passed as UTC text in VarChar parameters.
                    command.Parameters.Add("@modified_date", MySqlDbType.VarChar).Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    command.Parameters.Add("@ephemeral_id", MySqlDbType.VarChar).Value = ephemeralid;
                    iAffectedRecords = command.ExecuteNonQuery();
                }
                else
                {
                    commandText = "INSERT INTO user_notification (ephemeral_id,email_id,created_date,modified_date) VALUES (@ephemeral_id,@email_id,@created_date,@modified_date)";
                    command = new MySqlCommand(commandText, connection);
                    command.Parameters.Add("@ephemeral_id", MySqlDbType.VarChar).Value = ephemeralid;
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strUserID;
                    command.Parameters.Add("@created_date", MySqlDbType.VarChar).Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    command.Parameters.Add("@modified_date", MySqlDbType.VarChar).Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    iAffectedRecords = command.ExecuteNonQuery();

                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (connection != null)
                {
                    // The caller's connection is closed here on every path.
                    connection.Close();
                }
            }
            return iAffectedRecords;
        }


        /// <summary>
        /// Returns every ephemeral_id linked to the user, matched ignoring case, each wrapped in
        /// its own ephemeral_id tag with no root element and no escaping. Two rows give
        /// &lt;ephemeral_id&gt;A&lt;/ephemeral_id&gt;&lt;ephemeral_id&gt;B&lt;/ephemeral_id&gt;,
        /// and none gives an empty string. The caller's connection is closed.
        /// </summary>
        public static string get_device_id_for_pushnotification(string strUserID,MySqlConnection connection)
        {
            MySqlDataReader mysqlDataReader = null;
            MySqlCommand command = null;

            string commandText = "";
            string strEphemeralIds = "";
            try
            {

                commandText = "SELECT * FROM user_notification WHERE Lower(email_id)=Lower(@email_id)";
                command = new MySqlCommand(commandText, connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strUserID;
                mysqlDataReader = command.ExecuteReader();
                while (mysqlDataReader.Read())
                {
                    strEphemeralIds = strEphemeralIds + "<ephemeral_id>" + mysqlDataReader["ephemeral_id"].ToString() + "</ephemeral_id>";
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return strEphemeralIds;
        }

        /// <summary>
        /// Save details for reporting
        /// </summary>
        public static bool make_entry_in_transactions_for_optimization(string strLoginID,  string metadata, string action, string machine_name, string machine_ip,
          MySqlConnection connection)
        {
            // Inserts one row into securesign_transactions with the login, action, UTC time,
            // machine details and a details text. It uses the caller's connection without a
            // transaction and leaves the connection open. Returns true when a row was inserted;
            // exceptions are logged and rethrown, which is why callers invoke it only after their
            // commit.
            bool toreturn = false;
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;

            string commandText = "";

            try
            {
                // Parameters are named with ? and bound by name, so the order in which they are
                // added need not match the column list.
                commandText = "INSERT INTO securesign_transactions (email, action, action_date, machine_ip, machine_name, details) VALUES (?email, ?action, ?action_date,?machine_ip,?machine_name,?details);";
                
               
                command = new MySqlCommand();
                command.CommandText = commandText;

                command.Connection = connection;
                MySqlParameter email = new MySqlParameter("?email", MySqlDbType.VarChar);
                MySqlParameter actiontype = new MySqlParameter("?action", MySqlDbType.VarChar);                
                MySqlParameter machine_ip_param = new MySqlParameter("?machine_ip", MySqlDbType.VarChar);
                MySqlParameter machine_name_param = new MySqlParameter("?machine_name", MySqlDbType.VarChar);             
                MySqlParameter details_param = new MySqlParameter("?details", MySqlDbType.VarChar);              
                MySqlParameter action_date = new MySqlParameter("?action_date", MySqlDbType.DateTime);
                email.Value = strLoginID;
                actiontype.Value = action;
                machine_ip_param.Value = machine_ip;
                machine_name_param.Value = machine_name;
                details_param.Value = metadata;
                
                // action_date is stored in UTC.
                action_date.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                command.Parameters.Add(email);
                command.Parameters.Add(actiontype);
                command.Parameters.Add(machine_ip_param);
                command.Parameters.Add(machine_name_param);
                command.Parameters.Add(details_param);
                command.Parameters.Add(action_date);
                int affectedrows = command.ExecuteNonQuery();
                if (affectedrows > 0)
                {
                    toreturn = true;
                }
                else
                {
                    toreturn = false;
                }



            }
            catch (Exception ex)
            {
                toreturn = false;
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }

            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
            }
            return toreturn;
        }


        /// <summary>
        /// Performs the same insert as make_entry_in_transactions_for_optimization, but closes the
        /// caller's connection in finally.
        /// </summary>
        public static bool make_entry_in_transactions(string strLoginID, string metadata, string action, string machine_name, string machine_ip,
           MySqlConnection connection)
        {
            bool toreturn = false;
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;

            string commandText = "";

            try
            {
                commandText = "INSERT INTO securesign_transactions (email, action, action_date, machine_ip, machine_name, details) VALUES (?email, ?action, ?action_date,?machine_ip,?machine_name,?details);";


                command = new MySqlCommand();
                command.CommandText = commandText;

                command.Connection = connection;
                MySqlParameter email = new MySqlParameter("?email", MySqlDbType.VarChar);
                MySqlParameter actiontype = new MySqlParameter("?action", MySqlDbType.VarChar);
                MySqlParameter machine_ip_param = new MySqlParameter("?machine_ip", MySqlDbType.VarChar);
                MySqlParameter machine_name_param = new MySqlParameter("?machine_name", MySqlDbType.VarChar);
                MySqlParameter details_param = new MySqlParameter("?details", MySqlDbType.VarChar);
                MySqlParameter action_date = new MySqlParameter("?action_date", MySqlDbType.DateTime);
                email.Value = strLoginID;
                actiontype.Value = action;
                machine_ip_param.Value = machine_ip;
                machine_name_param.Value = machine_name;
                details_param.Value = metadata;

                action_date.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                command.Parameters.Add(email);
                command.Parameters.Add(actiontype);
                command.Parameters.Add(machine_ip_param);
                command.Parameters.Add(machine_name_param);
                command.Parameters.Add(details_param);
                command.Parameters.Add(action_date);
                int affectedrows = command.ExecuteNonQuery();
                if (affectedrows > 0)
                {
                    toreturn = true;
                }
                else
                {
                    toreturn = false;
                }



            }
            catch (Exception ex)
            {
                toreturn = false;
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }

            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return toreturn;
        }



        /// <summary>
        /// This is the owner-service signing path, like fnUpdatesignatoriesfromhybridputdoc but
        /// aware of declines. For a Sequential document, a decline sets docstatus to Process
        /// Abandoned in each updated row. The entry is handed to the next signatory only when
        /// strHasDeclined equals False (ignoring case). Returns true after a commit and false after
        /// any rollback or exception; the connection is not closed here.
        /// </summary>
        public static bool fnUpdatesignatoriesandNextSignatoryFromOwnerService(MySqlConnection connection, string strReferanceNo, string strLoginId,
            string strHasDeclined, string strDeclineReason, out string owner, string machine_name = "", string machine_ip = "")
        {
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;
            string commandText = "";
            bool toreturn = false;
            MySqlTransaction transaction = null;
            owner = "";
            try
            {
                commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                command = new MySqlCommand(commandText, connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = strLoginId;
                // Logs the signer before the lookup.
                KHelper.fnCaptureInfoToLogs("Current Signatory: " + strLoginId, false, "");

                mysqlDataReader = command.ExecuteReader();
                if (mysqlDataReader.Read())
                {
                    string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }

                    string strGroupsXML = string.Empty;                    
                    SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strGroupsXML);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                    List<string> signatoriesNames = new List<string>();
                    if (metadatalist.Count > 0)
                    {
                        for (int mindex = 0; mindex < metadatalist.Count; mindex++)
                        {
                            XmlNode metadataInfo = metadatalist.Item(mindex);

                            if (metadataInfo["docreference"] != null && metadataInfo["lid"] != null)
                            {
                                string docreferencevalue = metadataInfo["docreference"].InnerText;
                                string ownervalue = metadataInfo["lid"].InnerText;
                                owner = ownervalue;
                                KHelper.fnCaptureInfoToLogs("Document Owner: " + owner, false, "");
                                string signtype = metadataInfo["signtype"].InnerText;
                                string filemessage = metadataInfo["docname"].InnerText;
                                if (!string.IsNullOrEmpty(ownervalue))
                                {
                                    if (docreferencevalue.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                                    {
                                        int nextidtobeupdated = 0;
                                        bool readyToMove = false;

                                        XmlNode signatoryNode = metadataInfo.SelectSingleNode("signatories");
                                        XmlNodeList signatoryInfoNode = signatoryNode.SelectNodes("signatoryinfo");
                                        List<SignatoryInfo> signatoryinfolist = new List<SignatoryInfo>();
                                        if (signtype.Equals("Parallel", StringComparison.OrdinalIgnoreCase))
                                        {
                                            nextidtobeupdated = signatoryInfoNode.Count;
                                        }
                                        else
                                        {
                                            if (signatoryInfoNode.Count > 0)
                                            {
                                                for (int index = 0; index < signatoryInfoNode.Count; index++)
                                                {
                                                    XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                    if (sigininfonode["signatoryname"] != null)
                                                    {
                                                        string name = sigininfonode["signatoryname"].InnerText;

                                                        if (name.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            nextidtobeupdated = index;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        if (mysqlDataReader != null)
                                        {
                                            mysqlDataReader.Close();
                                            mysqlDataReader = null;
                                        }
                                        // One transaction covers every signatory-row update and
                                        // the handoff.
                                        transaction = connection.BeginTransaction();
                                        if (signatoryInfoNode.Count > 0)
                                        {
                                            int nextSignatoryIndex = 0;
                                            string nameOfNextSignatory = "";
                                            string metadatatobeupdated = "";
                                            for (int index = 0; index <= nextidtobeupdated; index++)
                                            {
                                                XmlNode sigininfonode = signatoryInfoNode.Item(index);
                                                string name = string.Empty;
                                                if (sigininfonode != null && sigininfonode["signatoryname"] != null)
                                                {
                                                    name = sigininfonode["signatoryname"].InnerText;
                                                    string order = sigininfonode["signatoryorder"].InnerText;

                                                    signatoryinfolist.Add(new SignatoryInfo()
                                                    {
                                                        SignatoryName = name,
                                                        SignatoryOrderforNotification = Convert.ToInt32(order)
                                                    });
                                                    if (mysqlDataReader != null)
                                                    {
                                                        mysqlDataReader.Close();
                                                        mysqlDataReader = null;
                                                    }
                                                    // Each call rewrites one signatory's copy; the out
                                                    // values used below come from the last call.
                                                    readyToMove = UpdateSignStatusofsignatoryFromOwnerService(name, strReferanceNo, strLoginId, false,
                                                            strHasDeclined, strDeclineReason, out nextSignatoryIndex, connection, transaction, out nameOfNextSignatory, out metadatatobeupdated);

                                                }

                                            }

                                            if (readyToMove)
                                            {
                                                // The handoff condition is: not completed,
                                                // sequential (ignoring case), and a next signatory
                                                // exists. A decline on a Sequential document leaves
                                                // the status Process Abandoned, not Completed, so
                                                // the index stays nonzero and the decline check
                                                // below decides.
                                                if (nextSignatoryIndex != 0 && signtype.Equals("sequential", StringComparison.OrdinalIgnoreCase)
                                                    && signatoryInfoNode.Count != nextSignatoryIndex)
                                                {
                                                    string strerror = "";
                                                    XmlNode nextSignatoryNode = signatoryInfoNode.Item(nextSignatoryIndex);
                                                    string nextsigname = string.Empty;
                                                    if (nextSignatoryNode != null && nextSignatoryNode["signatoryname"] != null)
                                                    {
                                                        nextsigname = nextSignatoryNode["signatoryname"].InnerText;
                                                    }
                                                    if (mysqlDataReader != null)
                                                    {
                                                        mysqlDataReader.Close();
                                                        mysqlDataReader = null;
                                                    }
                                                    // Only an explicit False hands the entry on; True,
                                                    // an empty string or any other text commits without
                                                    // a handoff. For example, an empty strHasDeclined
                                                    // skips the handoff, but the callee does not mark
                                                    // the status abandoned, since that needs True.
                                                    if (strHasDeclined.Equals("False", StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        bool successfullyUpdated = updateNextSignatoryFromOwnerService(strReferanceNo, metadatatobeupdated, out strerror,
                                                        connection, nextsigname, ref transaction);
                                                        if (successfullyUpdated)
                                                        {
                                                            transaction.Commit();
                                                            transaction = null;
                                                            toreturn = true;
                                                        }
                                                        else
                                                        {
                                                            if (transaction != null)
                                                            {
                                                                transaction.Rollback();
                                                                KHelper.fnCaptureInfoToLogs("89. rolling back", false, "");
                                                                transaction = null;
                                                            }
                                                            toreturn = false;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Decline path: the marked rows are committed and
                                                        // the sequence stops.
                                                        transaction.Commit();
                                                        transaction = null;
                                                        toreturn = true;
                                                    }
                                                }
                                                else
                                                {
                                                    transaction.Commit();
                                                    transaction = null;
                                                    toreturn = true;
                                                }
                                                if (toreturn)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(machine_name) && !string.IsNullOrWhiteSpace(machine_ip))
                                                    {
                                                        // The log is written only when both machine values
                                                        // are given, after the commit.
                                                        make_entry_in_transactions_for_optimization(strLoginId, metadatatobeupdated, "DOCUMENT_SIGNED", machine_name, machine_ip, connection);
                                                    }


                                                }
                                            }
                                            else
                                            {
                                                if (transaction != null)
                                                {
                                                    transaction.Rollback();
                                                    // Uses distinct log text for a rollback caused by a
                                                    // failed row update.
                                                    KHelper.fnCaptureInfoToLogs("89. rolling back for else", false, "");
                                                    transaction = null;
                                                }
                                                toreturn = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");

                if (transaction != null)
                {
                    transaction.Rollback();
                    KHelper.fnCaptureInfoToLogs("89. rolling back", false, "");
                    transaction = null;

                }
                toreturn = false;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                    KHelper.fnCaptureInfoToLogs("91:", false, "");
                }
            }
            KHelper.fnCaptureInfoToLogs("92:" + toreturn.ToString(), false, "");
            return toreturn;
        }



        /// <summary>
        /// Performs the same row update as UpdateSignStatusofsignatoryForHybrid, with one more
        /// rule. When strDeclineStatus is True (ignoring case) and signtype is Sequential,
        /// docstatus becomes Process Abandoned, overriding Completed. For example, with three
        /// Sequential signatories, two already Yes, and the third declining, the status is Process
        /// Abandoned instead of Completed.
        /// </summary>
        private static bool UpdateSignStatusofsignatoryFromOwnerService(string name, string strReferanceNo,
            string strLoginId, bool p, string strDeclineStatus, string strDeclineReason,
            out int nextidtobeupdated, MySqlConnection connection, MySqlTransaction transaction,out string nameOfNextSignatory,out string metadatatobeupdated)
        {
            string status = "In Progress";
            bool toreturn = false;
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;

            string commandText = "";
            nameOfNextSignatory = "";
            metadatatobeupdated = "";
            try
            {
                nextidtobeupdated = 0;

                commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                command = new MySqlCommand(commandText, connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                KHelper.fnCaptureInfoToLogs("Current Signatory getting updated: " + name, false, "");
                mysqlDataReader = command.ExecuteReader();

                if (mysqlDataReader.Read())
                {
                    string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }

                    string strGroupsXML = string.Empty;
                    SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(strGroupsXML);
                    XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");

                    if (metadatalist.Count > 0)
                    {
                        for (int mindex = 0; mindex < metadatalist.Count; mindex++)
                        {
                            XmlNode metadataInfo = metadatalist.Item(mindex);
                            XmlNode metadataInfo1 = metadatalist.Item(mindex);
                            if (metadataInfo["docreference"] != null)
                            {
                                string docreferencevalue = metadataInfo["docreference"].InnerText;
                                string signtype = metadataInfo["signtype"].InnerText;
                                XmlNode singatoriesNode = metadataInfo.SelectSingleNode("signatories");
                                XmlNode singatoriesNode1 = metadataInfo.SelectSingleNode("signatories");
                                XmlNodeList signatoryInfoNode = singatoriesNode.SelectNodes("signatoryinfo");

                                if (docreferencevalue.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                                {
                                    XmlNode root = doc.SelectSingleNode("/securedocument");
                                    XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                    int signedCount = 0;
                                    foreach (XmlNode schild in signatoryInfoNode)
                                    {
                                        XmlNode signflag = schild.SelectSingleNode("hassigned");
                                        string schildemail = schild.SelectSingleNode("signatoryname").InnerText;
                                        if (!schildemail.Equals(strLoginId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (signflag.InnerText.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                                            {
                                                signedCount++;
                                            }
                                        }
                                    }

                                    if (signedCount == signatoryInfoNode.Count - 1)
                                    {
                                        status = "Completed";
                                    }
                                    if (signatoryInfoNode.Count == 1)
                                    {
                                        status = "Completed";
                                    }
                                    // true.ToString() is the text True, and the ignore-case
                                    // compare also accepts true. This check comes after the
                                    // completion checks, so it wins over them.
                                    if (strDeclineStatus.Equals(true.ToString(),StringComparison.InvariantCultureIgnoreCase) &&
                                        signtype.Equals("Sequential",StringComparison.OrdinalIgnoreCase))
                                    {
                                        status = "Process Abandoned";
                                    }
                                    int indextobeupdated = 0;
                                    foreach (XmlNode child in signatoryInfoNode)
                                    {

                                        XmlNode child1 = child;

                                        if (child.SelectSingleNode("signatoryname") != null)
                                        {
                                            indextobeupdated++;
                                            string email = child.SelectSingleNode("signatoryname").InnerText;
                                            nameOfNextSignatory = email;
                                            if (!string.IsNullOrEmpty(email))
                                            {
                                                if (email.ToLower().Equals(strLoginId.ToLower()))
                                                {

                                                    XmlNode hasdeclined = child.SelectSingleNode("hasdeclined");
                                                    XmlNode hasdeclined1 = child.SelectSingleNode("hasdeclined");
                                                    if (hasdeclined != null)
                                                    {
                                                        hasdeclined.InnerText = strDeclineStatus;
                                                        child.ReplaceChild(hasdeclined, hasdeclined1);
                                                    }

                                                    XmlNode declinedreason = child.SelectSingleNode("declinedreason");
                                                    XmlNode declinedreason1 = child.SelectSingleNode("declinedreason");
                                                    if (declinedreason != null)
                                                    {
                                                        declinedreason.InnerText = strDeclineReason;
                                                        child.ReplaceChild(declinedreason, declinedreason1);
                                                    }

                                                    XmlNode signdatetime = child.SelectSingleNode("signdatetime");
                                                    XmlNode signdatetime1 = child.SelectSingleNode("signdatetime");
                                                    if (signdatetime != null)
                                                    {
                                                        signdatetime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                                                        KHelper.fnCaptureInfoToLogs("66:", false, "");
                                                        child.ReplaceChild(signdatetime, signdatetime1);

                                                        KHelper.fnCaptureInfoToLogs("67", false, "");
                                                    }
                                                    XmlNode signflag = child.SelectSingleNode("hassigned");
                                                    XmlNode signflag1 = child.SelectSingleNode("hassigned");
                                                    if (signflag != null)
                                                    {
                                                        signflag.InnerText = "Yes";
                                                        child.ReplaceChild(signflag, signflag1);
                                                        singatoriesNode.ReplaceChild(child, child1);
                                                        metadataInfo.ReplaceChild(singatoriesNode, singatoriesNode1);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                    }


                                    XmlNode docStatus = metadataInfo.SelectSingleNode("docstatus");
                                    XmlNode docStatus1 = metadataInfo.SelectSingleNode("docstatus");
                                    if (docStatus != null)
                                    {
                                        docStatus.InnerText = status;
                                        metadataInfo.ReplaceChild(docStatus, docStatus1);
                                        root.ReplaceChild(metadataInfo, metadataInfo1);
                                        doc.ReplaceChild(root, root1);
                                    }
                                    string strUpdatedGroupXML = SymmIOS.Encrypt(doc.InnerXml, Constants.IOSEXCHANGE);
                                    metadatatobeupdated = metadataInfo.InnerXml;
                                    byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);


                                    string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                    command = new MySqlCommand();
                                    command.Connection = connection;
                                    command.Transaction = transaction;
                                    command.CommandText = commandText2;
                                    MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                    MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                    MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                    email_id_param.Value = name;
                                    modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                    metaDataParam.Value = encodedupdatedString;
                                    command.Parameters.Add(email_id_param);
                                    command.Parameters.Add(modified);
                                    command.Parameters.Add(metaDataParam);
                                    int iAffectedRecords = command.ExecuteNonQuery();


                                    if (!(iAffectedRecords < 1))
                                    {
                                        KHelper.fnCaptureInfoToLogs("82" + iAffectedRecords, false, "");

                                        toreturn = true;
                                    }
                                    else
                                    {
                                        KHelper.fnCaptureInfoToLogs("83", false, "");
                                        toreturn = false;
                                    }
                                    if (signtype.Equals("sequential", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Process Abandoned is not Completed, so a Sequential
                                        // decline returns the signer's position, and the caller's
                                        // decline check then stops the handoff.
                                        nextidtobeupdated = status.Equals("Completed", StringComparison.OrdinalIgnoreCase) ? 0 : indextobeupdated;
                                    }
                                    else
                                    {
                                        nextidtobeupdated = 0;
                                    }
                                    KHelper.fnCaptureInfoToLogs("84: " + nextidtobeupdated, false, "");
                                    break;
                                }
                            }
                        }


                    }

                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                    KHelper.fnCaptureInfoToLogs("86", false, "");
                }

            }
            KHelper.fnCaptureInfoToLogs("87:" + toreturn.ToString(), false, "");
            return toreturn;
        }



        /// <summary>
        /// Performs the same handoff as updateNextSignatoryFromHybrid, with info logs naming the
        /// next signatory. It appends metadata to name's row, or inserts a new row, within the
        /// caller's transaction. On an exception it rolls back the caller's transaction, sets it to
        /// null through ref, and returns false.
        /// </summary>
        public static bool updateNextSignatoryFromOwnerService(string strReferanceNo, string metadata, out string strError, MySqlConnection connection, string name, ref MySqlTransaction transaction)
        {
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;

            string commandText = "";
            bool toreturn = false;
            strError = "";

            try
            {

                name = name.ToLower();

                commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                command = new MySqlCommand(commandText, connection);
                command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = name;
                // Logs the next signatory's lowercased email before the lookup.
                KHelper.fnCaptureInfoToLogs("Next Signatory: " + name, false, "");
                mysqlDataReader = command.ExecuteReader();
                if (mysqlDataReader.Read())
                {
                    string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                    string strGroupsXML = string.Empty;
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }

                    if (!SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML))
                    {
                        strError = "Unable to save document metadata for signatories";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {
                        bool dofurthermodification = false;
                        XmlDocument doc = new XmlDocument();
                        string content = "";
                        // The check is on the encrypted text; a non-empty value must decrypt to
                        // well-formed XML.
                        if (!string.IsNullOrEmpty(fileTobeChecked))
                        {
                            doc.LoadXml(strGroupsXML);

                        }
                        XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                        if (metadatalist.Count > 0)
                        {
                            XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                            metadataInfo.InnerXml = metadata;
                            XmlNode root = doc.SelectSingleNode("/securedocument");
                            XmlNode root1 = doc.SelectSingleNode("/securedocument");
                            root1.AppendChild(metadataInfo);
                            doc.ReplaceChild(root1, root);
                            content = doc.InnerXml;
                            dofurthermodification = true;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(strGroupsXML))
                            {
                                content = "<securedocument><metadata>" + metadata + "</metadata></securedocument>";
                                dofurthermodification = true;
                            }
                            else
                            {
                                XmlNode metadataInfo = doc.CreateNode(XmlNodeType.Element, "metadata", "");
                                metadataInfo.InnerXml = metadata;
                                XmlNode root = doc.SelectSingleNode("/securedocument");
                                XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                root1.AppendChild(metadataInfo);
                                doc.ReplaceChild(root1, root);
                                content = doc.InnerXml;
                                dofurthermodification = true;
                            }


                        }
                        if (dofurthermodification)
                        {
                            if (mysqlDataReader != null)
                            {
                                mysqlDataReader.Close();
                                mysqlDataReader = null;
                            }
                            string strUpdatedGroupXML = SymmIOS.Encrypt(content, Constants.IOSEXCHANGE);
                            byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);

                            string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                            command = new MySqlCommand();
                            command.Connection = connection;
                            command.Transaction = transaction;
                            command.CommandText = commandText2;
                            MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                            MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                            MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                            email_id_param.Value = name;
                            modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                            metaDataParam.Value = encodedupdatedString;
                            command.Parameters.Add(email_id_param);
                            command.Parameters.Add(modified);
                            command.Parameters.Add(metaDataParam);
                            int iAffectedRecords = command.ExecuteNonQuery();


                            if (!(iAffectedRecords < 1))
                            {


                                toreturn = true;
                            }
                            else
                            {

                                toreturn = false;
                            }

                        }

                    }
                }
                else
                {
                    if (mysqlDataReader != null)
                    {
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }

                    string newcontent = "<securedocument><metadata>" + metadata + "</metadata></securedocument>";
                    string strUpdatedGroupXML = SymmIOS.Encrypt(newcontent, Constants.IOSEXCHANGE);
                    byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);
                    command = new MySqlCommand();
                    command.Connection = connection;
                    command.CommandText = "INSERT INTO securesign (email_id, metadata, modified) VALUES (?email_id, ?metadata, ?modified);";

                    MySqlParameter email_id_param = new MySqlParameter("?email_id", MySqlDbType.VarChar, 256);
                    MySqlParameter modified = new MySqlParameter("?modified", MySqlDbType.DateTime);
                    MySqlParameter metaDataParam = new MySqlParameter("?metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                    email_id_param.Value = name;
                    modified.Value = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    metaDataParam.Value = encodedupdatedString;
                    command.Parameters.Add(email_id_param);
                    command.Parameters.Add(modified);
                    command.Parameters.Add(metaDataParam);
                    int iAffectedRecords = command.ExecuteNonQuery();

                    if (!(iAffectedRecords < 1))
                    {
                        toreturn = true;
                    }
                    else
                    {
                        toreturn = false;
                    }
                }


            }
            catch (Exception ex)
            {
                // Afterwards the caller sees transaction as null and must not commit or roll it
                // back again.
                if (transaction != null)
                {
                    transaction.Rollback();
                    KHelper.fnCaptureInfoToLogs("89. rolling back in updateNextSignatoryFromOwnerService", false, "");
                    transaction = null;
                }
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                toreturn = false;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
            }
            return toreturn;
        }


        /// <summary>
        /// Reports whether fileName is in use by trying to open it for reading with FileShare.None.
        /// Any exception from the open, not only a sharing violation, gives true, and the callers'
        /// retry loops then keep spinning. A missing file gives false, so writers creating a file
        /// for the first time go ahead.
        /// </summary>
        public static bool CheckIfFileIsBeingUsed(string fileName)
        {
            FileStream fs = null;
            try
            {
                if (File.Exists(fileName))
                {
                    // The file is opened and closed at once; only whether the open succeeds
                    // matters.
                    fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                    fs.Flush();
                    fs.Close();
                    fs = null;
                    return false;
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Sets docexpiry to strExpireDate on the entry with docRefNo in the owner's file. It
        /// returns the entry's signatory emails as a comma list with a trailing comma, for example
        /// a,b,. The entry is matched by reference only. Returns false without saving when the file
        /// is missing, decryption fails, or no entry matches. strExpireDate is stored as given, and
        /// fnGetListofSecureDocumentsfromXML parses it with the invariant culture.
        /// </summary>
        public static bool fnUpdateDocumentOwnerMetaDataExpiryDate(string strIndividualFolderPath, string strLoginID, string strExpireDate, string docRefNo, out string signatories, out string strError)
        {
            bool toreturn = false;
            signatories = string.Empty;
            strError = "";
            try
            {
                strLoginID = strLoginID.ToLower();

                string strTobePlacedPath = Path.Combine(strIndividualFolderPath, strLoginID, "Created", "metadata.xml");


                if (File.Exists(strTobePlacedPath))
                {
                    string strsecuresignmetadata = File.ReadAllText(strTobePlacedPath);
                    string file = string.Empty;
                    if (!SymmIOS.Decrypt(strsecuresignmetadata, Constants.IOSEXCHANGE, ref file))
                    {
                        strError = "Unable to save document";
                        KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the secure sign metadata file", "");
                    }
                    else
                    {

                        XmlDocument doc = new XmlDocument();

                        // The test is on the encrypted text; an empty file leaves doc empty, so
                        // nothing matches.
                        if (!string.IsNullOrEmpty(strsecuresignmetadata))
                        {
                            doc.LoadXml(file);
                        }
                        XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                        if (metadatalist.Count > 0)
                        {
                            for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                            {
                                XmlNode metadataInf = metadatalist.Item(mdindex);
                                XmlNode metadataInf1 = metadatalist.Item(mdindex);
                                if (metadataInf["docreference"] != null)
                                {
                                    string docreferencevalue = metadataInf["docreference"].InnerText;
                                    if (docreferencevalue.Equals(docRefNo, StringComparison.OrdinalIgnoreCase))
                                    {
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        XmlNode signatoriesInfo = metadataInf.SelectSingleNode("signatories");
                                        XmlNodeList signatoryInfoInfo = signatoriesInfo.SelectNodes("signatoryinfo");
                                        foreach (XmlNode signResultsInfo in signatoryInfoInfo)
                                        {
                                            // Each signatoryinfo must have a signatoryname.
                                            signatories += signResultsInfo.SelectSingleNode("signatoryname").InnerText + ",";
                                        }
                                        XmlNode metadataDocExpiry = metadataInf.SelectSingleNode("docexpiry");
                                        XmlNode metadataDocExpiry1 = metadataInf.SelectSingleNode("docexpiry");
                                        // Without a docexpiry element nothing changes, yet the
                                        // file is still saved and true returned.
                                        if (metadataDocExpiry != null)
                                        {
                                            metadataDocExpiry.InnerText = strExpireDate;
                                            metadataInf.ReplaceChild(metadataDocExpiry, metadataDocExpiry1);
                                            root1.ReplaceChild(metadataInf, metadataInf1);
                                            doc.ReplaceChild(root1, root);
                                        }
                                        // Plain XML is saved, then passed to
                                        // KHelper.EncryptFileData.
                                        doc.Save(strTobePlacedPath);
                                        KHelper.EncryptFileData(strTobePlacedPath);
                                        KHelper.fnCaptureInfoToLogs("Owner file updated successfully", false, "");
                                        toreturn = true;
                                        break;
                                    }
                                }
                            }
                        }

                    }
                }
                else
                {
                    toreturn = false;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }

            return toreturn;
        }



        /// <summary>
        /// Writes strExpireDate into docexpiry for the entry with strReferanceNo in each listed
        /// signatory's securesign row, inside one transaction. The transaction is committed only
        /// when the flag holds true after the last update reached. The signatories text is split
        /// without removing empty parts, so the trailing comma from
        /// fnUpdateDocumentOwnerMetaDataExpiryDate adds an empty name. The SELECT for that name
        /// finds no row unless one is stored with an empty email_id. Exceptions are logged and
        /// rethrown.
        /// </summary>
        public static bool fnUpdateSignatoryDocMetaDataExpiryDate(MySqlConnection connection, string strReferanceNo, string strLoginId,
            string strExpireDate, string signatories)
        {
            MySqlCommand command = null;
            MySqlDataReader mysqlDataReader = null;
         
            string commandText = "";
            bool toreturn = false;

            try
            {

                List<string> signatoryList = signatories.Split(new char[] { ',' }).ToList();
                // The transaction covers every row update and is committed or rolled back after
                // the loop.
                MySqlTransaction transaction = connection.BeginTransaction();
                for (int i = 0; i < signatoryList.Count; i++)
                {
                    commandText = "SELECT metadata FROM securesign WHERE Lower(email_id)=Lower(@email_id)";
                    command = new MySqlCommand(commandText, connection);
                    command.Parameters.Add("@email_id", MySqlDbType.VarChar).Value = signatoryList[i];
                    mysqlDataReader = command.ExecuteReader();
                    if (mysqlDataReader.Read())
                    {
                        string fileTobeChecked = System.Text.Encoding.UTF8.GetString((byte[])mysqlDataReader["metadata"]);
                        if (mysqlDataReader != null)
                        {
                            mysqlDataReader.Close();
                            mysqlDataReader = null;
                        }

                        string strGroupsXML = string.Empty;
                        
                        SymmIOS.Decrypt(fileTobeChecked, Constants.IOSEXCHANGE, ref strGroupsXML);

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(strGroupsXML);
                        XmlNodeList metadatalist = doc.SelectNodes("/securedocument/metadata");
                        if (metadatalist.Count > 0)
                        {
                            for (int mdindex = 0; mdindex < metadatalist.Count; mdindex++)
                            {
                                XmlNode metadataInf = metadatalist.Item(mdindex);
                                XmlNode metadataInf1 = metadatalist.Item(mdindex);
                                if (metadataInf["docreference"] != null)
                                {
                                    string docreferencevalue = metadataInf["docreference"].InnerText;
                                    if (docreferencevalue.Equals(strReferanceNo, StringComparison.OrdinalIgnoreCase))
                                    {
                                        XmlNode root = doc.SelectSingleNode("/securedocument");
                                        XmlNode root1 = doc.SelectSingleNode("/securedocument");
                                        XmlNode metadataDocExpiry = metadataInf.SelectSingleNode("docexpiry");
                                        XmlNode metadataDocExpiry1 = metadataInf.SelectSingleNode("docexpiry");
                                        if (metadataDocExpiry != null)
                                        {
                                            metadataDocExpiry.InnerText = strExpireDate;
                                            metadataInf.ReplaceChild(metadataDocExpiry, metadataDocExpiry1);
                                            root1.ReplaceChild(metadataInf, metadataInf1);
                                            doc.ReplaceChild(root1, root);
                                        }


                                        string strUpdatedGroupXML = SymmIOS.Encrypt(doc.InnerXml, Constants.IOSEXCHANGE);
                                        byte[] encodedupdatedString = System.Text.Encoding.UTF8.GetBytes(strUpdatedGroupXML);

                                        
                                        string commandText2 = "UPDATE securesign SET metadata=@metadata,modified=@modified where Lower(email_id)=Lower(@email_id)";
                                        command = new MySqlCommand();
                                        command.Connection = connection;
                                        command.Transaction = transaction;
                                        command.CommandText = commandText2;
                                        MySqlParameter email_id_param = new MySqlParameter("@email_id", MySqlDbType.VarChar);
                                        MySqlParameter modified = new MySqlParameter("@modified", MySqlDbType.DateTime);
                                        MySqlParameter metaDataParam = new MySqlParameter("@metadata", MySqlDbType.Blob, encodedupdatedString.Length);
                                        email_id_param.Value = signatoryList[i];
                                        // modified uses local time here, while the other writers
                                        // in this class use UTC.
                                        modified.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                        metaDataParam.Value = encodedupdatedString;
                                        command.Parameters.Add(email_id_param);
                                        command.Parameters.Add(modified);
                                        command.Parameters.Add(metaDataParam);
                                        int iAffectedRecords = command.ExecuteNonQuery();


                                        if (!(iAffectedRecords < 1))
                                        {
                                            toreturn = true;
                                        }
                                        else
                                        {
                                            toreturn = false;
                                            // A row that changed nothing stops that row's scan,
                                            // but the outer loop still moves on to the next
                                            // signatory, and a later success sets the flag true
                                            // again.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No row was found, so the reader is closed and the next SELECT can run.
                        mysqlDataReader.Close();
                        mysqlDataReader = null;
                    }
                }

                // Commit depends only on the flag's final value. For example, with three
                // signatories where the second update changed nothing and the third succeeded, all
                // the updates are committed.
                if (toreturn)
                {
                    transaction.Commit();
                    transaction = null;
                }
                else
                {
                    transaction.Rollback();
                    transaction = null;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("SecureSignFunction", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                throw;
            }
            finally
            {
                if (mysqlDataReader != null)
                {
                    mysqlDataReader.Close();
                    mysqlDataReader = null;
                }
               
            }

            return toreturn;
        }

    }

}
