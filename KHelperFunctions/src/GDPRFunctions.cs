/*
 * Keeps GDPR records in XML files below a GDPR folder and in the metadata column of the MySQL
 * table gdpr_user_company_info. GdprUsers.xml and GdprCustomFields.xml sit directly in the folder,
 * while each user's Data.xml, Notes/Notes.xml and Requests/Requests.xml sit in a per-user folder
 * named after the email, which GetUserFolder checks first. Every file edit runs in one order: read
 * the file text, pass it through KSecure.SymmIOS.Decrypt, load it into an XmlDocument, change
 * nodes, Save the plain XML to the same path, then hand that path to KHelper.EncryptFileData.
 * Company lists follow the same decrypt, edit, encrypt cycle, but store the result as UTF-8 bytes
 * in the table row. Group data comes from the gdpr_groups and gdpr_group_user tables and is
 * returned as hand-built XML strings. Most methods catch exceptions and report through an out
 * error string plus a false or empty result; GetAllGdprGroups, GetAllGdprGroupMembers and
 * fnIsAnyCompanyPresentForGDPR let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
namespace KHelperFunctions
{
    public class GDPRFunctions
    {
        /// <summary>
        /// Returns the folder of a single user directly below the GDPR folder
        /// </summary>
        private static string GetUserFolder(string GdprFolderPath, string email)
        {
            // Rejects a null email, an email that is empty once outer spaces and dots are
            // stripped, and an email holding any character listed by Path.GetInvalidFileNameChars.
            // For example " .. " trims to "" and is refused, and "a/b" is refused because '/' is
            // an invalid file-name character, so an accepted email is always one path segment. The
            // trimmed text is used only for this test; the folder name keeps the email exactly as
            // passed in.
            if (email == null || email.Trim().Trim('.').Trim().Length == 0 || email.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                // Each caller in this class calls GetUserFolder inside its own try block, so this
                // exception surfaces there as strerror, as a log entry, or as both, depending on
                // that caller's catch.
                throw new ArgumentException("Invalid user folder name: " + email);
            }
            // Only joins the two parts; nothing on disk is checked or created here. The methods
            // that write files call Directory.CreateDirectory on the result's folders themselves.
            return Path.Combine(GdprFolderPath, email);
        }
        /// <summary>
        /// Gives list of all users in GDPR report as xml string
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllIdentities(string GdprFolderPath, out string strerror)
        {
            // Returns the whole decrypted user list as text without parsing it, so the caller gets
            // whatever XML SaveuserInfoToGdprUserXml, UpdateUser and DeleteUser last wrote: a
            // userlist root with one user element per person. An empty return with strerror set
            // means a missing file, failed decryption or an exception; an empty return with an
            // empty strerror means the file decrypted to an empty string.
            string strReturnvalue = string.Empty;
            strerror = string.Empty;
            try
            {
                // The user list is one file shared by every user method in this class, and each of
                // them builds the same file name, so a change to the name must be made in all of
                // them together.
                string strFilePath = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                // A missing file is not treated as an exception: the else branch reports it
                // through strerror and the method returns the empty string.
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    // On decryption failure or an exception, the method returns an empty string
                    // and fills strerror.
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        strerror = "Unable to decrypt the file: " + strFilePath;
                    }
                    else
                    {
                        strReturnvalue = strDecrypted;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + strFilePath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                // The exception message goes back through strerror and the full exception also
                // goes to the log, so the caller and the log both record the failure.
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return strReturnvalue;
        }
        /// <summary>
        /// save user info to the Gdpr xml
        /// </summary>
        /// <returns></returns>
        public static bool SaveuserInfoToGdprUserXml(string emailid, string name, string groupname, string GdprFolderPath, out string strerror)
        {
            // Appends one user entry to GdprUsers.xml and refuses an email that is already
            // present, ignoring case. Four starting states are handled: a list that already holds
            // users, a file that decrypts to an empty string, a file whose root holds no user, and
            // no file at all. Each path builds the children in the order email, name, createdon,
            // updatedon, group. The result is true only after Save and EncryptFileData have both
            // run.
            bool boolResult = false;
            strerror = string.Empty;
            try
            {
                string strFilePath = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                DateTime dt = DateTime.Now;
                // When the file is absent, control goes to the outer else, which builds a
                // brand-new document holding only this user.
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    // When decryption fails, this method logs the problem, fills strerror and
                    // returns false.
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                        strerror = "Unable to decrypt the file: " + strFilePath;
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        // A file that decrypts to an empty string starts a new list below.
                        if (!string.IsNullOrEmpty(strDecrypted))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        // The XPath matches user elements only under a userlist root. An empty
                        // XmlDocument gives an empty list, which sends control to the branch that
                        // creates the root.
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/userlist/user");
                        // A non-empty list means the root exists and already holds users. The
                        // duplicate scan below must finish before anything is added, so that a
                        // rejected email leaves the file untouched.
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                XmlNode xmlEmail = xNode.SelectSingleNode("email");
                                if (xmlEmail != null)
                                {
                                    string xmlemailid = xmlEmail.InnerText;
                                    if (xmlemailid.Equals(emailid, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "User already Exists";
                                        // Returning here skips Save and EncryptFileData, so the
                                        // stored file is not rewritten; the result is false and
                                        // strerror holds the reason.
                                        return boolResult;
                                    }
                                }
                            }



                            // The new element and its children are created through
                            // xmldoc.CreateNode, so they belong to this document and can be
                            // appended into its tree.
                            XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "user", null);

                            XmlNode xmlEmail1 = xmldoc.CreateNode(XmlNodeType.Element, "email", null);
                            xmlEmail1.InnerText = emailid;

                            XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                            xmlname.InnerText = name;

                            XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            // In this branch createdon holds the UTC time as text in the fixed
                            // yyyy/MM/dd HH:mm:ss pattern.
                            xmlcreatedon.InnerText = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode xmlgroup = xmldoc.CreateNode(XmlNodeType.Element, "group", null);
                            xmlgroup.InnerText = groupname;

                            xmlnodeUser.AppendChild(xmlEmail1);
                            xmlnodeUser.AppendChild(xmlname);
                            xmlnodeUser.AppendChild(xmlcreatedon);
                            XmlNode xmlupdatedon = xmldoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            // updatedon starts as a copy of createdon's text, so a new user shows
                            // equal creation and update stamps until UpdateUser rewrites
                            // updatedon.
                            xmlupdatedon.InnerText = xmlcreatedon.InnerText;
                            xmlnodeUser.AppendChild(xmlupdatedon);
                            xmlnodeUser.AppendChild(xmlgroup);


                            // Both lookups return the same /userlist node, so the AppendChild
                            // below already places the new user at the end of the list inside
                            // xmldoc.
                            XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/userlist");
                            XmlNode xmlListnew = xmldoc.SelectSingleNode("/userlist");
                            xmlListnew.AppendChild(xmlnodeUser);
                            xmldoc.ReplaceChild(xmlListnew, xmlListoriginal);




                            // Save writes plain XML to the path first, and the same path is then
                            // given to EncryptFileData. Every reader in this class passes the file
                            // text through Decrypt before LoadXml, so these two calls must stay
                            // together and in this order.
                            xmldoc.Save(strFilePath);
                            KHelper.EncryptFileData(strFilePath);
                            boolResult = true;
                        }
                        else
                        {
                            //if the file is empty then we need to prepare the xml
                            if (string.IsNullOrEmpty(strDecrypted))
                            {
                                // The document is still empty at this point, so a userlist root is
                                // created, given the single new user, and appended as the document
                                // element.
                                XmlNode xmlnodeUserlist = xmldoc.CreateNode(XmlNodeType.Element, "userlist", null);
                                XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "user", null);

                                XmlNode xmlEmail = xmldoc.CreateNode(XmlNodeType.Element, "email", null);
                                xmlEmail.InnerText = emailid;

                                XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                                xmlname.InnerText = name;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                // This branch stamps createdon with local time rather than UTC,
                                // using the same text pattern.
                                xmlcreatedon.InnerText = (System.DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlgroup = xmldoc.CreateNode(XmlNodeType.Element, "group", null);
                                xmlgroup.InnerText = groupname;

                                xmlnodeUser.AppendChild(xmlEmail);
                                xmlnodeUser.AppendChild(xmlname);
                                xmlnodeUser.AppendChild(xmlcreatedon);
                                XmlNode xmlupdatedon = xmldoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                                xmlupdatedon.InnerText = xmlcreatedon.InnerText;
                                xmlnodeUser.AppendChild(xmlupdatedon);
                                xmlnodeUser.AppendChild(xmlgroup);
                                xmlnodeUserlist.AppendChild(xmlnodeUser);
                                xmldoc.AppendChild(xmlnodeUserlist);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolResult = true;
                            }
                            else
                            {


                                // Reached when the decrypted text is XML with no user under
                                // /userlist, for example "<userlist/>"; the new user goes into the
                                // existing root. If the root has another name, the /userlist
                                // lookup below yields null and the resulting exception ends up in
                                // strerror.
                                XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "user", null);

                                XmlNode xmlEmail = xmldoc.CreateNode(XmlNodeType.Element, "email", null);
                                xmlEmail.InnerText = emailid;

                                XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                                xmlname.InnerText = name;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlgroup = xmldoc.CreateNode(XmlNodeType.Element, "group", null);
                                xmlgroup.InnerText = groupname;

                                xmlnodeUser.AppendChild(xmlEmail);
                                xmlnodeUser.AppendChild(xmlname);
                                xmlnodeUser.AppendChild(xmlcreatedon);
                                XmlNode xmlupdatedon = xmldoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                                xmlupdatedon.InnerText = xmlcreatedon.InnerText;
                                xmlnodeUser.AppendChild(xmlupdatedon);
                                xmlnodeUser.AppendChild(xmlgroup);


                                XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/userlist");
                                XmlNode xmlListnew = xmldoc.SelectSingleNode("/userlist");
                                xmlListnew.AppendChild(xmlnodeUser);
                                xmldoc.ReplaceChild(xmlListnew, xmlListoriginal);

                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolResult = true;
                            }

                        }
                    }
                }
                else
                {
                    // With no file present, a new document is built with the same layout as above.
                    // The folder itself is not created here, so GdprFolderPath must already exist
                    // for Save to succeed; otherwise the exception message becomes strerror.
                    XmlDocument xmldoc = new XmlDocument();

                    XmlNode xmlnodeUserlist = xmldoc.CreateNode(XmlNodeType.Element, "userlist", null);
                    XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "user", null);

                    XmlNode xmlEmail = xmldoc.CreateNode(XmlNodeType.Element, "email", null);
                    xmlEmail.InnerText = emailid;

                    XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                    xmlname.InnerText = name;

                    XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    xmlcreatedon.InnerText = (System.DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode xmlgroup = xmldoc.CreateNode(XmlNodeType.Element, "group", null);
                    xmlgroup.InnerText = groupname;

                    xmlnodeUser.AppendChild(xmlEmail);
                    xmlnodeUser.AppendChild(xmlname);
                    xmlnodeUser.AppendChild(xmlcreatedon);
                    XmlNode xmlupdatedon = xmldoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                    xmlupdatedon.InnerText = xmlcreatedon.InnerText;
                    xmlnodeUser.AppendChild(xmlupdatedon);
                    xmlnodeUser.AppendChild(xmlgroup);
                    xmlnodeUserlist.AppendChild(xmlnodeUser);
                    xmldoc.AppendChild(xmlnodeUserlist);
                    xmldoc.Save(strFilePath);
                    KHelper.EncryptFileData(strFilePath);
                    boolResult = true;
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes strerror and the result stays false; nothing is
                // logged on this path.
                strerror = ex.Message;
            }
            return boolResult;
        }
        /// <summary>
        /// Edit user name in Gdpr xml
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool UpdateUser(string GdprFolderPath, string email, string name, string group, out string strerror, bool isrequestpending)
        {
            // Finds the first user whose email matches ignoring case and changes it in one of two
            // modes. When name and group are both non-empty it rewrites name, group and updatedon;
            // otherwise it only writes isrequestpending, adding that element if absent. Only the
            // first match is edited before the loop stops, and the file is saved and handed to
            // EncryptFileData. Every false result comes with a strerror text.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            // Built before the try block, so an exception from Path.Combine, such as a null
            // GdprFolderPath, leaves the method instead of being turned into strerror.
            string strFilePath = Path.Combine(GdprFolderPath, "GdprUsers.xml");
            try
            {
                if (File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    // A decryption failure is logged and reported with the name-change message,
                    // whichever of the two modes was requested.
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                        strerror = "Unable to change the name of " + email;
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strData))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/userlist/user");
                        // An empty list, which includes a document that decrypted to nothing,
                        // takes the else branch and reports that the user is not present.
                        if (xmlNodeList.Count > 0)
                        {
                            bool boolFlag = false;
                            for (int p = 0; p < xmlNodeList.Count; p++)
                            {
                                // xmlNodeuser and xmlNodeuser1 refer to the same node, so edits
                                // made through the first are already in the document, and the
                                // later ReplaceChild call receives the same node as both
                                // arguments.
                                XmlNode xmlNodeuser = xmlNodeList.Item(p);

                                XmlNode xmlNodeuser1 = xmlNodeList.Item(p);

                                if (xmlNodeuser.SelectSingleNode("email") != null)
                                {
                                    // Both root lookups return the same /userlist node; they are
                                    // repeated on every pass through the loop.
                                    XmlNode xmlNodeOriginal = xmldoc.SelectSingleNode("/userlist");
                                    XmlNode xmlNodeNew = xmldoc.SelectSingleNode("/userlist");

                                    string xchkemailid = xmlNodeuser.SelectSingleNode("email").InnerText;

                                    // Compare with OrdinalIgnoreCase returns 0 when the two emails
                                    // differ only in letter case, which marks the match.
                                    if (string.Compare(xchkemailid, email, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        boolFlag = true;
                                        // Choosing the mode: with name "Ann" and group "Staff" the
                                        // profile is rewritten; with name "Ann" and group "" the
                                        // profile stays as it is and only isrequestpending is set.
                                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(group))
                                        {
                                            XmlNode xmlNodeprevname = xmlNodeuser.SelectSingleNode("name");
                                            XmlNode xmlNodePrevName = xmlNodeuser.SelectSingleNode("name");

                                            XmlNode xmlgroupprev = xmlNodeuser.SelectSingleNode("group");
                                            XmlNode xmlgroupnew = xmlNodeuser.SelectSingleNode("group");

                                            // Reuses the user's existing updatedon element, or
                                            // creates a detached one that is appended further down
                                            // when the user has none.
                                            var xmlupdatedon = xmlNodeuser.SelectSingleNode("updatedon") != null ? xmlNodeuser.SelectSingleNode("updatedon") : xmldoc.CreateNode(XmlNodeType.Element, "updatedon", null);

                                            // DateTime.UtcNow.ToString() uses the current
                                            // culture's default pattern, so this text can differ
                                            // in layout from the yyyy/MM/dd HH:mm:ss text written
                                            // when the user was created.
                                            xmlupdatedon.InnerText = System.DateTime.UtcNow.ToString();

                                            // Requires the matched user to also have a group
                                            // element, because xmlgroupprev is used below without
                                            // a null check; entries written by
                                            // SaveuserInfoToGdprUserXml always include one.
                                            if (xmlNodeprevname != null)
                                            {
                                                xmlNodeprevname.InnerText = name;
                                                xmlNodeuser.ReplaceChild(xmlNodeprevname, xmlNodePrevName);

                                                xmlgroupprev.InnerText = group;
                                                xmlNodeuser.ReplaceChild(xmlgroupprev, xmlgroupnew);

                                                // A newly created updatedon is appended at the end
                                                // of the user; an existing one is passed to
                                                // ReplaceChild in its own place.
                                                if (xmlNodeuser.SelectSingleNode("updatedon") == null)
                                                {
                                                    xmlNodeuser.AppendChild(xmlupdatedon);
                                                }
                                                else
                                                {
                                                    xmlNodeuser.ReplaceChild(xmlupdatedon, xmlNodeuser.SelectSingleNode("updatedon"));
                                                }

                                                // The edits are saved only after the changes above,
                                                // and the break stops the loop so a second user with
                                                // the same email stays unchanged.
                                                xmlNodeNew.ReplaceChild(xmlNodeuser, xmlNodeuser1);
                                                xmldoc.ReplaceChild(xmlNodeNew, xmlNodeOriginal);
                                                boolReturnvalue = true;
                                                xmldoc.Save(strFilePath);
                                                KHelper.EncryptFileData(strFilePath);
                                                break;
                                            }
                                            // This is reached only when the matched user has no
                                            // name element; the loop ends with the failure.
                                            boolReturnvalue = false;
                                            strerror = "Unable to change the name of the " + email;
                                            break;
                                        }
                                        // Flag mode, reached when name or group is null or empty;
                                        // the name, group and updatedon elements are left as they
                                        // are.
                                        XmlNode xmlisrequestpending = xmlNodeuser.SelectSingleNode("isrequestpending");
                                        XmlNode xmlisrequestpendingnew = xmlNodeuser.SelectSingleNode("isrequestpending");
                                        if (xmlisrequestpending != null)
                                        {
                                            // bool.ToString() gives "True" or "False", and that
                                            // text is what gets stored.
                                            xmlisrequestpending.InnerText = isrequestpending.ToString();
                                            xmlNodeuser.ReplaceChild(xmlisrequestpending, xmlisrequestpendingnew);

                                            xmlNodeNew.ReplaceChild(xmlNodeuser, xmlNodeuser1);
                                            xmldoc.ReplaceChild(xmlNodeNew, xmlNodeOriginal);
                                            boolReturnvalue = true;
                                            xmldoc.Save(strFilePath);
                                            KHelper.EncryptFileData(strFilePath);
                                            break;
                                        }
                                        else
                                        {
                                            // Entries that lack the element get a new
                                            // isrequestpending child at the end;
                                            // SaveuserInfoToGdprUserXml never writes it, so the
                                            // first flag update on a user always takes this path.
                                            XmlNode xmlnodeNew = xmldoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                            xmlnodeNew.InnerText = isrequestpending.ToString();
                                            xmlNodeuser.AppendChild(xmlnodeNew);


                                            xmlNodeNew.ReplaceChild(xmlNodeuser, xmlNodeuser1);
                                            xmldoc.ReplaceChild(xmlNodeNew, xmlNodeOriginal);
                                            boolReturnvalue = true;
                                            xmldoc.Save(strFilePath);
                                            KHelper.EncryptFileData(strFilePath);
                                            break;
                                        }
                                    }
                                }
                            }
                            // boolFlag stays false only when no email matched; a matched user
                            // always sets it, even when the update then fails for a missing name
                            // element.
                            if (!boolFlag)
                            {
                                boolReturnvalue = false;
                                strerror = "Unable to change the name of  " + email + " as no such user present";
                            }
                        }
                        else
                        {
                            boolReturnvalue = false;
                            strerror = "Unable to change the name of the " + email + " as no such user present in the file";
                        }
                    }
                }
                else
                {
                    // A missing file is reported through strerror with a false result, not by an
                    // exception.
                    boolReturnvalue = false;
                    strerror = "Unable to change the name of the " + email + " as file is not present";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                // The exception message goes to strerror and the full exception to the log, and
                // the result is forced to false.
                KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Exception occured on updating GdprUsers.xml", "");
                boolReturnvalue = false;
            }
            return boolReturnvalue;
        }

        /// <summary>
        /// Deleting the user from Gdpr xml
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="email"></param>
        /// <returns></returns>
        public static bool DeleteUser(string GdprFolderPath, string email, out string strerror)
        {
            // Removes the first user whose email matches ignoring case from GdprUsers.xml, then
            // saves and hands the file to EncryptFileData. A missing file returns false with an
            // empty strerror, since that case has no else branch. When no entry matches, strerror
            // says so.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            try
            {

                string strFilePath = Path.Combine(GdprFolderPath, "GdprUsers.xml");
                DateTime dt = DateTime.Now;
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        strerror = "Unable to change the name of " + email;
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strData))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        // An empty list, including one from a document that decrypted to nothing,
                        // goes to the else branch with the "no such user" message.
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/userlist/user");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            bool boolFlag = false;
                            // The loop breaks right after RemoveChild, so only one entry is
                            // removed even when the same email occurs twice in the file.
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                if (xNode.SelectSingleNode("email") != null)
                                {
                                    XmlNode xmlListOriginal = xmldoc.SelectSingleNode("/userlist");
                                    XmlNode xmlListNew = xmldoc.SelectSingleNode("/userlist");
                                    string xmlemailid = xNode.SelectSingleNode("email").InnerText;

                                    if (string.Compare(xmlemailid, email, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        boolFlag = true;
                                        xmlListNew.RemoveChild(xNode);
                                        xmldoc.ReplaceChild(xmlListNew, xmlListOriginal);
                                        xmldoc.Save(strFilePath);
                                        KHelper.EncryptFileData(strFilePath);
                                        boolReturnvalue = true;
                                        break;
                                    }
                                }
                            }
                            if (!boolFlag)
                            {
                                boolReturnvalue = false;
                                strerror = "Unable to delete " + email + " as no such user present in the file";
                            }
                        }
                        else
                        {
                            boolReturnvalue = false;
                            strerror = "Unable to delete " + email + " as no such user present in the file";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // strerror combines a fixed prefix, the email and the exception message; nothing
                // is logged on this path.
                strerror = "Unable to delete " + email + " " + ex.Message;
            }
            return boolReturnvalue;
        }
        /// <summary>
        /// Deleting the company from xml
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="managerUrl"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool DeleteUserFromCompanyXml(string emailid, string managerUrl, out string strerror, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Loads the company list kept as encrypted text in gdpr_user_company_info.metadata for
            // the email, removes the first company whose companyurl equals managerUrl ignoring
            // case, and writes the re-encrypted list back with a new modified time. The passed
            // connection must already be open, and the finally block closes it, so the caller has
            // to reopen it before using it again. No row for the email gives false with an empty
            // strerror.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            MySql.Data.MySqlClient.MySqlCommand DbCommand = null;
            MySql.Data.MySqlClient.MySqlDataReader DBReader = null;
            string strquery = "";
            try
            {
                DateTime dt = DateTime.Now;
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }
                // Lower on both sides makes the email lookup ignore letter case, whatever
                // collation the column uses.
                strquery = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";
                DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                DbCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = emailid;
                DBReader = DbCommand.ExecuteReader();
                // Only the first row returned is read, so a single row per email is expected.
                if (DBReader.Read())
                {
                    object objMetadata = DBReader["metadata"];
                    string metadataVal = "";
                    if (objMetadata != null)
                    {
                        // The blob holds the encrypted string as UTF-8 bytes, which is how
                        // SaveCompanyinfotoXml stores it, so decoding with Encoding.UTF8 gives
                        // back the text that Decrypt expects.
                        byte[] metadataBytes = (byte[])objMetadata;
                        if (metadataBytes != null && metadataBytes.Length > 0)
                        {
                            metadataVal = Encoding.UTF8.GetString(metadataBytes);
                        }
                    }
                    // The reader is closed before the UPDATE command runs, because MySQL
                    // Connector/NET allows only one open data reader per connection at a time.
                    if (DBReader != null)
                    {
                        DBReader.Close();
                        DBReader = null;
                    }
                    string strDecrypted = string.Empty;
                    // A decryption failure is only logged: strerror stays empty and the result
                    // stays false.
                    if (!KSecure.SymmIOS.Decrypt(metadataVal, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(metadataVal))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        // The company list is expected as a companylist root with company
                        // children, as built by SaveCompanyinfotoXml and CreateCompanyNode.
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/companylist/company");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            bool boolFlag = false;
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                XmlNode xnodeurl = xNode.SelectSingleNode("companyurl");
                                XmlNode xmlListOriginal = xmldoc.SelectSingleNode("/companylist");
                                XmlNode xmlListNew = xmldoc.SelectSingleNode("/companylist");
                                if (xnodeurl != null)
                                {
                                    string companyurlndInXml = xnodeurl.InnerText;
                                    // Each stored URL is written to the info log as it is
                                    // compared, so the log shows every company URL in the list.
                                    KHelper.fnCaptureInfoToLogs("companyurlndInXml: " + companyurlndInXml, false, "");
                                    if (companyurlndInXml.Equals(managerUrl, StringComparison.OrdinalIgnoreCase))
                                    {
                                        boolFlag = true;
                                        xmlListNew.RemoveChild(xNode);
                                        xmldoc.ReplaceChild(xmlListNew, xmlListOriginal);

                                        // The whole edited document is encrypted as one string;
                                        // InnerXml gives the markup without an added XML
                                        // declaration.
                                        string strXmlData = KSecure.SymmIOS.Encrypt(xmldoc.InnerXml, KSecure.Constants.IOSEXCHANGE);

                                        // The UPDATE finds the same row by email, ignoring case,
                                        // and replaces metadata and modified together.
                                        strquery = "UPDATE gdpr_user_company_info SET metadata=@metadata,modified=@modified  WHERE Lower(email)=Lower(@email)";
                                        DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                                        byte[] arrEncryptedBytes = System.Text.Encoding.UTF8.GetBytes(strXmlData);

                                        // A second command object is built for the same query
                                        // text, and this second one is the command that gets
                                        // executed.
                                        DbCommand = new MySql.Data.MySqlClient.MySqlCommand();
                                        DbCommand.Connection = connection;
                                        DbCommand.CommandText = strquery;

                                        MySql.Data.MySqlClient.MySqlParameter paramemail = new MySql.Data.MySqlClient.MySqlParameter("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                                        MySql.Data.MySqlClient.MySqlParameter parammodified = new MySql.Data.MySqlClient.MySqlParameter("@modified", MySql.Data.MySqlClient.MySqlDbType.DateTime);
                                        // The blob parameter is typed LongBlob and sized to the
                                        // byte count of the encrypted text.
                                        MySql.Data.MySqlClient.MySqlParameter parammetadata = new MySql.Data.MySqlClient.MySqlParameter("@metadata", MySql.Data.MySqlClient.MySqlDbType.LongBlob, arrEncryptedBytes.Length);

                                        paramemail.Value = emailid;
                                        parammodified.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                        parammetadata.Value = arrEncryptedBytes;

                                        DbCommand.Parameters.Add(paramemail);
                                        DbCommand.Parameters.Add(parammodified);
                                        DbCommand.Parameters.Add(parammetadata);

                                        var nRowsAffected = DbCommand.ExecuteNonQuery();

                                        if (nRowsAffected >= 1)
                                        {
                                            boolReturnvalue = true;
                                        }
                                        else
                                        {
                                            boolReturnvalue = false;
                                        }
                                        boolReturnvalue = true;
                                        break;
                                    }
                                }
                            }
                            // boolFlag stays false only when no company URL matched; strerror then
                            // says no such company was found.
                            if (!boolFlag)
                            {
                                strerror = "Unable to delete as no such company present in the file";
                            }
                        }
                        else
                        {
                            strerror = "Unable to delete  as no such company present in the file";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strerror = "Unable to delete" + ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {

                // The reader is closed first, then the caller's connection, on every exit path
                // including a thrown exception.
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }

                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return boolReturnvalue;
        }
        /// <summary>
        /// Gives list of all custom fields in GDPR report as xml string
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllCustomFields(string GdprFolderPath, out string strerror)
        {
            // Returns the decrypted GdprCustomFields.xml as text without parsing it. Its catch
            // only logs, so an exception gives an empty result with an empty strerror, unlike
            // GetAllIdentities, which also fills strerror.
            string strReturnvalue = string.Empty;
            strerror = string.Empty;
            try
            {
                // The same file name is used by AddCustomField and UpdateCustomField through
                // Path.Combine, and by DeleteCustomField through a backslash join.
                string strFilePath = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        strerror = "Unable to decrypt the file: " + strFilePath;
                    }
                    else
                    {
                        strReturnvalue = strDecrypted;
                    }
                }
                else
                {
                    strerror = "Can not list the customfields , file: " + strFilePath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return strReturnvalue;
        }
        /// <summary>
        /// Add custom field to Gdpr customxml file
        /// </summary>
        /// <param name="field_label"></param>
        /// <returns></returns>
        public static bool AddCustomField(string field_label, string field_type, string defaultValue, bool isrequired, List<string> items, string GdprFolderPath, bool isconcent, out string strerror)
        {
            // Adds one customfield entry holding label, type, isconcent, consents_count set to 0,
            // isrequired and createdon, plus defaultvalue and items when given, and refuses a
            // label already present, ignoring case. In a list that already holds fields, the new
            // field goes first and also gets updatedon; in the other three paths it is the only or
            // last child and has no updatedon. Returns true after Save and EncryptFileData.
            bool boolResult = false;
            strerror = string.Empty;
            try
            {
                string strFilePath = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
                DateTime dt = DateTime.Now;
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    // A decryption failure is only logged; strerror stays empty and the result
                    // false.
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strDecrypted))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/fieldlist/customfield");
                        // A list with entries means the fieldlist root exists; the duplicate scan
                        // must finish before anything is added so a rejected label leaves the file
                        // untouched.
                        if (xmlNodeList.Count > 0)
                        {
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                XmlNode xmlStoredLabel = xNode.SelectSingleNode("label");
                                if (xmlStoredLabel != null)
                                {
                                    string strStoredLabel = xmlStoredLabel.InnerText;
                                    // Labels are compared with OrdinalIgnoreCase, so "Age" and
                                    // "AGE" are treated as the same field; entries without a label
                                    // element are passed over.
                                    if (strStoredLabel.Equals(field_label, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "Custom field already exists.";
                                        return boolResult;
                                    }
                                }
                            }

                            // Despite their names, xmlnodeUser holds the new customfield element,
                            // xmlEmail1 its label and xmlname its type.
                            XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "customfield", null);

                            XmlNode xmlEmail1 = xmldoc.CreateNode(XmlNodeType.Element, "label", null);
                            xmlEmail1.InnerText = field_label;

                            XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "type", null);
                            xmlname.InnerText = field_type;

                            XmlNode xmlrequired = xmldoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                            // isrequired, like isconcent, is stored as the text "True" or "False"
                            // from bool.ToString().
                            xmlrequired.InnerText = isrequired.ToString();

                            XmlNode xmlconcent = xmldoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                            xmlconcent.InnerText = isconcent.ToString();

                            XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            xmlcreatedon.InnerText = System.DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");

                            xmlnodeUser.AppendChild(xmlEmail1);
                            xmlnodeUser.AppendChild(xmlname);
                            // The append order gives the children label, type, isconcent,
                            // consents_count, isrequired, createdon, updatedon, then the optional
                            // parts, so code that reads children by position depends on this
                            // order.
                            xmlnodeUser.AppendChild(xmlconcent);
                            XmlNode xmlconcentsCount = xmldoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                            // consents_count always starts as the text "0" for a new field.
                            xmlconcentsCount.InnerText = "0";
                            xmlnodeUser.AppendChild(xmlconcentsCount);
                            xmlnodeUser.AppendChild(xmlrequired);
                            xmlnodeUser.AppendChild(xmlcreatedon);
                            XmlNode xmlupdatedon = xmldoc.CreateNode(XmlNodeType.Element, "updatedon", null);
                            xmlupdatedon.InnerText = xmlcreatedon.InnerText;
                            xmlnodeUser.AppendChild(xmlupdatedon);
                            // A null or empty default value leaves out the defaultvalue element
                            // entirely instead of writing an empty one.
                            if (!string.IsNullOrEmpty(defaultValue))
                            {
                                XmlNode xmlvalue = xmldoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                xmlvalue.InnerText = defaultValue;
                                xmlnodeUser.AppendChild(xmlvalue);
                            }

                            // The items element is written only when the list has at least one
                            // entry; each string becomes one item child in list order, so ["Yes",
                            // "No"] gives one items element with two item children.
                            if (items != null && items.Count > 0)
                            {
                                XmlNode xmlItemList = xmldoc.CreateNode(XmlNodeType.Element, "items", null);
                                foreach (string str in items)
                                {
                                    XmlNode xmlitem = xmldoc.CreateNode(XmlNodeType.Element, "item", null);
                                    xmlitem.InnerText = str;
                                    xmlItemList.AppendChild(xmlitem);
                                }
                                xmlnodeUser.AppendChild(xmlItemList);
                            }
                            XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/fieldlist");
                            XmlNode xmlListnew = xmldoc.SelectSingleNode("/fieldlist");

                            // PrependChild puts the new field before all existing ones, so in this
                            // branch the most recently added field is listed first.
                            xmlListnew.PrependChild(xmlnodeUser);
                            xmldoc.Save(strFilePath);
                            KHelper.EncryptFileData(strFilePath);
                            boolResult = true;
                        }
                        else
                        {
                            //if the file is empty then we need to prepare the xml
                            if (string.IsNullOrEmpty(strDecrypted))
                            {
                                // The document is empty here, so a fieldlist root is created,
                                // given the field, and appended as the document element.
                                XmlNode xmlnodeUserlist = xmldoc.CreateNode(XmlNodeType.Element, "fieldlist", null);
                                XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "customfield", null);

                                XmlNode xmlEmail = xmldoc.CreateNode(XmlNodeType.Element, "label", null);
                                xmlEmail.InnerText = field_label;

                                XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "type", null);
                                xmlname.InnerText = field_type;

                                XmlNode xmlrequired = xmldoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                                xmlrequired.InnerText = isrequired.ToString();

                                XmlNode xmlconcent = xmldoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                                xmlconcent.InnerText = isconcent.ToString();

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = (System.DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

                                xmlnodeUser.AppendChild(xmlEmail);
                                xmlnodeUser.AppendChild(xmlname);
                                xmlnodeUser.AppendChild(xmlconcent);
                                XmlNode xmlconcentsCount = xmldoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                                xmlconcentsCount.InnerText = "0";
                                xmlnodeUser.AppendChild(xmlconcentsCount);
                                xmlnodeUser.AppendChild(xmlrequired);
                                xmlnodeUser.AppendChild(xmlcreatedon);

                                if (!string.IsNullOrEmpty(defaultValue))
                                {
                                    XmlNode xmlvalue = xmldoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                    xmlvalue.InnerText = defaultValue;
                                    xmlnodeUser.AppendChild(xmlvalue);
                                }

                                if (items != null && items.Count > 0)
                                {
                                    XmlNode xmlItemList = xmldoc.CreateNode(XmlNodeType.Element, "items", null);
                                    foreach (string str in items)
                                    {
                                        XmlNode xmlitem = xmldoc.CreateNode(XmlNodeType.Element, "item", null);
                                        xmlitem.InnerText = str;
                                        xmlItemList.AppendChild(xmlitem);
                                    }
                                    xmlnodeUser.AppendChild(xmlItemList);
                                }
                                xmlnodeUserlist.AppendChild(xmlnodeUser);
                                xmldoc.AppendChild(xmlnodeUserlist);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolResult = true;
                            }
                            else
                            {
                                // Reached when the decrypted XML has no customfield under
                                // /fieldlist, for example "<fieldlist/>"; the field goes into the
                                // existing root, and a root with another name makes the lookup
                                // below return null and the exception reach strerror.
                                XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "customfield", null);

                                XmlNode xmlEmail = xmldoc.CreateNode(XmlNodeType.Element, "label", null);
                                xmlEmail.InnerText = field_label;

                                XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "type", null);
                                xmlname.InnerText = field_type;

                                XmlNode xmlrequired = xmldoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                                xmlrequired.InnerText = isrequired.ToString();

                                XmlNode xmlconcent = xmldoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                                xmlconcent.InnerText = isconcent.ToString();

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                xmlnodeUser.AppendChild(xmlEmail);
                                xmlnodeUser.AppendChild(xmlname);
                                xmlnodeUser.AppendChild(xmlconcent);
                                XmlNode xmlconcentsCount = xmldoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                                xmlconcentsCount.InnerText = "0";
                                xmlnodeUser.AppendChild(xmlconcentsCount);
                                xmlnodeUser.AppendChild(xmlrequired);
                                xmlnodeUser.AppendChild(xmlcreatedon);

                                if (!string.IsNullOrEmpty(defaultValue))
                                {
                                    XmlNode xmlvalue = xmldoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                                    xmlvalue.InnerText = defaultValue;
                                    xmlnodeUser.AppendChild(xmlvalue);
                                }

                                if (items != null && items.Count > 0)
                                {
                                    XmlNode xmlItemList = xmldoc.CreateNode(XmlNodeType.Element, "items", null);
                                    foreach (string str in items)
                                    {
                                        XmlNode xmlitem = xmldoc.CreateNode(XmlNodeType.Element, "item", null);
                                        xmlitem.InnerText = str;
                                        xmlItemList.AppendChild(xmlitem);
                                    }
                                    xmlnodeUser.AppendChild(xmlItemList);
                                }

                                XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/fieldlist");
                                XmlNode xmlListnew = xmldoc.SelectSingleNode("/fieldlist");
                                // In this branch the field is appended at the end; with an empty
                                // root that makes it the only child.
                                xmlListnew.AppendChild(xmlnodeUser);
                                xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolResult = true;
                            }

                        }
                    }
                }
                else
                {
                    // With no file present, a new document is built; GdprFolderPath must already
                    // exist, because Save does not create folders and its exception would become
                    // strerror.
                    XmlDocument xmldoc = new XmlDocument();

                    XmlNode xmlnodeUserlist = xmldoc.CreateNode(XmlNodeType.Element, "fieldlist", null);
                    XmlNode xmlnodeUser = xmldoc.CreateNode(XmlNodeType.Element, "customfield", null);

                    XmlNode xmlEmail = xmldoc.CreateNode(XmlNodeType.Element, "label", null);
                    xmlEmail.InnerText = field_label;

                    XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "type", null);
                    xmlname.InnerText = field_type;

                    XmlNode xmlrequired = xmldoc.CreateNode(XmlNodeType.Element, "isrequired", null);
                    xmlrequired.InnerText = isrequired.ToString();

                    XmlNode xmlconcent = xmldoc.CreateNode(XmlNodeType.Element, "isconcent", null);
                    xmlconcent.InnerText = isconcent.ToString();

                    XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    xmlcreatedon.InnerText = (System.DateTime.Now).ToString("yyyy/MM/dd HH:mm:ss");

                    xmlnodeUser.AppendChild(xmlEmail);
                    xmlnodeUser.AppendChild(xmlname);
                    xmlnodeUser.AppendChild(xmlconcent);
                    XmlNode xmlconcentsCount = xmldoc.CreateNode(XmlNodeType.Element, "consents_count", null);
                    xmlconcentsCount.InnerText = "0";
                    xmlnodeUser.AppendChild(xmlconcentsCount);
                    xmlnodeUser.AppendChild(xmlrequired);
                    xmlnodeUser.AppendChild(xmlcreatedon);

                    if (!string.IsNullOrEmpty(defaultValue))
                    {
                        XmlNode xmlvalue = xmldoc.CreateNode(XmlNodeType.Element, "defaultvalue", null);
                        xmlvalue.InnerText = defaultValue;
                        xmlnodeUser.AppendChild(xmlvalue);
                    }

                    // A null items list and an empty list both leave out the items element, as in
                    // the other branches.
                    if (items != null)
                    {
                        if (items.Count > 0)
                        {
                            XmlNode xmlItemList = xmldoc.CreateNode(XmlNodeType.Element, "items", null);
                            foreach (string str in items)
                            {
                                XmlNode xmlitem = xmldoc.CreateNode(XmlNodeType.Element, "item", null);
                                xmlitem.InnerText = str;
                                xmlItemList.AppendChild(xmlitem);
                            }
                            xmlnodeUser.AppendChild(xmlItemList);
                        }
                    }

                    xmlnodeUserlist.AppendChild(xmlnodeUser);
                    xmldoc.AppendChild(xmlnodeUserlist);
                    xmldoc.Save(strFilePath);
                    KHelper.EncryptFileData(strFilePath);
                    boolResult = true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept; nothing is logged here.
                strerror = ex.Message;
            }
            return boolResult;
        }
        /// <summary>
        /// Editing the custom field attributes
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <returns></returns>
        public static bool UpdateCustomField(string GdprFolderPath, string strxml, string strlabel, out string strerror)
        {
            // Replaces the entire content of the first customfield whose label matches strlabel,
            // ignoring case, with the caller's strxml, then saves and hands the file to
            // EncryptFileData. Because strxml becomes the element's InnerXml, every old child,
            // label included, disappears unless strxml contains it again. When fields exist but
            // none matches, the result is false with an empty strerror; the "no such label"
            // message appears only for an empty list.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            // The custom-field list sits directly in the GDPR folder, as for the other field
            // functions.
            string strFilePath = Path.Combine(GdprFolderPath, "GdprCustomFields.xml");
            try
            {
                // The folder path and the full replacement XML are both written to the info log
                // before any work starts.
                KHelper.fnCaptureInfoToLogs(GdprFolderPath, false, "");
                KHelper.fnCaptureInfoToLogs(strxml, false, "");
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted);

                    XmlDocument xmldoc = new XmlDocument();
                    // LoadXml throws on an empty or malformed string, and that message then
                    // becomes strerror through the catch below.
                    xmldoc.LoadXml(strDecrypted);
                    XmlNodeList xmlNodeList = xmldoc.SelectNodes("/fieldlist/customfield");
                    if (xmlNodeList.Count > 0)
                    {
                        for (int p = 0; p < xmlNodeList.Count; p++)
                        {
                            XmlNode xmlNodecustomfield = xmlNodeList.Item(p);
                            // The string indexer returns the first child element named label, or
                            // null when there is none, so entries without a label are passed over.
                            if (xmlNodecustomfield["label"] != null)
                            {
                                string strchklabel = xmlNodecustomfield["label"].InnerText;
                                if (strchklabel.Equals(strlabel, StringComparison.OrdinalIgnoreCase))
                                {

                                    XmlNode xmlNodeOriginal = xmldoc.SelectSingleNode("/fieldlist");
                                    XmlNode xmlNodeNew = xmldoc.SelectSingleNode("/fieldlist");


                                    XmlNode xmlnewfield = xmlNodecustomfield;
                                    XmlNode xmloldnode = xmlNodecustomfield;
                                    if (xmlnewfield != null)
                                    {
                                        // Setting InnerXml parses strxml as a fragment in this
                                        // element's context. A malformed fragment throws before
                                        // Save, so the file is left as it was. For example
                                        // "<label>Age</label><type>text</type>" leaves the field
                                        // with just those two children.
                                        xmlnewfield.InnerXml = strxml;
                                        xmlNodeNew.ReplaceChild(xmlnewfield, xmloldnode);
                                        xmldoc.ReplaceChild(xmlNodeNew, xmlNodeOriginal);
                                        xmldoc.Save(strFilePath);
                                        KHelper.EncryptFileData(strFilePath);
                                        boolReturnvalue = true;
                                    }
                                    // The loop stops at the first label match, so a second field
                                    // with the same label is never touched.
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        strerror = "Unable to update custom field, no such label present: " + strlabel;
                    }
                }
                else
                {
                    strerror = "Unable to edit custom field, file:" + strFilePath + " not found";
                }

            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                boolReturnvalue = false;
            }
            return boolReturnvalue;
        }

        /// <summary>
        /// deleting the custom field attributes
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="strlabel"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool DeleteCustomField(string GdprFolderPath, string strlabel, out string strerror)
        {
            // Removes the first customfield whose label matches strlabel, ignoring case, then
            // saves and hands the file to EncryptFileData. When fields exist but none matches, the
            // result is false with an empty strerror; the "no such label" text appears only when
            // the list is empty. Decryption is not checked, so an unreadable file ends in the
            // catch through LoadXml.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            // The file name is appended to GdprFolderPath with a backslash, so this method expects
            // the GDPR folder itself.
            GdprFolderPath += "\\GdprCustomFields.xml";
            try
            {
                // The full file path and the requested label are written to the info log before
                // the file is read.
                KHelper.fnCaptureInfoToLogs(GdprFolderPath, false, "");
                KHelper.fnCaptureInfoToLogs(strlabel, false, "");
                if (File.Exists(GdprFolderPath))
                {
                    string strData = File.ReadAllText(GdprFolderPath);

                    string strDecrypted = string.Empty;
                    KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted);

                    XmlDocument xmldoc = new XmlDocument();
                    // LoadXml throws on an empty or malformed decrypted string, and that message
                    // becomes strerror through the catch.
                    xmldoc.LoadXml(strDecrypted);
                    XmlNodeList xmlNodeList = xmldoc.SelectNodes("/fieldlist/customfield");
                    if (xmlNodeList.Count > 0)
                    {
                        for (int p = 0; p < xmlNodeList.Count; p++)
                        {
                            XmlNode xmlNodecustomfield = xmlNodeList.Item(p);
                            if (xmlNodecustomfield["label"] != null)
                            {
                                string strchklabel = xmlNodecustomfield["label"].InnerText;
                                if (strchklabel.Equals(strlabel, StringComparison.OrdinalIgnoreCase))
                                {

                                    XmlNode xmlListOriginal = xmldoc.SelectSingleNode("/fieldlist");
                                    XmlNode xmlListNew = xmldoc.SelectSingleNode("/fieldlist");
                                    // The matching field is removed from fieldlist and the
                                    // document is saved under the same combined path, then
                                    // encrypted, before the loop breaks.
                                    xmlListNew.RemoveChild(xmlNodecustomfield);
                                    xmldoc.ReplaceChild(xmlListNew, xmlListOriginal);
                                    xmldoc.Save(GdprFolderPath);
                                    KHelper.EncryptFileData(GdprFolderPath);
                                    boolReturnvalue = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        strerror = "Unable to delete custom field, no such label present: " + strlabel;
                    }
                }
                else
                {
                    strerror = "Unable to edit delete field, file:" + GdprFolderPath + " not found";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                boolReturnvalue = false;
            }
            return boolReturnvalue;
        }

        /// <summary>
        /// Get all group using Member email id
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="strloginid"></param>
        /// <returns></returns>
        public static bool GetAllGdprGroups(string strloginid, MySql.Data.MySqlClient.MySqlConnection connection, out string strError, out string strResult)
        {
            // Runs two queries on the caller's open connection: the first turns the login id into
            // a numeric user_master_id, the second lists the groups owned by that id with their
            // members, which the loop turns into grouplist XML. The connection is left open; only
            // the reader is closed. When the login id is not found, loginid stays 0 and the second
            // query runs with 0.
            bool boolReturnvalue = false;
            strError = "";
            strResult = string.Empty;
            MySql.Data.MySqlClient.MySqlDataReader DBReader = null;
            MySql.Data.MySqlClient.MySqlCommand DbCommand = null;
            var strquery = "";
            List<string> strGroupIdArray = new List<string>();
            try
            {
                // Every column is read, but only user_master_id is used; with several matching
                // rows the last one read wins, and with none loginid stays 0.
                strquery = @"SELECT * FROM user_master WHERE Lower(loginid)=Lower(@corporateloginid)";
                DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                DbCommand.Parameters.Add("@corporateloginid", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strloginid;
                DBReader = DbCommand.ExecuteReader();
                long loginid = 0;
                while (DBReader.Read())
                {
                    loginid = Convert.ToInt64(DBReader["user_master_id"]);
                }
                // The first reader must be closed before the second command runs, since the
                // connection allows only one open reader at a time.
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }

                // The group query compares gdpr_corporate_user_id with the numeric user_master_id
                // found by the first query. The join yields one row per member, so a group with
                // three members comes back as three rows that share the same gId, ordered by gId.
                strquery = @"SELECT a.gdpr_group_id as gId,a.gdpr_group_name as name,a.gdpr_group_email_id as GroupEmail, b.gdpr_user_email  as userEmail FROM gdpr_groups a inner join gdpr_group_user b on a.gdpr_group_id = b.gdpr_group_id where a.gdpr_corporate_user_id=Lower(@strloginid) order by a.gdpr_group_id, b.gdpr_group_user_id";
                DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                DbCommand.Parameters.Add("@strloginid", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = loginid;

                DBReader = DbCommand.ExecuteReader();

                string strGroupId = string.Empty;
                strResult = "<grouplist>";
                // A result with no rows still counts as success: the caller gets
                // "<grouplist></grouplist>" and true.
                if (!DBReader.HasRows)
                {
                    strResult += "</grouplist>";
                    return true;
                }
                while (DBReader.Read())
                {
                    // Columns are read by position in the SELECT order, so index 0 is gId, 1 the
                    // group name, 2 the group email and 3 the member email; reordering the SELECT
                    // changes what each index reads.
                    strGroupId = DBReader[0].ToString();
                    // Rows for a group arrive next to each other (ordered by gId). A new gId closes
                    // the previous groupinfo element (after the first one) and opens a new one;
                    // each row then adds one member. For example, rows (1,a), (1,b), (2,c) produce
                    // two groupinfo elements holding members a,b and c.
                    if (!strGroupIdArray.Contains(strGroupId))
                    {
                        if (strGroupIdArray.Count == 0)
                            strResult += "<groupinfo>";
                        else
                            strResult += "</members></groupinfo>" + "<groupinfo>";
                        // Values from the database are escaped for the XML.
                        strResult += "<name>" + SecurityElement.Escape(DBReader[1].ToString()) + "</name>";
                        strResult += "<corporateadminemail>" + SecurityElement.Escape(DBReader[2].ToString()) + "</corporateadminemail>";
                        strResult += "<members>";
                        strGroupIdArray.Add(strGroupId);
                    }
                    // Every row adds one member inside the currently open members element,
                    // including the first row of a new group.
                    strResult += "<member>" + SecurityElement.Escape(DBReader[3].ToString()) + "</member>";
                }
                // Closes the last group and the list; only reached when at least one row was read,
                // because the empty case returned earlier.
                strResult += "</members></groupinfo></grouplist>";
                boolReturnvalue = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }
                if (strGroupIdArray != null && strGroupIdArray.Count > 0)
                {
                    strGroupIdArray.Clear();
                }
            }
            return boolReturnvalue;

        }

        /// <summary>
        /// Gives list of all GDPR files of the user as xml string
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllGDPRFiles(string GdprFolderPath, string sEmail, out string strerror)
        {
            // Returns the decrypted Data.xml from the user's folder as text. An invalid email
            // makes GetUserFolder throw, and this catch only logs, so the caller then sees an
            // empty result with an empty strerror.
            string strReturnvalue = string.Empty;
            strerror = string.Empty;
            try
            {
                // The file list lives at <GDPR folder>/<email>/Data.xml, the same path
                // SaveFileInfoToXml writes.
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, sEmail), "Data.xml");
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        strerror = "Unable to decrypt the file: " + strFilePath;
                    }
                    else
                    {
                        strReturnvalue = strDecrypted;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + strFilePath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return strReturnvalue;
        }

        /// <summary>
        /// Get all members from group names
        /// </summary>
        /// <param name="groupname"></param>
        /// <param name="connection"></param>
        /// <param name="strerror"></param>
        /// <param name="strReturnvalue"></param>
        /// <returns></returns>       
        public static bool GetAllGdprGroupMembers(string groupname, MySql.Data.MySqlClient.MySqlConnection connection, out string strerror, out string strReturnvalue)
        {
            // Lists the member emails of every group whose name appears in a comma-separated list,
            // as members XML. The caller's connection is closed in finally, so it must be reopened
            // before further use. When nothing matches, the result is false and strerror names the
            // requested groups; exceptions are rethrown to the caller.
            bool boolReturnvalue = false;
            strerror = "";
            MySql.Data.MySqlClient.MySqlDataReader DBReader = null;
            MySql.Data.MySqlClient.MySqlCommand DbCommand = null;
            var strquery = "";
            strReturnvalue = string.Empty;
            try
            {
                // Lower-casing matches lower(b.gdpr_group_name) in the query; a null groupname
                // throws here, and the exception is rethrown from the catch.
                groupname = groupname.ToLower();
                // FIND_IN_SET looks for the group name as one item of the comma-separated
                // parameter, so "sales,hr" matches the groups Sales and HR, while "sales, hr" does
                // not match HR because the second item is " hr" with a space.
                strquery = "select a.gdpr_user_email from gdpr_group_user a inner join gdpr_groups b on a.gdpr_group_id = b.gdpr_group_id WHERE find_in_set(lower(b.gdpr_group_name),@groupnames)";
                DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                DbCommand.Parameters.Add("@groupnames", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = groupname;
                DBReader = DbCommand.ExecuteReader();

                strReturnvalue = "<members>";
                if (DBReader.HasRows)
                {
                    // A member who belongs to two of the requested groups comes back on two rows
                    // and so appears twice in the result.
                    while (DBReader.Read())
                    {
                        // Member emails are escaped for the XML.
                        strReturnvalue += "<member>" + SecurityElement.Escape(DBReader["gdpr_user_email"].ToString()) + "</member>";
                    }
                    boolReturnvalue = true;
                    strReturnvalue += "</members>";
                    // The whole members XML is written to the info log.
                    KHelper.fnCaptureInfoToLogs(strReturnvalue, false, "");
                }
                else
                {
                    boolReturnvalue = false;
                    strerror = "No suct group(s) present with name(s): " + groupname;
                    KHelper.fnCaptureInfoToLogs(strerror, false, "");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }
                if (connection != null)
                {
                    // Closes the caller's connection on every exit path.
                    connection.Close();
                }
            }
            return boolReturnvalue;

        }

        /// <summary>
        /// save file info to the xml
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="name"></param>
        /// <param name="gxkpath"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="extension"></param>
        /// <param name="refno"></param>
        /// <param name="filestatus"></param>
        /// <param name="strerror"></param>
        /// <param name="filesize"></param>
        /// <param name="isrequestpending"></param>
        /// <param name="request_ref"></param>
        /// <returns></returns>  
        public static bool SaveFileInfoToXml(string emailid, string name, string gxkpath, string GdprFolderPath, string extension, string refno, string filestatus, out string strerror, long filesize, bool isrequestpending, string request_ref = "")
        {
            // Records one file entry in the user's Data.xml and refuses a file name that is
            // already present, ignoring case; the user folder, the file and the filelist root are
            // created as needed. Children are written in the order name, createdon, modifeidon,
            // currentfilepath, extension, refno, filesize, request_ref, status, isrequestpending.
            // The element is spelled "modifeidon", and UpdateFileInfoFromXml looks it up with that
            // same spelling, so both must stay identical.
            bool boolResult = false;
            strerror = string.Empty;
            try
            {
                // The user's folder is created when missing.
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, emailid), "Data.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(strFilePath));
                DateTime dt = DateTime.Now;
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    // A decryption failure is only logged: strerror stays empty and the result
                    // false.
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strDecrypted))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        // Entries are fileinfo elements under a filelist root; an empty document
                        // gives an empty list and leads to the branch that builds the root.
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/filelist/fileinfo");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                // The duplicate check compares each stored file name with the
                                // new file name.
                                XmlNode xmlStoredName = xNode.SelectSingleNode("name");
                                if (xmlStoredName != null)
                                {
                                    string strStoredName = xmlStoredName.InnerText;
                                    // Only names are checked for duplicates, ignoring case; two
                                    // entries with the same refno but different names are both
                                    // accepted.
                                    if (strStoredName.Equals(name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "File already Exists";
                                        return boolResult;
                                    }
                                }
                            }

                            XmlNode xmlnodeFileinfo = xmldoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                            XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                            xmlname.InnerText = name;

                            XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            // The element name keeps the spelling "modifeidon", which
                            // UpdateFileInfoFromXml searches for when it refreshes the time stamp.
                            XmlNode xmlmodifiedon = xmldoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                            xmlmodifiedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode xmlpath = xmldoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                            xmlpath.InnerText = gxkpath;

                            XmlNode xmlextension = xmldoc.CreateNode(XmlNodeType.Element, "extension", null);
                            xmlextension.InnerText = extension;

                            XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                            xmlrefno.InnerText = refno;

                            XmlNode xmlmemory = xmldoc.CreateNode(XmlNodeType.Element, "filesize", null);
                            // filesize is a long here, so 2048 is stored as the text "2048".
                            xmlmemory.InnerText = filesize.ToString();

                            xmlnodeFileinfo.AppendChild(xmlname);
                            xmlnodeFileinfo.AppendChild(xmlcreatedon);
                            xmlnodeFileinfo.AppendChild(xmlmodifiedon);
                            xmlnodeFileinfo.AppendChild(xmlpath);
                            xmlnodeFileinfo.AppendChild(xmlextension);
                            xmlnodeFileinfo.AppendChild(xmlrefno);
                            xmlnodeFileinfo.AppendChild(xmlmemory);
                            XmlNode xmlnoderequestref = xmldoc.CreateNode(XmlNodeType.Element, "request_ref", null);
                            // request_ref defaults to an empty string, so the element is always
                            // written, possibly with no text.
                            xmlnoderequestref.InnerText = request_ref;
                            xmlnodeFileinfo.AppendChild(xmlnoderequestref);
                            XmlNode xmlstatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                            xmlstatus.InnerText = filestatus;
                            xmlnodeFileinfo.AppendChild(xmlstatus);
                            XmlNode xmlisrequestpending = xmldoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                            // Stored as "True" or "False" from bool.ToString(), the same text
                            // UpdateFileInfoFromXml writes.
                            xmlisrequestpending.InnerText = isrequestpending.ToString();
                            xmlnodeFileinfo.AppendChild(xmlisrequestpending);
                            // Both lookups return the same /filelist node, so the AppendChild
                            // below already places the new entry at the end of the list.
                            XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/filelist");
                            XmlNode xmlListnew = xmldoc.SelectSingleNode("/filelist");
                            xmlListnew.AppendChild(xmlnodeFileinfo);
                            xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                            // Save writes plain XML and EncryptFileData then gets the same path;
                            // readers of Data.xml decrypt its text first, so this order must be
                            // kept.
                            xmldoc.Save(strFilePath);
                            KHelper.EncryptFileData(strFilePath);
                            boolResult = true;
                        }
                        else
                        {
                            //if the file is empty then we need to prepare the xml
                            if (string.IsNullOrEmpty(strDecrypted))
                            {
                                // The document is empty here, so a filelist root is created, given
                                // this one entry, and appended as the document element.
                                XmlNode xmlnodeFilelist = xmldoc.CreateNode(XmlNodeType.Element, "filelist", null);
                                XmlNode xmlnodeFileinfo = xmldoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                                XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                                xmlname.InnerText = name;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlmodifiedon = xmldoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                                xmlmodifiedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlpath = xmldoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                                xmlpath.InnerText = gxkpath;

                                XmlNode xmlextension = xmldoc.CreateNode(XmlNodeType.Element, "extension", null);
                                xmlextension.InnerText = extension;

                                XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                                xmlrefno.InnerText = refno;

                                XmlNode xmlmemory = xmldoc.CreateNode(XmlNodeType.Element, "filesize", null);
                                xmlmemory.InnerText = filesize.ToString();

                                xmlnodeFileinfo.AppendChild(xmlname);
                                xmlnodeFileinfo.AppendChild(xmlcreatedon);
                                xmlnodeFileinfo.AppendChild(xmlmodifiedon);
                                xmlnodeFileinfo.AppendChild(xmlpath);
                                xmlnodeFileinfo.AppendChild(xmlextension);
                                xmlnodeFileinfo.AppendChild(xmlrefno);
                                xmlnodeFileinfo.AppendChild(xmlmemory);
                                XmlNode xmlnoderequestref = xmldoc.CreateNode(XmlNodeType.Element, "request_ref", null);
                                xmlnoderequestref.InnerText = request_ref;
                                xmlnodeFileinfo.AppendChild(xmlnoderequestref);

                                XmlNode xmlstatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                                xmlstatus.InnerText = filestatus;
                                xmlnodeFileinfo.AppendChild(xmlstatus);
                                XmlNode xmlisrequestpending = xmldoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                xmlisrequestpending.InnerText = isrequestpending.ToString();
                                xmlnodeFileinfo.AppendChild(xmlisrequestpending);

                                xmlnodeFilelist.AppendChild(xmlnodeFileinfo);
                                xmldoc.AppendChild(xmlnodeFilelist);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolResult = true;
                            }
                            else
                            {
                                // Reached when the decrypted XML has no fileinfo under /filelist,
                                // for example "<filelist/>"; a root with another name makes the
                                // lookup below return null and the exception reach strerror.
                                XmlNode xmlnodeFileinfo = xmldoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                                XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                                xmlname.InnerText = name;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlmodifiedon = xmldoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                                xmlmodifiedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlpath = xmldoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                                xmlpath.InnerText = gxkpath;

                                XmlNode xmlextension = xmldoc.CreateNode(XmlNodeType.Element, "extension", null);
                                xmlextension.InnerText = extension;

                                XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                                xmlrefno.InnerText = refno;

                                XmlNode xmlmemory = xmldoc.CreateNode(XmlNodeType.Element, "filesize", null);
                                xmlmemory.InnerText = filesize.ToString();

                                xmlnodeFileinfo.AppendChild(xmlname);
                                xmlnodeFileinfo.AppendChild(xmlcreatedon);
                                xmlnodeFileinfo.AppendChild(xmlmodifiedon);
                                xmlnodeFileinfo.AppendChild(xmlpath);
                                xmlnodeFileinfo.AppendChild(xmlextension);
                                xmlnodeFileinfo.AppendChild(xmlrefno);
                                xmlnodeFileinfo.AppendChild(xmlmemory);
                                XmlNode xmlnoderequestref = xmldoc.CreateNode(XmlNodeType.Element, "request_ref", null);
                                xmlnoderequestref.InnerText = request_ref;
                                xmlnodeFileinfo.AppendChild(xmlnoderequestref);

                                XmlNode xmlstatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                                xmlstatus.InnerText = filestatus;
                                xmlnodeFileinfo.AppendChild(xmlstatus);
                                XmlNode xmlisrequestpending = xmldoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                xmlisrequestpending.InnerText = isrequestpending.ToString();
                                xmlnodeFileinfo.AppendChild(xmlisrequestpending);

                                XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/filelist");
                                XmlNode xmlListnew = xmldoc.SelectSingleNode("/filelist");
                                xmlListnew.AppendChild(xmlnodeFileinfo);
                                xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolResult = true;
                            }
                        }
                    }
                }
                else
                {
                    // No Data.xml exists yet; the folder was already created above, so Save can
                    // write the new file.
                    XmlDocument xmldoc = new XmlDocument();

                    XmlNode xmlnodeFilelist = xmldoc.CreateNode(XmlNodeType.Element, "filelist", null);
                    XmlNode xmlnodeFileinfo = xmldoc.CreateNode(XmlNodeType.Element, "fileinfo", null);

                    XmlNode xmlname = xmldoc.CreateNode(XmlNodeType.Element, "name", null);
                    xmlname.InnerText = name;

                    XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode xmlmodifiedon = xmldoc.CreateNode(XmlNodeType.Element, "modifeidon", null);
                    xmlmodifiedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode xmlpath = xmldoc.CreateNode(XmlNodeType.Element, "currentfilepath", null);
                    xmlpath.InnerText = gxkpath;

                    XmlNode xmlextension = xmldoc.CreateNode(XmlNodeType.Element, "extension", null);
                    xmlextension.InnerText = extension;

                    XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                    xmlrefno.InnerText = refno;

                    XmlNode xmlmemory = xmldoc.CreateNode(XmlNodeType.Element, "filesize", null);
                    xmlmemory.InnerText = filesize.ToString();

                    xmlnodeFileinfo.AppendChild(xmlname);
                    xmlnodeFileinfo.AppendChild(xmlcreatedon);
                    xmlnodeFileinfo.AppendChild(xmlmodifiedon);
                    xmlnodeFileinfo.AppendChild(xmlpath);
                    xmlnodeFileinfo.AppendChild(xmlextension);
                    xmlnodeFileinfo.AppendChild(xmlrefno);
                    xmlnodeFileinfo.AppendChild(xmlmemory);
                    XmlNode xmlnoderequestref = xmldoc.CreateNode(XmlNodeType.Element, "request_ref", null);
                    xmlnoderequestref.InnerText = request_ref;
                    xmlnodeFileinfo.AppendChild(xmlnoderequestref);

                    XmlNode xmlstatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                    xmlstatus.InnerText = filestatus;
                    xmlnodeFileinfo.AppendChild(xmlstatus);
                    XmlNode xmlisrequestpending = xmldoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                    xmlisrequestpending.InnerText = isrequestpending.ToString();
                    xmlnodeFileinfo.AppendChild(xmlisrequestpending);

                    xmlnodeFilelist.AppendChild(xmlnodeFileinfo);
                    xmldoc.AppendChild(xmlnodeFilelist);
                    xmldoc.Save(strFilePath);
                    KHelper.EncryptFileData(strFilePath);
                    boolResult = true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, including an ArgumentException from
                // GetUserFolder for an invalid email; nothing is logged.
                strerror = ex.Message;
            }
            return boolResult;
        }
        /// <summary>
        /// deleting the file info from xml
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="refno"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool DeleteFileInfoFromXml(string emailid, string GdprFolderPath, string refno, out string strerror)
        {
            // Removes the first fileinfo whose refno equals the given refno, ignoring case, from
            // the user's Data.xml, then saves and hands the file to EncryptFileData. A missing
            // file, an empty list and no match all give false with the same "no such file"
            // message. A decryption failure is only logged, leaving strerror empty.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            try
            {
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, emailid), "Data.xml");
                DateTime dt = DateTime.Now;
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strData))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/filelist/fileinfo");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            bool boolFlag = false;
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                // Entries without a refno element are skipped and never removed.
                                XmlNode xmlrefno = xNode.SelectSingleNode("refno");
                                XmlNode xmlListOriginal = xmldoc.SelectSingleNode("/filelist");
                                XmlNode xmlListNew = xmldoc.SelectSingleNode("/filelist");

                                if (xmlrefno != null)
                                {
                                    string strrefno = xmlrefno.InnerText;
                                    // refno is compared with OrdinalIgnoreCase, so "ab12" removes
                                    // an entry stored as "AB12".
                                    if (strrefno.Equals(refno, StringComparison.OrdinalIgnoreCase))
                                    {
                                        boolFlag = true;
                                        // The removal is saved at once and the loop breaks, so
                                        // only one entry goes even when two share a refno.
                                        xmlListNew.RemoveChild(xNode);
                                        xmldoc.ReplaceChild(xmlListNew, xmlListOriginal);
                                        xmldoc.Save(strFilePath);
                                        KHelper.EncryptFileData(strFilePath);
                                        boolReturnvalue = true;
                                        break;
                                    }
                                }
                            }
                            if (!boolFlag)
                            {
                                strerror = "Unable to delete as no such file present";
                            }
                        }
                        else
                        {
                            strerror = "Unable to delete as no such file present";
                        }
                    }
                }
                else
                {
                    strerror = "Unable to delete as no such file present";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
            }
            return boolReturnvalue;
        }
        /// <summary>
        /// updating the file info into xml
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="GdprFolderPath"></param>
        /// <param name="refno"></param>
        /// <param name="strerror"></param>
        /// <param name="filestatus"></param>
        /// <param name="name"></param>
        /// <param name="extension"></param>
        /// <param name="filesize"></param>
        /// <param name="isrequestpending"></param>
        /// <param name="request_ref"></param>
        /// <returns></returns>
        public static bool UpdateFileInfoFromXml(string emailid, string GdprFolderPath, string refno, out string strerror, string filestatus, bool isrequestpending, string name = "", string extension = "", double filesize = 0, string request_ref = "")
        {
            // Finds the first fileinfo whose refno matches ignoring case and applies each optional
            // argument only when it carries a value: status when non-empty and present, name,
            // extension, filesize when not zero, and request_ref, which is added if absent.
            // isrequestpending is always written, replaced or added, which marks every matched
            // entry as edited, so a match is always saved with a refreshed modifeidon. No match
            // gives false with a "no such file" message.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            try
            {
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, emailid), "Data.xml");
                DateTime dt = DateTime.Now;
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strData))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/filelist/fileinfo");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            bool boolFlag = false;
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                // xNode1 is the same node as xNode, so the ReplaceChild at the end
                                // receives one node as both arguments; the edits are already in
                                // the document.
                                XmlNode xNode1 = xNode;
                                XmlNode xmlrefno = xNode.SelectSingleNode("refno");
                                XmlNode xmlListOriginal = xmldoc.SelectSingleNode("/filelist");
                                XmlNode xmlListNew = xmldoc.SelectSingleNode("/filelist");

                                if (xmlrefno != null)
                                {
                                    string strrefno = xmlrefno.InnerText;
                                    if (strrefno.Equals(refno, StringComparison.OrdinalIgnoreCase))
                                    {
                                        bool edited = false;
                                        boolFlag = true;
                                        XmlNode Status = xNode.SelectSingleNode("status");
                                        XmlNode StatusNew = xNode.SelectSingleNode("status");

                                        if (Status != null)
                                        {
                                            // An empty filestatus keeps the current status; a
                                            // non-empty one is written only when the entry already
                                            // has a status element.
                                            if (!string.IsNullOrEmpty(filestatus))
                                            {
                                                Status.InnerText = filestatus;
                                                xNode.ReplaceChild(Status, StatusNew);
                                                edited = true;
                                            }
                                        }

                                        // Name and extension follow the same rule: an empty
                                        // argument leaves the element alone, and a missing element
                                        // is not created.
                                        if (!string.IsNullOrEmpty(name))
                                        {
                                            XmlNode xmlName = xNode.SelectSingleNode("name");
                                            XmlNode xmlNameNew = xNode.SelectSingleNode("name");
                                            if (xmlName != null)
                                            {
                                                xmlName.InnerText = name;
                                                xNode.ReplaceChild(xmlName, xmlNameNew);
                                                edited = true;
                                            }
                                        }

                                        if (!string.IsNullOrEmpty(extension))
                                        {
                                            XmlNode xmlExtension = xNode.SelectSingleNode("extension");
                                            XmlNode xmlExtensionNew = xNode.SelectSingleNode("extension");
                                            if (xmlExtension != null)
                                            {
                                                xmlExtension.InnerText = extension;
                                                xNode.ReplaceChild(xmlExtension, xmlExtensionNew);
                                                edited = true;
                                            }
                                        }

                                        // Zero means "leave the size alone". double.ToString()
                                        // uses the current culture, so 1.5 may be written as "1,5"
                                        // where the comma is the decimal separator, while 2048
                                        // stays "2048".
                                        if (filesize != 0)
                                        {
                                            XmlNode xmlfilesize = xNode.SelectSingleNode("filesize");
                                            XmlNode xmlfilesizeNew = xNode.SelectSingleNode("filesize");
                                            if (xmlfilesize != null)
                                            {
                                                xmlfilesize.InnerText = filesize.ToString();
                                                xNode.ReplaceChild(xmlfilesize, xmlfilesizeNew);
                                                edited = true;
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(request_ref))
                                        {
                                            XmlNode xmlrequestref = xNode.SelectSingleNode("request_ref");
                                            XmlNode xmlrequestrefNew = xNode.SelectSingleNode("request_ref");
                                            if (xmlrequestref != null)
                                            {
                                                {
                                                    xmlrequestref.InnerText = request_ref;
                                                    xNode.ReplaceChild(xmlrequestref, xmlrequestrefNew);
                                                    edited = true;
                                                }
                                            }
                                            else
                                            {
                                                // An entry written without request_ref gets one
                                                // appended at the end; this path does not set
                                                // edited, but the isrequestpending step below always
                                                // does.
                                                XmlNode xmlnoderequestref = xmldoc.CreateNode(XmlNodeType.Element, "request_ref", null);
                                                xmlnoderequestref.InnerText = request_ref;
                                                xNode.AppendChild(xmlnoderequestref);
                                            }
                                        }

                                        XmlNode xmlisrequestpending = xNode.SelectSingleNode("isrequestpending");
                                        XmlNode xmlisrequestpendingNew = xNode.SelectSingleNode("isrequestpending");
                                        if (xmlisrequestpending != null)
                                        {
                                            xmlisrequestpending.InnerText = isrequestpending.ToString();
                                            xNode.ReplaceChild(xmlisrequestpending, xmlisrequestpendingNew);
                                            edited = true;
                                        }
                                        else
                                        {
                                            // Entries without the element get a new
                                            // isrequestpending child appended at the end.
                                            XmlNode xmlnodeisrequestpending = xmldoc.CreateNode(XmlNodeType.Element, "isrequestpending", null);
                                            xmlnodeisrequestpending.InnerText = isrequestpending.ToString();
                                            xNode.AppendChild(xmlnodeisrequestpending);
                                            edited = true;
                                        }


                                        // Both branches of the isrequestpending step set edited,
                                        // so this block runs for every matched entry.
                                        if (edited)
                                        {
                                            // Looked up with the "modifeidon" spelling used by
                                            // SaveFileInfoToXml; an entry without that element
                                            // keeps no update time, since none is added here.
                                            XmlNode xmlmodifiedon = xNode.SelectSingleNode("modifeidon");
                                            XmlNode xmlmodifiedonNew = xNode.SelectSingleNode("modifeidon");
                                            if (xmlmodifiedon != null)
                                            {
                                                xmlmodifiedon.InnerText = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                                                xNode.ReplaceChild(xmlmodifiedon, xmlmodifiedonNew);

                                            }

                                            // The changes are saved and encrypted and the loop
                                            // breaks, so a second entry with the same refno stays
                                            // unchanged.
                                            xmlListNew.ReplaceChild(xNode, xNode1);
                                            xmldoc.ReplaceChild(xmlListNew, xmlListOriginal);
                                            boolReturnvalue = true;
                                            xmldoc.Save(strFilePath);
                                            KHelper.EncryptFileData(strFilePath);
                                            break;
                                        }
                                    }
                                }
                            }
                            // boolFlag stays false only when no refno matched at all.
                            if (!boolFlag)
                            {
                                strerror = "Unable to update as no such file present";
                            }
                        }
                        else
                        {
                            strerror = "Unable to update as no such file present";
                        }
                    }
                }
                else
                {
                    strerror = "Unable to update as no such file present";
                }
            }
            catch (Exception ex)
            {
                strerror = ex.Message;
            }
            return boolReturnvalue;
        }
        /// <summary>
        /// Checks whether any company info is saved for the login id
        /// </summary>
        /// <param name="strLoginID"></param>
        /// <returns></returns>
        public static bool fnIsAnyCompanyPresentForGDPR(string strLoginID)
        {
            // Opens its own connection from configuration, checks whether gdpr_user_company_info
            // has a row whose email matches strLoginID ignoring case, and returns true when one
            // exists. The metadata is not read, so a row with empty metadata still counts.
            // Exceptions are logged and rethrown, and the connection is closed in finally on every
            // path.
            MySql.Data.MySqlClient.MySqlCommand DbCommand = null;
            MySql.Data.MySqlClient.MySqlDataReader DBReader = null;
            string strquery = "";
            MySql.Data.MySqlClient.MySqlConnection connection = null;
            string strReturnvalue = string.Empty;
            bool boolResult = false;
            try
            {
                // connection starts as null, so this block always runs and the method never shares
                // a caller's connection.
                if (connection == null)
                {
                    string strconn = ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb");
                    connection = new MySql.Data.MySqlClient.MySqlConnection(strconn);
                    connection.Open();
                }
                strquery = "SELECT metadata FROM gdpr_user_company_info  WHERE Lower(email)=Lower(@email)";
                // The query runs only when the connection reports Open; otherwise the result stays
                // false.
                if (connection != null && connection.State == System.Data.ConnectionState.Open)
                {

                    DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                    DbCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strLoginID;
                    DBReader = DbCommand.ExecuteReader();

                    string strGetData = string.Empty;

                    // One row is enough; Read returning true is the only thing checked.
                    if (DBReader.Read())
                    {
                        boolResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                // A bare throw rethrows the same exception with its original stack trace after it
                // has been logged.
                throw;
            }
            finally
            {
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return boolResult;
        }

        /// <summary>
        /// saveing the company info into the xml
        /// </summary>
        /// <param name="emailid"></param>
        /// <param name="name"></param>
        /// <param name="companyurl"></param>
        /// <param name="companylogo"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool SaveCompanyinfotoXml(string emailid, string name, string companyurl, string companylogo, out string strerror, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            // Adds one company to the list kept for the email in gdpr_user_company_info.metadata.
            // An existing row is decrypted, checked for a companyname already present ignoring
            // case, extended through CreateCompanyNode, encrypted and written back with UPDATE;
            // without a row a new list is built and stored with INSERT. The result is true when
            // the write affects at least one row. The caller's connection is closed in finally, so
            // it must be reopened afterwards.
            bool boolResult = false;
            MySql.Data.MySqlClient.MySqlCommand DbCommand = null;
            MySql.Data.MySqlClient.MySqlDataReader DBReader = null;
            string strquery = "";
            strerror = string.Empty;
            try
            {
                strquery = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";
                DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                DbCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = emailid;
                DBReader = DbCommand.ExecuteReader();
                DateTime dt = DateTime.Now;
                // Only the first row for the email is read; its presence decides between the
                // UPDATE path and the INSERT path.
                if (DBReader.Read())
                {
                    object objMetadata = DBReader["metadata"];
                    string metadataVal = "";
                    // A NULL column arrives as DBNull.Value and, like an empty blob, leaves
                    // metadataVal empty, which the next check treats as an empty list.
                    if (objMetadata != null && objMetadata != DBNull.Value)
                    {
                        byte[] metadataBytes = (byte[])objMetadata;
                        if (metadataBytes != null && metadataBytes.Length > 0)
                        {
                            metadataVal = Encoding.UTF8.GetString(metadataBytes);
                        }
                    }
                    string strDecrypted = string.Empty;
                    // Empty or NULL metadata is an empty list. On decryption failure, the reader
                    // stays open until finally, and the method returns false with an empty strerror.
                    if (!string.IsNullOrEmpty(metadataVal) && !KSecure.SymmIOS.Decrypt(metadataVal, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        // The reader is closed here, before the XML work and before the UPDATE,
                        // since the connection allows only one open reader.
                        if (DBReader != null)
                        {
                            DBReader.Close();
                            DBReader = null;
                        }
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strDecrypted))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }

                        bool boolSave = false;
                        string companyxml = "";


                        // An existing list with companies takes the duplicate check; an empty
                        // document or a root without companies goes to the else branch.
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/companylist/company");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            foreach (XmlNode xNode in xmlNodeList)
                            {
                                XmlNode xmlcompanyname = xNode.SelectSingleNode("companyname");
                                if (xmlcompanyname != null)
                                {
                                    string strcompanyname = xmlcompanyname.InnerText;
                                    // The duplicate check compares each stored companyname with
                                    // the new company name.
                                    if (strcompanyname.Equals(name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        strerror = "company already Exists";
                                        return boolResult;
                                    }
                                }
                            }
                            // The new company is appended at the end of companylist, after the
                            // duplicate scan has found no clash.
                            XmlNode xmlnodecompany = CreateCompanyNode(xmldoc, name, companyurl, companylogo);
                            XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/companylist");
                            XmlNode xmlListnew = xmldoc.SelectSingleNode("/companylist");
                            xmlListnew.AppendChild(xmlnodecompany);
                            xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                            companyxml = xmldoc.InnerXml;
                            boolSave = true;
                        }
                        else
                        {
                            // The row's metadata decrypts to an empty string, so a new
                            // companylist root is created.
                            if (string.IsNullOrEmpty(strDecrypted))
                            {
                                XmlNode xmlnodeCompanyList = xmldoc.CreateNode(XmlNodeType.Element, "companylist", null);
                                XmlNode xmlnodecompany = CreateCompanyNode(xmldoc, name, companyurl, companylogo);
                                xmlnodeCompanyList.AppendChild(xmlnodecompany);
                                xmldoc.AppendChild(xmlnodeCompanyList);
                                companyxml = xmldoc.InnerXml;
                                boolSave = true;
                            }
                            else
                            {
                                XmlNode xmlnodecompany = CreateCompanyNode(xmldoc, name, companyurl, companylogo);
                                XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/companylist");
                                XmlNode xmlListnew = xmldoc.SelectSingleNode("/companylist");
                                xmlListnew.AppendChild(xmlnodecompany);
                                xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                                companyxml = xmldoc.InnerXml;
                                boolSave = true;
                            }
                        }

                        if (boolSave)
                        {
                            if (DBReader != null)
                            {
                                DBReader.Close();
                                DBReader = null;
                            }
                            // The edited XML is encrypted as one string and then stored as its
                            // UTF-8 bytes, the form that DeleteUserFromCompanyXml and
                            // GetGDPRCompanies decode.
                            string strXmlData = KSecure.SymmIOS.Encrypt(companyxml, KSecure.Constants.IOSEXCHANGE);
                            strquery = "UPDATE gdpr_user_company_info SET metadata=@metadata,modified=@modified WHERE Lower(email)=Lower(@email)";
                            DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                            byte[] arrEncryptedBytes = System.Text.Encoding.UTF8.GetBytes(strXmlData);

                            // A second command object is built for the same UPDATE text, and this
                            // second one is the command executed.
                            DbCommand = new MySql.Data.MySqlClient.MySqlCommand();
                            DbCommand.Connection = connection;
                            DbCommand.CommandText = strquery;

                            MySql.Data.MySqlClient.MySqlParameter paramemail = new MySql.Data.MySqlClient.MySqlParameter("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                            MySql.Data.MySqlClient.MySqlParameter parammodified = new MySql.Data.MySqlClient.MySqlParameter("@modified", MySql.Data.MySqlClient.MySqlDbType.DateTime);
                            MySql.Data.MySqlClient.MySqlParameter parammetadata = new MySql.Data.MySqlClient.MySqlParameter("@metadata", MySql.Data.MySqlClient.MySqlDbType.LongBlob, arrEncryptedBytes.Length);

                            paramemail.Value = emailid;
                            parammodified.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            parammetadata.Value = arrEncryptedBytes;

                            DbCommand.Parameters.Add(paramemail);
                            DbCommand.Parameters.Add(parammodified);
                            DbCommand.Parameters.Add(parammetadata);

                            var nRowsAffected = DbCommand.ExecuteNonQuery();

                            // When the UPDATE touches no row, the result is false and strerror
                            // stays empty.
                            if (nRowsAffected >= 1)
                            {
                                boolResult = true;
                            }
                            else
                            {
                                boolResult = false;
                            }
                        }
                    }
                }
                else
                {
                    // No row exists for the email: a new single-company list is built and stored
                    // with INSERT instead of UPDATE.
                    if (DBReader != null)
                    {
                        DBReader.Close();
                        DBReader = null;
                    }
                    XmlDocument xmldoc = new XmlDocument();
                    XmlNode xmlnodeCompanyList = xmldoc.CreateNode(XmlNodeType.Element, "companylist", null);
                    XmlNode xmlnodecompany = CreateCompanyNode(xmldoc, name, companyurl, companylogo);
                    xmlnodeCompanyList.AppendChild(xmlnodecompany);
                    xmldoc.AppendChild(xmlnodeCompanyList);

                    string strXmlData = KSecure.SymmIOS.Encrypt(xmldoc.InnerXml, KSecure.Constants.IOSEXCHANGE);
                    byte[] arrEncryptedBytes = System.Text.Encoding.UTF8.GetBytes(strXmlData);

                    DbCommand = new MySql.Data.MySqlClient.MySqlCommand();
                    DbCommand.Connection = connection;
                    // The ?-prefixed names are parameter markers that MySQL Connector/NET accepts
                    // in the same way as the @ prefix used in the other queries.
                    strquery = @"INSERT INTO gdpr_user_company_info (email,metadata,modified) VALUES (?email, ?metadata, ?modified)";
                    DbCommand.CommandText = strquery;
                    MySql.Data.MySqlClient.MySqlParameter paramemail = new MySql.Data.MySqlClient.MySqlParameter("?email", MySql.Data.MySqlClient.MySqlDbType.VarChar);
                    MySql.Data.MySqlClient.MySqlParameter parammodified = new MySql.Data.MySqlClient.MySqlParameter("?modified", MySql.Data.MySqlClient.MySqlDbType.DateTime);
                    MySql.Data.MySqlClient.MySqlParameter parammetadata = new MySql.Data.MySqlClient.MySqlParameter("?metadata", MySql.Data.MySqlClient.MySqlDbType.LongBlob, arrEncryptedBytes.Length);

                    paramemail.Value = emailid;
                    parammodified.Value = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                    parammetadata.Value = arrEncryptedBytes;

                    DbCommand.Parameters.Add(paramemail);
                    DbCommand.Parameters.Add(parammodified);
                    DbCommand.Parameters.Add(parammetadata);

                    var nRowsAffected = DbCommand.ExecuteNonQuery();
                    // The result is true only when the INSERT reports at least one affected row.
                    if (nRowsAffected > 0)
                    {
                        boolResult = true;
                    }
                    else
                    {
                        boolResult = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message goes to strerror and the exception to the log; the result stays
                // false.
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return boolResult;
        }
        /// <summary>
        /// Create the company node
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="name"></param>
        /// <param name="companyurl"></param>
        /// <param name="companylogo"></param>
        /// <returns></returns>
        public static XmlNode CreateCompanyNode(XmlDocument xmlDoc, string name, string companyurl, string companylogo)
        {
            // Builds a detached company element owned by xmlDoc, with the children companyname,
            // companyurl and companylogo in that order, and leaves appending to the caller.
            // SaveCompanyinfotoXml checks duplicates on companyname and DeleteUserFromCompanyXml
            // matches on companyurl, so these element names tie the three methods together. On an
            // exception the error is logged and the return is null or a partly built element.
            XmlNode xmlnodecompany = null;
            try
            {
                // The node is created by xmlDoc so that the caller can append it into that same
                // document.
                xmlnodecompany = xmlDoc.CreateNode(XmlNodeType.Element, "company", null);

                XmlNode xmlnodecompanyname = xmlDoc.CreateNode(XmlNodeType.Element, "companyname", null);
                xmlnodecompanyname.InnerText = name;

                XmlNode xmlnodecompanyurl = xmlDoc.CreateNode(XmlNodeType.Element, "companyurl", null);
                xmlnodecompanyurl.InnerText = companyurl;

                XmlNode xmlnodecompanylogo = xmlDoc.CreateNode(XmlNodeType.Element, "companylogo", null);
                xmlnodecompanylogo.InnerText = companylogo;

                xmlnodecompany.AppendChild(xmlnodecompanyname);
                xmlnodecompany.AppendChild(xmlnodecompanyurl);
                xmlnodecompany.AppendChild(xmlnodecompanylogo);
            }
            catch (Exception ex)
            {

                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return xmlnodecompany;
        }

        /// <summary>
        /// Returns the decrypted company list stored for the email as text, without parsing it. The
        /// caller's connection is not closed here, only the reader. No row for the email gives an
        /// empty result and a strerror naming the email; an exception is only logged and leaves
        /// strerror empty.
        /// </summary>
        public static string GetGDPRCompanies(MySql.Data.MySqlClient.MySqlConnection connection, string emailid, out string strerror)
        {
            string strReturnvalue = string.Empty;
            strerror = string.Empty;
            MySql.Data.MySqlClient.MySqlCommand DbCommand = null;
            MySql.Data.MySqlClient.MySqlDataReader DBReader = null;
            string strquery = "";

            try
            {
                strquery = "SELECT metadata FROM gdpr_user_company_info WHERE Lower(email)=Lower(@email)";
                DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                DbCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = emailid;
                DBReader = DbCommand.ExecuteReader();
                if (DBReader.Read())
                {
                    object objMetadata = DBReader["metadata"];
                    string metadataVal = "";
                    // A NULL metadata column and an empty blob both leave metadataVal as an empty
                    // string before decryption.
                    if (objMetadata != null && objMetadata != DBNull.Value)
                    {
                        byte[] metadataBytes = (byte[])objMetadata;
                        if (metadataBytes != null && metadataBytes.Length > 0)
                        {
                            metadataVal = Encoding.UTF8.GetString(metadataBytes);
                        }
                    }
                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(metadataVal, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        // A decryption failure gives an empty result with a short strerror and no
                        // log entry.
                        strerror = "Unable to decrypt the data";
                    }
                    else
                    {
                        strReturnvalue = strDecrypted;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , record for : " + emailid + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }
            }
            return strReturnvalue;
        }
        #region GDPR Notes

        /// <summary>
        /// Returns GDPR Note Xml string
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllGDPRNotes(string GdprFolderPath, string sEmail, out string strerror)
        {
            // Returns the decrypted Notes/Notes.xml from the user's folder as text. An invalid
            // email or any other exception is only logged, so the caller then sees an empty result
            // and an empty strerror.
            string strReturnvalue = string.Empty;
            strerror = string.Empty;
            try
            {
                // The notes file sits in a Notes subfolder of the user folder, the same path
                // SaveGDPRNoteToFile writes.
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, sEmail), "Notes", "Notes.xml");
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        strerror = "Unable to decrypt the file: " + strFilePath;
                    }
                    else
                    {
                        strReturnvalue = strDecrypted;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + strFilePath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return strReturnvalue;
        }

        /// <summary>
        /// Saves GDPR Note into file
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="NoteSubject"></param>
        /// <param name="Noteref"></param>
        /// <param name="noteWriter"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool SaveGDPRNoteToFile(string GdprFolderPath, string sEmail, string NoteSubject, string Noteref, string noteWriter, bool isinternal, out string strerror)
        {
            // Appends one note holding subject, createdon, refno, notewriter and isinternal to the
            // user's Notes/Notes.xml, creating the folder, file or notes root as needed. There is
            // no duplicate check, so notes with the same refno accumulate. Returns true after Save
            // and EncryptFileData; an exception sets strerror and is logged.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            try
            {
                // The Notes folder is created when missing.
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, sEmail), "Notes", "Notes.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(strFilePath));
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    // A decryption failure is only logged: strerror stays empty and the result
                    // false.
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strDecrypted))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/notes/note");
                        // A list with notes means the notes root exists; the new note goes at its
                        // end without any duplicate check.
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "note", null);

                            XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                            xmlsubject.InnerText = NoteSubject;

                            XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                            xmlrefno.InnerText = Noteref;

                            XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                            xmlnotewriter.InnerText = noteWriter;

                            XmlNode xmlisinternal = xmldoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                            // isinternal is stored as "True" or "False" from bool.ToString().
                            xmlisinternal.InnerText = isinternal.ToString();

                            xmlnodeNote.AppendChild(xmlsubject);
                            xmlnodeNote.AppendChild(xmlcreatedon);
                            xmlnodeNote.AppendChild(xmlrefno);
                            xmlnodeNote.AppendChild(xmlnotewriter);
                            xmlnodeNote.AppendChild(xmlisinternal);

                            // Both lookups return the same /notes node, so AppendChild already
                            // places the note inside xmldoc.
                            XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/notes");
                            XmlNode xmlListnew = xmldoc.SelectSingleNode("/notes");
                            xmlListnew.AppendChild(xmlnodeNote);
                            xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                            xmldoc.Save(strFilePath);
                            KHelper.EncryptFileData(strFilePath);
                            boolReturnvalue = true;
                        }
                        else
                        {
                            //if the file is empty then we need to prepare the xml
                            if (string.IsNullOrEmpty(strDecrypted))
                            {
                                // The document is empty here, so a notes root is created, given
                                // the one note, and appended as the document element.
                                XmlNode xmlnodeNotes = xmldoc.CreateNode(XmlNodeType.Element, "notes", null);
                                XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "note", null);

                                XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                                xmlsubject.InnerText = NoteSubject;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                                xmlrefno.InnerText = Noteref;

                                XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                                xmlnotewriter.InnerText = noteWriter;

                                XmlNode xmlisinternal = xmldoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                                xmlisinternal.InnerText = isinternal.ToString();

                                xmlnodeNote.AppendChild(xmlsubject);
                                xmlnodeNote.AppendChild(xmlcreatedon);
                                xmlnodeNote.AppendChild(xmlrefno);
                                xmlnodeNote.AppendChild(xmlnotewriter);
                                xmlnodeNote.AppendChild(xmlisinternal);

                                xmlnodeNotes.AppendChild(xmlnodeNote);
                                xmldoc.AppendChild(xmlnodeNotes);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolReturnvalue = true;
                            }
                            else
                            {
                                // Reached when the decrypted XML has no note under /notes, for
                                // example "<notes/>"; a root with another name makes the lookup
                                // below return null and the exception reach the catch.
                                XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "note", null);

                                XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                                xmlsubject.InnerText = NoteSubject;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                                xmlrefno.InnerText = Noteref;

                                XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                                xmlnotewriter.InnerText = noteWriter;

                                XmlNode xmlisinternal = xmldoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                                xmlisinternal.InnerText = isinternal.ToString();

                                xmlnodeNote.AppendChild(xmlsubject);
                                xmlnodeNote.AppendChild(xmlcreatedon);
                                xmlnodeNote.AppendChild(xmlrefno);
                                xmlnodeNote.AppendChild(xmlnotewriter);
                                xmlnodeNote.AppendChild(xmlisinternal);

                                XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/notes");
                                XmlNode xmlListnew = xmldoc.SelectSingleNode("/notes");
                                xmlListnew.AppendChild(xmlnodeNote);
                                xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolReturnvalue = true;
                            }

                        }
                    }
                }
                else
                {
                    // No Notes.xml exists yet; the Notes folder was created above, so Save can
                    // write the new file.
                    XmlDocument xmldoc = new XmlDocument();

                    XmlNode xmlnodeNotes = xmldoc.CreateNode(XmlNodeType.Element, "notes", null);
                    XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "note", null);

                    XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                    xmlsubject.InnerText = NoteSubject;

                    XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                    xmlrefno.InnerText = Noteref;

                    XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "notewriter", null);
                    xmlnotewriter.InnerText = noteWriter;

                    XmlNode xmlisinternal = xmldoc.CreateNode(XmlNodeType.Element, "isinternal", null);
                    xmlisinternal.InnerText = isinternal.ToString();


                    xmlnodeNote.AppendChild(xmlsubject);
                    xmlnodeNote.AppendChild(xmlcreatedon);
                    xmlnodeNote.AppendChild(xmlrefno);
                    xmlnodeNote.AppendChild(xmlnotewriter);
                    xmlnodeNote.AppendChild(xmlisinternal);

                    xmlnodeNotes.AppendChild(xmlnodeNote);
                    xmldoc.AppendChild(xmlnodeNotes);
                    xmldoc.Save(strFilePath);
                    KHelper.EncryptFileData(strFilePath);
                    boolReturnvalue = true;
                }
            }
            catch (Exception ex)
            {
                // The message goes to strerror and the exception to the log; the result stays
                // false.
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return boolReturnvalue;
        }
        #endregion
        #region gdpr requests

        /// <summary>
        /// Gets the Gdpr Requests xml
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static string GetAllGDPRRequests(string GdprFolderPath, string sEmail, out string strerror)
        {
            // Returns the decrypted Requests/Requests.xml from the user's folder as text. An
            // exception is only logged, so the caller then sees an empty result with an empty
            // strerror.
            string strReturnvalue = string.Empty;
            strerror = string.Empty;
            try
            {
                // The same path is built by SaveGDPRRequestToFile; UpdateGDPRRequestXMLFile takes
                // this full file path from its caller instead of the folder and email.
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, sEmail), "Requests", "Requests.xml");
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        strerror = "Unable to decrypt the file: " + strFilePath;
                    }
                    else
                    {
                        strReturnvalue = strDecrypted;
                    }
                }
                else
                {
                    strerror = "Can not list the documents , file: " + strFilePath + " does not exists";
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return strReturnvalue;
        }

        /// <summary>
        /// Saves GDPR Request into xml by the customer
        /// </summary>
        /// <param name="GdprFolderPath"></param>
        /// <param name="sEmail"></param>
        /// <param name="requestSubject"></param>
        /// <param name="requestref"></param>
        /// <param name="requester"></param>
        /// <param name="requesttype"></param>
        /// <param name="strerror"></param>
        /// <param name="requestStatus"></param>
        /// <returns></returns>
        public static bool SaveGDPRRequestToFile(string GdprFolderPath, string sEmail, string requestSubject, string requestref, string requester, string requesttype, out string strerror, string requestStatus = "Pending")
        {
            // Appends one request holding subject, createdon, refno, requester, requesttype and
            // status, with status defaulting to "Pending", to the user's Requests/Requests.xml,
            // creating folder, file or root as needed. There is no duplicate check on refno. The
            // catch only logs, so a failure returns false with an empty strerror.
            bool boolReturnvalue = false;
            strerror = string.Empty;
            try
            {
                string strFilePath = Path.Combine(GetUserFolder(GdprFolderPath, sEmail), "Requests", "Requests.xml");
                // Creates the Requests subfolder, and the user folder above it, when they are
                // missing; existing folders are left as they are.
                Directory.CreateDirectory(Path.GetDirectoryName(strFilePath));
                if (System.IO.File.Exists(strFilePath))
                {
                    string strData = File.ReadAllText(strFilePath);

                    string strDecrypted = string.Empty;
                    // A decryption failure is only logged: strerror stays empty and the result
                    // false.
                    if (!KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted))
                    {
                        KHelper.fnCaptureExceptionToLogs("GDPRFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt the GDPR file", "");
                    }
                    else
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        if (!string.IsNullOrEmpty(strDecrypted))
                        {
                            xmldoc.LoadXml(strDecrypted);
                        }
                        XmlNodeList xmlNodeList = xmldoc.SelectNodes("/requests/request");
                        if (xmlNodeList != null && xmlNodeList.Count > 0)
                        {
                            // Despite its name, xmlnodeNote holds the new request element and
                            // xmlnotewriter its requester child.
                            XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "request", null);

                            XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                            xmlsubject.InnerText = requestSubject;

                            XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                            xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                            XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                            xmlrefno.InnerText = requestref;

                            XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "requester", null);
                            xmlnotewriter.InnerText = requester;

                            XmlNode xmlrequesttype = xmldoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                            xmlrequesttype.InnerText = requesttype;

                            XmlNode xmlStatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                            // status is appended sixth, after subject, createdon, refno, requester
                            // and requesttype; UpdateGDPRRequestXMLFile writes the status by that
                            // position, so the append order must not change.
                            xmlStatus.InnerText = requestStatus;

                            xmlnodeNote.AppendChild(xmlsubject);
                            xmlnodeNote.AppendChild(xmlcreatedon);
                            xmlnodeNote.AppendChild(xmlrefno);
                            xmlnodeNote.AppendChild(xmlnotewriter);
                            xmlnodeNote.AppendChild(xmlrequesttype);
                            xmlnodeNote.AppendChild(xmlStatus);

                            // Both lookups return the same /requests node, so AppendChild already
                            // places the request inside xmldoc.
                            XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/requests");
                            XmlNode xmlListnew = xmldoc.SelectSingleNode("/requests");
                            xmlListnew.AppendChild(xmlnodeNote);
                            xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                            xmldoc.Save(strFilePath);
                            KHelper.EncryptFileData(strFilePath);
                            boolReturnvalue = true;
                        }
                        else
                        {
                            //if the file is empty then we need to prepare the xml
                            if (string.IsNullOrEmpty(strDecrypted))
                            {
                                // The document is empty here, so a requests root is created, given
                                // the one request, and appended as the document element.
                                XmlNode xmlnodeNotes = xmldoc.CreateNode(XmlNodeType.Element, "requests", null);
                                XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "request", null);

                                XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                                xmlsubject.InnerText = requestSubject;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                                xmlrefno.InnerText = requestref;

                                XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "requester", null);
                                xmlnotewriter.InnerText = requester;

                                XmlNode xmlrequesttype = xmldoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                                xmlrequesttype.InnerText = requesttype;

                                XmlNode xmlStatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                                xmlStatus.InnerText = requestStatus;

                                xmlnodeNote.AppendChild(xmlsubject);
                                xmlnodeNote.AppendChild(xmlcreatedon);
                                xmlnodeNote.AppendChild(xmlrefno);
                                xmlnodeNote.AppendChild(xmlnotewriter);
                                xmlnodeNote.AppendChild(xmlrequesttype);
                                xmlnodeNote.AppendChild(xmlStatus);


                                xmlnodeNotes.AppendChild(xmlnodeNote);
                                xmldoc.AppendChild(xmlnodeNotes);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolReturnvalue = true;
                            }
                            else
                            {
                                // Reached when the decrypted XML has no request under /requests,
                                // for example "<requests/>"; a root with another name makes the
                                // lookup below return null and the exception reach the catch.
                                XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "request", null);

                                XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                                xmlsubject.InnerText = requestSubject;

                                XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                                xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                                XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                                xmlrefno.InnerText = requestref;

                                XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "requester", null);
                                xmlnotewriter.InnerText = requester;

                                XmlNode xmlrequesttype = xmldoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                                xmlrequesttype.InnerText = requesttype;

                                XmlNode xmlStatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                                xmlStatus.InnerText = requestStatus;

                                xmlnodeNote.AppendChild(xmlsubject);
                                xmlnodeNote.AppendChild(xmlcreatedon);
                                xmlnodeNote.AppendChild(xmlrefno);
                                xmlnodeNote.AppendChild(xmlnotewriter);
                                xmlnodeNote.AppendChild(xmlrequesttype);
                                xmlnodeNote.AppendChild(xmlStatus);

                                XmlNode xmlListoriginal = xmldoc.SelectSingleNode("/requests");
                                XmlNode xmlListnew = xmldoc.SelectSingleNode("/requests");
                                xmlListnew.AppendChild(xmlnodeNote);
                                xmldoc.ReplaceChild(xmlListnew, xmlListnew);
                                xmldoc.Save(strFilePath);
                                KHelper.EncryptFileData(strFilePath);
                                boolReturnvalue = true;
                            }

                        }
                    }
                }
                else
                {
                    // No Requests.xml exists yet; the folder was created above, so Save can write
                    // the new file.
                    XmlDocument xmldoc = new XmlDocument();

                    XmlNode xmlnodeNotes = xmldoc.CreateNode(XmlNodeType.Element, "requests", null);
                    XmlNode xmlnodeNote = xmldoc.CreateNode(XmlNodeType.Element, "request", null);

                    XmlNode xmlsubject = xmldoc.CreateNode(XmlNodeType.Element, "subject", null);
                    xmlsubject.InnerText = requestSubject;

                    XmlNode xmlcreatedon = xmldoc.CreateNode(XmlNodeType.Element, "createdon", null);
                    xmlcreatedon.InnerText = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                    XmlNode xmlrefno = xmldoc.CreateNode(XmlNodeType.Element, "refno", null);
                    xmlrefno.InnerText = requestref;

                    XmlNode xmlnotewriter = xmldoc.CreateNode(XmlNodeType.Element, "requester", null);
                    xmlnotewriter.InnerText = requester;

                    XmlNode xmlrequesttype = xmldoc.CreateNode(XmlNodeType.Element, "requesttype", null);
                    xmlrequesttype.InnerText = requesttype;

                    XmlNode xmlStatus = xmldoc.CreateNode(XmlNodeType.Element, "status", null);
                    xmlStatus.InnerText = requestStatus;

                    xmlnodeNote.AppendChild(xmlsubject);
                    xmlnodeNote.AppendChild(xmlcreatedon);
                    xmlnodeNote.AppendChild(xmlrefno);
                    xmlnodeNote.AppendChild(xmlnotewriter);
                    xmlnodeNote.AppendChild(xmlrequesttype);
                    xmlnodeNote.AppendChild(xmlStatus);


                    xmlnodeNotes.AppendChild(xmlnodeNote);
                    xmldoc.AppendChild(xmlnodeNotes);
                    xmldoc.Save(strFilePath);
                    KHelper.EncryptFileData(strFilePath);
                    boolReturnvalue = true;
                }
            }
            catch (Exception ex)
            {
                // Only logging happens here; strerror stays empty even though the result is false.
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return boolReturnvalue;
        }

        /// <summary>
        /// Get all GDPR Groups the member belongs to
        /// </summary>
        /// <param name="memberEmail"></param>
        /// <param name="connection"></param>
        /// <param name="strError"></param>
        /// <param name="strResult"></param>
        /// <returns></returns>
        public static bool GetGDPRGroupsForMember(string memberEmail, MySql.Data.MySqlClient.MySqlConnection connection, out string strError, out string strResult)
        {
            // Lists the names of the groups that include the member's email, as grouplist XML with
            // one name element per row. Only the parameter is lower-cased, and the column is
            // compared as stored, so whether mixed-case stored emails match depends on the column
            // collation. The caller's connection is closed in finally. An exception gives false
            // with its message in strError.
            bool boolReturnvalue = false;
            strError = string.Empty;
            MySql.Data.MySqlClient.MySqlDataReader DBReader = null;
            MySql.Data.MySqlClient.MySqlCommand DbCommand = null;
            var strquery = string.Empty;
            strResult = string.Empty;
            try
            {
                strquery = @"SELECT a.gdpr_group_name FROM gdpr_groups a INNER JOIN gdpr_group_user b ON a.gdpr_group_id = b.gdpr_group_id WHERE b.gdpr_user_email=Lower(@memberemail)";
                DbCommand = new MySql.Data.MySqlClient.MySqlCommand(strquery, connection);
                DbCommand.Parameters.Add("@memberemail", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = memberEmail;
                DBReader = DbCommand.ExecuteReader();

                strResult = "<grouplist>";
                // A member in no group still counts as success: the result is
                // "<grouplist></grouplist>" and true.
                if (!DBReader.HasRows)
                {
                    boolReturnvalue = true;
                    strResult += "</grouplist>";
                    return boolReturnvalue;
                }
                while (DBReader.Read())
                {
                    // Names are trimmed and then escaped, so a group named "R&D " is written as
                    // "R&amp;D".
                    string strGroupName = DBReader[0].ToString().Trim();

                    strResult += "<name>" + SecurityElement.Escape(strGroupName) + "</name>";
                }
                strResult += "</grouplist>";
                boolReturnvalue = true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
            }
            finally
            {
                if (DBReader != null)
                {
                    DBReader.Close();
                    DBReader = null;
                }
                if (connection != null)
                {
                    // Closes the caller's connection on every exit path, including the early
                    // return for no rows.
                    connection.Close();
                }
            }
            return boolReturnvalue;
        }

        /// <summary>
        /// Update the GDPR request on the xml by the customer
        /// </summary>
        /// <param name="sGDPRRequestsXML"></param>
        /// <param name="sRefNo"></param>
        /// <param name="sStatus"></param>
        /// <param name="strerror"></param>
        /// <returns></returns>
        public static bool UpdateGDPRRequestXMLFile(string sGDPRRequestsXML, string sRefNo, string sStatus, out string strerror)
        {
            // Takes the full path of a Requests.xml, finds the first request whose refno equals
            // sRefNo exactly, and sets its sixth child's text to sStatus before saving and handing
            // the file to EncryptFileData. A missing file or no match gives false with an empty
            // strerror. Exceptions, including those from an unreadable file, set strerror and are
            // logged.
            bool boolReturnvalue = false;
            strerror = string.Empty;

            try
            {
                if (System.IO.File.Exists(sGDPRRequestsXML))
                {
                    string strData = File.ReadAllText(sGDPRRequestsXML);

                    string strDecrypted = string.Empty;
                    KSecure.SymmIOS.Decrypt(strData, KSecure.Constants.IOSEXCHANGE, ref strDecrypted);

                    XmlDocument xmldoc = new XmlDocument();
                    // LoadXml throws on an empty or malformed decrypted string, and that message
                    // becomes strerror through the catch.
                    xmldoc.LoadXml(strDecrypted);
                    XmlNodeList xmlNodeList = xmldoc.SelectNodes("/requests/request");
                    if (xmlNodeList.Count > 0)
                    {
                        for (int p = 0; p < xmlNodeList.Count; p++)
                        {
                            XmlNode xmlNoderequest = xmlNodeList.Item(p);
                            // The string indexer returns the first child element named refno, or
                            // null, so requests without one are passed over.
                            if (xmlNoderequest["refno"] != null)
                            {
                                string strchkrefno = xmlNoderequest["refno"].InnerText;
                                // string.Equals compares ordinally and with case, so "Ref1" does
                                // not match "ref1", unlike the refno matching in the Data.xml
                                // methods.
                                if (strchkrefno.Equals(sRefNo))
                                {
                                    XmlNode xmlNodeOriginal = xmldoc.SelectSingleNode("/requests");
                                    XmlNode xmlNodeNew = xmldoc.SelectSingleNode("/requests");
                                    XmlNode xmlnewrequest = xmlNoderequest;
                                    XmlNode xmloldnode = xmlNoderequest;
                                    if (xmlnewrequest != null)
                                    {
                                        // ChildNodes[5] is the sixth child, which in entries
                                        // written by SaveGDPRRequestToFile is status; an entry
                                        // with fewer than six children makes this null, and the
                                        // resulting exception goes to strerror.
                                        xmlnewrequest.ChildNodes[5].InnerText = sStatus;
                                        xmlNodeNew.ReplaceChild(xmlnewrequest, xmloldnode);
                                        xmldoc.ReplaceChild(xmlNodeNew, xmlNodeOriginal);

                                        xmldoc.Save(sGDPRRequestsXML);
                                        KHelper.EncryptFileData(sGDPRRequestsXML);
                                        boolReturnvalue = true;
                                    }
                                    // The loop stops at the first refno match, whether or not it
                                    // was saved.
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                strerror = ex.Message;
                KHelper.fnCaptureExceptionToLogs("KhelperFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return boolReturnvalue;
        }
        #endregion
    }

}
