/*
 * Exercises the GDPR record functions: data subjects, custom fields, per-subject file records,
 * notes and requests kept as XML files in a folder, plus company info and groups kept in MySQL.
 * Each file test works in a new folder of its own, so no test sees another's lists. Each database
 * test first deletes the rows that carry its test e-mail prefix. Lists come back as XML strings,
 * which fnValues reads by XPath. Failures come back as false or an empty string, with a message in
 * the out parameter. One test checks that an encrypted empty list file is treated as a new, empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel, which matters because they
    /// share the test folders and the database.
    /// </summary>
    [Collection("Library")]
    public class GdprTests
    {
        /// <summary>
        /// Also used as a folder name: the requests file of this subject sits under
        /// strFolder/SUBJECT.
        /// </summary>
        private const string SUBJECT = "gdpr-subject@contoso.test";

        #region helpers
        /// <summary>
        /// A fresh, empty GDPR folder for one test.
        /// </summary>
        private static string fnNewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call names a new
            // subfolder under gdpr.
            return TestFolders.fnGet(Path.Combine("gdpr", Guid.NewGuid().ToString("N")));
        }

        private static MySqlConnection fnConnection(bool bOpen = true)
        {
            // The connection string is read by name from the configuration. With bOpen false a
            // closed connection is returned, for the functions that open it themselves, as the
            // company-info test shows.
            MySqlConnection oConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb"));
            if (bOpen) { oConnection.Open(); }
            return oConnection;
        }

        private static void fnExecute(string strSql)
        {
            using (MySqlConnection oConnection = fnConnection())
            {
                // The group test passes several semicolon-separated statements in one call. The
                // using block closes the connection afterwards.
                new MySqlCommand(strSql, oConnection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The texts of the nodes an XPath selects in a returned XML list, joined with "|".
        /// </summary>
        private static string fnValues(string strXml, string strXPath)
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(strXml);
            // The texts are joined in document order, so one assertion checks several elements at
            // once, for example "email|name|group" of one user.
            return string.Join("|", oDoc.SelectNodes(strXPath).Cast<XmlNode>().Select(o => o.InnerText));
        }

        /// <summary>
        /// Makes a list file that holds an encrypted empty text, as EncryptFileData leaves an empty file.
        /// </summary>
        private static void fnMakeEmptyEncryptedFile(string strPath)
        {
            // Parent folders are created first. The file is then written empty and encrypted in
            // place.
            Directory.CreateDirectory(Path.GetDirectoryName(strPath));
            File.WriteAllText(strPath, "");
            KHelper.EncryptFileData(strPath);
        }
        #endregion

        [Fact]
        public void GdprFolderIsUnderTheGssFolderOfTheApplianceConfig()
        {
            // The expected path is Root/gss/GDPR, and the folder must exist once the call returns.
            string strFolder = GDPRConsentsFunctions.fnGetFolderPathForGDPR(out string strError);
            Assert.Equal("", strError);
            Assert.Equal(Path.Combine(TestFolders.Root, "gss", "GDPR"), strFolder);
            Assert.True(Directory.Exists(strFolder));
        }

        [Fact]
        public void DataSubjectsAreSavedListedUpdatedAndDeleted()
        {
            string strFolder = fnNewFolder();
            string strError;
            // Before any save there is no users file, so the call returns an empty string and
            // "does not exists".
            Assert.Equal("", GDPRFunctions.GetAllIdentities(strFolder, out strError));
            Assert.Contains("does not exists", strError);

            Assert.True(GDPRFunctions.SaveuserInfoToGdprUserXml(SUBJECT, "Ann", "Sales", strFolder, out strError), strError);
            Assert.True(GDPRFunctions.SaveuserInfoToGdprUserXml("gdpr-bob@contoso.test", "Bob", "HR", strFolder, out strError), strError);
            // The duplicate check on the address ignores case: the uppercased subject is refused
            // with "User already Exists".
            Assert.False(GDPRFunctions.SaveuserInfoToGdprUserXml(SUBJECT.ToUpper(), "Ann 2", "HR", strFolder, out strError));
            Assert.Equal("User already Exists", strError);
            // The stored users file does not hold the plain text "userlist" that the listing
            // returns, so what is on disk differs from the listed XML.
            Assert.DoesNotContain("userlist", File.ReadAllText(Path.Combine(strFolder, "GdprUsers.xml")));

            // The last argument is the pending-request flag. Bob's update passes an empty name and
            // group, yet the listing at 209 still shows "Bob|HR", now with isrequestpending True.
            Assert.True(GDPRFunctions.UpdateUser(strFolder, SUBJECT, "Ann B", "Legal", out strError, false), strError);
            Assert.True(GDPRFunctions.UpdateUser(strFolder, "gdpr-bob@contoso.test", "", "", out strError, true), strError);
            // An address that is not listed gives false and "no such user present".
            Assert.False(GDPRFunctions.UpdateUser(strFolder, "gdpr-nobody@contoso.test", "X", "Y", out strError, false));
            Assert.Contains("no such user present", strError);
            string strList = GDPRFunctions.GetAllIdentities(strFolder, out strError);
            // Users keep the order they were saved in, so user[1] is the subject, carrying its
            // updated name and group.
            Assert.Equal("gdpr-subject@contoso.test|Ann B|Legal", fnValues(strList, "/userlist/user[1]/*[self::email or self::name or self::group]"));
            Assert.Equal("gdpr-bob@contoso.test|Bob|HR|True", fnValues(strList, "/userlist/user[2]/*[self::email or self::name or self::group or self::isrequestpending]"));

            Assert.True(GDPRFunctions.DeleteUser(strFolder, SUBJECT, out strError), strError);
            // A second delete of the same address fails, leaving only Bob.
            Assert.False(GDPRFunctions.DeleteUser(strFolder, SUBJECT, out strError));
            Assert.Contains("no such user present", strError);
            Assert.Equal("gdpr-bob@contoso.test", fnValues(GDPRFunctions.GetAllIdentities(strFolder, out strError), "//email"));
        }

        [Fact]
        public void CustomFieldsAreAddedListedUpdatedAndDeleted()
        {
            string strFolder = fnNewFolder();
            string strError;
            // With no custom-field file in the new folder, an update fails with "not found".
            Assert.False(GDPRFunctions.UpdateCustomField(strFolder, "<label>Phone</label>", "Phone", out strError));
            Assert.Contains("not found", strError);

            // The list items are passed as a list, or null for none. The two true flags come back
            // as isconcent and isrequired, as checked at 233.
            Assert.True(GDPRFunctions.AddCustomField("Newsletter", "list", "weekly", true, new List<string> { "weekly", "monthly" }, strFolder, true, out strError), strError);
            Assert.True(GDPRFunctions.AddCustomField("Phone", "text", "", false, null, strFolder, false, out strError), strError);
            // Labels are compared ignoring case, so "phone" clashes with "Phone".
            Assert.False(GDPRFunctions.AddCustomField("phone", "text", "", false, null, strFolder, false, out strError));
            Assert.Equal("Custom field already exists.", strError);

            // The field is found by "PHONE" ignoring case, and the given XML replaces its
            // children. Only label and type remain, so the listing at 232 reads "Phone|number".
            Assert.True(GDPRFunctions.UpdateCustomField(strFolder, "<label>Phone</label><type>number</type>", "PHONE", out strError), strError);
            string strList = GDPRFunctions.GetAllCustomFields(strFolder, out strError);
            Assert.Equal("Phone|number", fnValues(strList, "/fieldlist/customfield[label='Phone']/*"));
            // An XPath union returns nodes in document order: the type, the two flags and the
            // default first, then both list items.
            Assert.Equal("list|True|True|weekly|weekly|monthly", fnValues(strList, "/fieldlist/customfield[label='Newsletter']/*[self::type or self::isconcent or self::isrequired or self::defaultvalue] | //item"));

            // Deletion also matches the label ignoring case. A second delete fails, leaving only
            // Phone.
            Assert.True(GDPRFunctions.DeleteCustomField(strFolder, "newsletter", out strError), strError);
            Assert.False(GDPRFunctions.DeleteCustomField(strFolder, "newsletter", out strError));
            Assert.Equal("Phone", fnValues(GDPRFunctions.GetAllCustomFields(strFolder, out strError), "//label"));
        }

        [Fact]
        public void SubjectFileRecordsAreSavedListedUpdatedAndDeleted()
        {
            string strFolder = fnNewFolder();
            string strError;
            // The request reference is an optional last argument and is listed as request_ref.
            Assert.True(GDPRFunctions.SaveFileInfoToXml(SUBJECT, "cv.docx", "/files/cv.gxk", strFolder, ".docx", "F-1", "Secured", out strError, 2048, false, "R-0"), strError);
            Assert.Equal("R-0", fnValues(GDPRFunctions.GetAllGDPRFiles(strFolder, SUBJECT, out strError), "//request_ref"));
            Assert.True(GDPRFunctions.SaveFileInfoToXml(SUBJECT, "id.pdf", "/files/id.gxk", strFolder, ".pdf", "F-2", "Secured", out strError, 512, false, "R-1"), strError);
            // A name that differs only in case is a duplicate for the same subject, even with a
            // new path and reference.
            Assert.False(GDPRFunctions.SaveFileInfoToXml(SUBJECT, "CV.docx", "/files/cv2.gxk", strFolder, ".docx", "F-3", "Secured", out strError, 1, false));
            Assert.Equal("File already Exists", strError);

            Assert.True(GDPRFunctions.UpdateFileInfoFromXml(SUBJECT, strFolder, "f-1", out strError, "Erased", true, "cv-old.docx", "", 4096, "R-2"), strError);
            Assert.False(GDPRFunctions.UpdateFileInfoFromXml(SUBJECT, strFolder, "F-9", out strError, "Erased", true));
            Assert.Equal("Unable to update as no such file present", strError);
            string strList = GDPRFunctions.GetAllGDPRFiles(strFolder, SUBJECT, out strError);
            // A fileinfo holds name, path, extension, refno, size, request_ref, status and flag,
            // in that order. The two timestamp elements are excluded because they change on every
            // run.
            Assert.Equal("cv-old.docx|/files/cv.gxk|.docx|F-1|4096|R-2|Erased|True", fnValues(strList, "/filelist/fileinfo[1]/*[not(self::createdon or self::modifeidon)]"));
            Assert.Equal("id.pdf|/files/id.gxk|.pdf|F-2|512|R-1|Secured|False", fnValues(strList, "/filelist/fileinfo[2]/*[not(self::createdon or self::modifeidon)]"));

            Assert.True(GDPRFunctions.DeleteFileInfoFromXml(SUBJECT, strFolder, "F-1", out strError), strError);
            Assert.False(GDPRFunctions.DeleteFileInfoFromXml(SUBJECT, strFolder, "F-1", out strError));
            Assert.Equal("Unable to delete as no such file present", strError);
            Assert.Equal("F-2", fnValues(GDPRFunctions.GetAllGDPRFiles(strFolder, SUBJECT, out strError), "//refno"));

            // The subject's e-mail names a folder directly below the GDPR folder, nothing else.
            Assert.False(GDPRFunctions.SaveFileInfoToXml("../x", "a", "b", strFolder, ".a", "F-4", "s", out strError, 1, false));
            // An address holding ".." is refused before anything is written, so no folder appears
            // beside the GDPR folder.
            Assert.Contains("Invalid user folder name", strError);
            Assert.False(Directory.Exists(Path.Combine(strFolder, "..", "x")));
        }

        [Fact]
        public void NotesAreSavedAndListed()
        {
            string strFolder = fnNewFolder();
            string strError;
            // With no notes file yet for the subject, the listing is empty and carries "does not
            // exists".
            Assert.Equal("", GDPRFunctions.GetAllGDPRNotes(strFolder, SUBJECT, out strError));
            Assert.Contains("does not exists", strError);
            Assert.True(GDPRFunctions.SaveGDPRNoteToFile(strFolder, SUBJECT, "Called the subject", "N-1", "dpo@contoso.test", true, out strError), strError);
            Assert.True(GDPRFunctions.SaveGDPRNoteToFile(strFolder, SUBJECT, "Sent the export", "N-2", "dpo@contoso.test", false, out strError), strError);
            string strList = GDPRFunctions.GetAllGDPRNotes(strFolder, SUBJECT, out strError);
            // Notes keep the order they were saved in. Each holds its text, reference, author and
            // flag after the excluded creation time.
            Assert.Equal("Called the subject|N-1|dpo@contoso.test|True", fnValues(strList, "/notes/note[1]/*[not(self::createdon)]"));
            Assert.Equal("Sent the export|N-2|dpo@contoso.test|False", fnValues(strList, "/notes/note[2]/*[not(self::createdon)]"));
        }

        [Fact]
        public void RequestsAreSavedListedAndTheirStatusUpdated()
        {
            string strFolder = fnNewFolder();
            string strError;
            Assert.True(GDPRFunctions.SaveGDPRRequestToFile(strFolder, SUBJECT, "Export my data", "Q-1", SUBJECT, "access", out strError), strError);
            Assert.True(GDPRFunctions.SaveGDPRRequestToFile(strFolder, SUBJECT, "Forget me", "Q-2", SUBJECT, "erasure", out strError, "Open"), strError);

            // Requests.xml lives under the subject's Requests folder. The update function takes
            // this full path rather than a folder and subject.
            string strRequests = Path.Combine(strFolder, SUBJECT, "Requests", "Requests.xml");
            Assert.True(GDPRFunctions.UpdateGDPRRequestXMLFile(strRequests, "Q-1", "Done", out strError), strError);
            // Unlike file references, request references are matched with case here: "q-1" does
            // not find "Q-1".
            Assert.False(GDPRFunctions.UpdateGDPRRequestXMLFile(strRequests, "q-1", "Done", out strError));
            string strList = GDPRFunctions.GetAllGDPRRequests(strFolder, SUBJECT, out strError);
            Assert.Equal("Export my data|Q-1|gdpr-subject@contoso.test|access|Done", fnValues(strList, "/requests/request[1]/*[not(self::createdon)]"));
            Assert.Equal("Forget me|Q-2|gdpr-subject@contoso.test|erasure|Open", fnValues(strList, "/requests/request[2]/*[not(self::createdon)]"));
        }

        [Fact]
        public void EmptyEncryptedListsAreStartedAfresh()
        {
            // This owner carries the gdpr-company- prefix, so the cleanup at 317 also removes its
            // row.
            const string OWNER = "gdpr-company-empty@contoso.test";
            string strFolder = fnNewFolder();
            string strError, strResult;
            string strSubjectFolder = Path.Combine(strFolder, SUBJECT);
            // All five list files start as encrypted empty text. Each save below must begin a new
            // list there instead of failing to parse it.
            fnMakeEmptyEncryptedFile(Path.Combine(strFolder, "GdprUsers.xml"));
            fnMakeEmptyEncryptedFile(Path.Combine(strFolder, "GdprCustomFields.xml"));
            fnMakeEmptyEncryptedFile(Path.Combine(strSubjectFolder, "Data.xml"));
            fnMakeEmptyEncryptedFile(Path.Combine(strSubjectFolder, "Notes", "Notes.xml"));
            fnMakeEmptyEncryptedFile(Path.Combine(strSubjectFolder, "Requests", "Requests.xml"));

            Assert.True(GDPRFunctions.SaveuserInfoToGdprUserXml(SUBJECT, "Ann", "Sales", strFolder, out strError), strError);
            Assert.True(GDPRFunctions.AddCustomField("Phone", "text", "", false, null, strFolder, false, out strError), strError);
            Assert.True(GDPRFunctions.SaveFileInfoToXml(SUBJECT, "cv.docx", "/files/cv.gxk", strFolder, ".docx", "F-1", "Secured", out strError, 1, false, "R-5"), strError);
            Assert.True(GDPRFunctions.SaveGDPRNoteToFile(strFolder, SUBJECT, "Note", "N-1", "dpo@contoso.test", true, out strError), strError);
            Assert.True(GDPRFunctions.SaveGDPRRequestToFile(strFolder, SUBJECT, "Export", "Q-1", SUBJECT, "access", out strError), strError);
            // Company info saved as the exchange-encrypted empty string gives the company list an
            // empty start too. The connection is passed closed because this function opens it
            // itself.
            fnExecute("DELETE FROM gdpr_user_company_info WHERE email LIKE 'gdpr-company-%'");
            Assert.True(GDPRConsentsFunctions.fnSaveGDPRCompanyInfo(OWNER, KSecure.SymmIOS.Encrypt("", KSecure.Constants.IOSEXCHANGE), fnConnection(false), out strError, out strResult), strError);
            Assert.True(GDPRFunctions.SaveCompanyinfotoXml(OWNER, "Contoso", "https://contoso.test", "logo", out strError, fnConnection()), strError);

            // Each list now holds only the one entry saved above.
            Assert.Equal(SUBJECT, fnValues(GDPRFunctions.GetAllIdentities(strFolder, out strError), "/userlist/user/email"));
            Assert.Equal("Phone", fnValues(GDPRFunctions.GetAllCustomFields(strFolder, out strError), "/fieldlist/customfield/label"));
            Assert.Equal("cv.docx|R-5", fnValues(GDPRFunctions.GetAllGDPRFiles(strFolder, SUBJECT, out strError), "/filelist/fileinfo/name | //request_ref"));
            Assert.Equal("Note", fnValues(GDPRFunctions.GetAllGDPRNotes(strFolder, SUBJECT, out strError), "/notes/note/subject"));
            Assert.Equal("Export", fnValues(GDPRFunctions.GetAllGDPRRequests(strFolder, SUBJECT, out strError), "/requests/request/subject"));
            Assert.Equal("Contoso", fnValues(GDPRFunctions.GetGDPRCompanies(fnConnection(), OWNER, out strError), "/companylist/company/companyname"));
        }

        [Fact]
        public void CompanyListIsSavedListedAndDeletedPerEmail()
        {
            const string OWNER = "gdpr-company-owner@contoso.test";
            // Company rows are kept per e-mail in gdpr_user_company_info. Earlier runs' rows for
            // the prefix are removed so the first check sees none.
            fnExecute("DELETE FROM gdpr_user_company_info WHERE email LIKE 'gdpr-company-%'");
            string strError;
            Assert.False(GDPRFunctions.fnIsAnyCompanyPresentForGDPR(OWNER));
            Assert.Equal("", GDPRFunctions.GetGDPRCompanies(fnConnection(), OWNER, out strError));
            Assert.Contains("does not exists", strError);

            Assert.True(GDPRFunctions.SaveCompanyinfotoXml(OWNER, "Contoso", "https://contoso.test", "logo1", out strError, fnConnection()), strError);
            // The uppercased owner adds to the same list. The next save is refused because
            // "contoso" matches "Contoso" ignoring case.
            Assert.True(GDPRFunctions.SaveCompanyinfotoXml(OWNER.ToUpper(), "Fabrikam", "https://fabrikam.test", "logo2", out strError, fnConnection()), strError);
            Assert.False(GDPRFunctions.SaveCompanyinfotoXml(OWNER, "contoso", "https://contoso2.test", "logo3", out strError, fnConnection()));
            Assert.Equal("company already Exists", strError);
            Assert.True(GDPRFunctions.fnIsAnyCompanyPresentForGDPR(OWNER));

            // The company to delete is found by its URL, ignoring case. A second delete reports
            // "no such company present".
            Assert.True(GDPRFunctions.DeleteUserFromCompanyXml(OWNER, "HTTPS://contoso.test", out strError, fnConnection()), strError);
            Assert.False(GDPRFunctions.DeleteUserFromCompanyXml(OWNER, "https://contoso.test", out strError, fnConnection()));
            Assert.Contains("no such company present", strError);
            // The connection stays open after GetGDPRCompanies, and the query after the XML check
            // still runs on it.
            using (MySqlConnection oConnection = fnConnection())
            {
                // A company element holds name, URL and logo in that order, with no whitespace
                // between elements.
                Assert.Equal("<companylist><company><companyname>Fabrikam</companyname><companyurl>https://fabrikam.test</companyurl><companylogo>logo2</companylogo></company></companylist>",
                    GDPRFunctions.GetGDPRCompanies(oConnection, OWNER, out strError));
                // The caller's connection takes further commands.
                Assert.Equal(1L, Convert.ToInt64(new MySqlCommand("SELECT 1", oConnection).ExecuteScalar()));
            }
        }

        [Fact]
        public void CompanyInfoIsInsertedThenUpdatedForTheEmail()
        {
            const string OWNER = "gdpr-company-info@contoso.test";
            fnExecute("DELETE FROM gdpr_user_company_info WHERE email LIKE 'gdpr-company-%'");
            string strError, strResult;
            // With no row for the e-mail, the get still succeeds and returns an empty result.
            Assert.True(GDPRConsentsFunctions.fnGetGDPRCompanyInfo(OWNER, fnConnection(false), out strError, out strResult), strError);
            Assert.Equal("", strResult);

            // The first save inserts a row. The second, with the uppercased address, hits the same
            // row and updates it, giving "True", and the read below returns the newer info.
            Assert.True(GDPRConsentsFunctions.fnSaveGDPRCompanyInfo(OWNER, "info-1", fnConnection(false), out strError, out strResult), strError);
            Assert.True(GDPRConsentsFunctions.fnSaveGDPRCompanyInfo(OWNER.ToUpper(), "info-2", fnConnection(false), out strError, out strResult), strError);
            Assert.Equal("True", strResult);
            Assert.True(GDPRConsentsFunctions.fnGetGDPRCompanyInfo(OWNER, fnConnection(false), out strError, out strResult), strError);
            Assert.Equal("info-2", strResult);

            // The functions open the connection themselves.
            Assert.False(GDPRConsentsFunctions.fnSaveGDPRCompanyInfo(OWNER, "info-3", fnConnection(), out strError, out strResult));
            // An already open connection makes the save fail with a message, because the function
            // opens the connection itself.
            Assert.NotEqual("", strError);
        }

        [Fact]
        public void GdprGroupsAreListedForCorporateGroupNamesAndMember()
        {
            // LAST_INSERT_ID ties each insert to the row before it: the user_master id feeds the
            // first group, whose id then feeds its two members. GdprHR copies the corporate id
            // from the GdprSales row. The last insert adds a member to GdprSales after GdprHR
            // exists, so the listing must collect members per group rather than in insert order.
            fnExecute("DELETE FROM gdpr_group_user WHERE gdpr_user_email LIKE 'gdpr-member-%';" +
                "DELETE FROM gdpr_groups WHERE gdpr_group_email_id = 'gdpr-admin@contoso.test';" +
                "DELETE FROM user_master WHERE loginid = 'gdpr-admin@contoso.test';" +
                "INSERT INTO user_master (loginid, company_name) VALUES ('gdpr-admin@contoso.test', 'Contoso');" +
                "INSERT INTO gdpr_groups (gdpr_corporate_user_id, gdpr_group_name, gdpr_group_email_id) VALUES (LAST_INSERT_ID(), 'GdprSales', 'gdpr-admin@contoso.test');" +
                "INSERT INTO gdpr_group_user (gdpr_group_id, gdpr_user_email) VALUES (LAST_INSERT_ID(), 'gdpr-member-a@contoso.test'), (LAST_INSERT_ID(), 'gdpr-member-b@contoso.test');" +
                "INSERT INTO gdpr_groups (gdpr_corporate_user_id, gdpr_group_name, gdpr_group_email_id) SELECT gdpr_corporate_user_id, 'GdprHR', gdpr_group_email_id FROM gdpr_groups WHERE gdpr_group_name = 'GdprSales' AND gdpr_group_email_id = 'gdpr-admin@contoso.test';" +
                "INSERT INTO gdpr_group_user (gdpr_group_id, gdpr_user_email) VALUES (LAST_INSERT_ID(), 'gdpr-member-a@contoso.test');" +
                // a member added to the first group after the second group was made
                "INSERT INTO gdpr_group_user (gdpr_group_id, gdpr_user_email) SELECT gdpr_group_id, 'gdpr-member-c@contoso.test' FROM gdpr_groups WHERE gdpr_group_name = 'GdprSales' AND gdpr_group_email_id = 'gdpr-admin@contoso.test';");
            string strError, strResult;
            // The admin address matches ignoring case. Groups come in creation order, each with
            // its corporate admin and all its members.
            Assert.True(GDPRFunctions.GetAllGdprGroups("GDPR-admin@contoso.test", fnConnection(), out strError, out strResult));
            Assert.Equal("<grouplist><groupinfo><name>GdprSales</name><corporateadminemail>gdpr-admin@contoso.test</corporateadminemail><members><member>gdpr-member-a@contoso.test</member><member>gdpr-member-b@contoso.test</member><member>gdpr-member-c@contoso.test</member></members></groupinfo>"
                + "<groupinfo><name>GdprHR</name><corporateadminemail>gdpr-admin@contoso.test</corporateadminemail><members><member>gdpr-member-a@contoso.test</member></members></groupinfo></grouplist>", strResult);
            // An address with no groups still returns true, with an empty grouplist.
            Assert.True(GDPRFunctions.GetAllGdprGroups("gdpr-nobody@contoso.test", fnConnection(), out strError, out strResult));
            Assert.Equal("<grouplist></grouplist>", strResult);

            // Group names are comma-separated and matched ignoring case. Members are listed group
            // by group in the given order, so a member of both groups appears twice.
            Assert.True(GDPRFunctions.GetAllGdprGroupMembers("gdprsales,GdprHR", fnConnection(), out strError, out strResult), strError);
            Assert.Equal("<members><member>gdpr-member-a@contoso.test</member><member>gdpr-member-b@contoso.test</member><member>gdpr-member-a@contoso.test</member><member>gdpr-member-c@contoso.test</member></members>", strResult);
            // A name with no group fails, and the message gives that name in lower case.
            Assert.False(GDPRFunctions.GetAllGdprGroupMembers("GdprNone", fnConnection(), out strError, out strResult));
            Assert.Contains("gdprnone", strError);

            // The member address matches ignoring case. A member of no group gets true and an
            // empty grouplist.
            Assert.True(GDPRFunctions.GetGDPRGroupsForMember("GDPR-member-a@contoso.test", fnConnection(), out strError, out strResult), strError);
            Assert.Equal("<grouplist><name>GdprSales</name><name>GdprHR</name></grouplist>", strResult);
            Assert.True(GDPRFunctions.GetGDPRGroupsForMember("gdpr-member-z@contoso.test", fnConnection(), out strError, out strResult), strError);
            Assert.Equal("<grouplist></grouplist>", strResult);
        }
    }
}
