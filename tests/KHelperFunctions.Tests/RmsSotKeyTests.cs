/*
 * Tests the library's release-request functions, encrypted upload handling and key and file
 * managers against a real MariaDB database (connection string "quatefendb") and fresh folders
 * under the test root. RMS tests add requests, look them up, change their status and list them,
 * first in a per-sender file and then in the rms table; each check parses the joined XML with the
 * helpers below. SOT tests seed keysdata and sot_data rows and then call store_data with packets
 * built by fnSotPayload. Tests that use the database delete their own rows first, so they can run
 * again on a database left over from an earlier run.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// RMS release requests (file and MariaDB), SOT encrypted uploads, DBKeyManager and DBFileManager.
    /// </summary>
    [Collection("Library")]
    public class RmsSotKeyTests
    {
        #region Helpers
        /// <summary>
        /// Opens a new connection for each caller, who owns it and must dispose it; the library
        /// calls below each receive their own newly opened connection.
        /// </summary>
        private static MySqlConnection fnOpen()
        {
            MySqlConnection oConnection = new MySqlConnection(ConfigurationManager.ConnectionStrings["quatefendb"].ConnectionString);
            oConnection.Open();
            return oConnection;
        }

        private static void fnExecute(string strSql)
        {
            // Each statement runs on its own connection, which the using block closes, so no
            // connection is kept between setup steps.
            using (MySqlConnection oConnection = fnOpen()) { new MySqlCommand(strSql, oConnection).ExecuteNonQuery(); }
        }

        private static long fnCount(string strSql)
        {
            // Convert.ToInt64 accepts whatever numeric type ExecuteScalar returns for COUNT(*), so
            // comparisons against long literals work.
            using (MySqlConnection oConnection = fnOpen()) { return Convert.ToInt64(new MySqlCommand(strSql, oConnection).ExecuteScalar()); }
        }

        /// <summary>
        /// A fresh, empty folder under the test root.
        /// </summary>
        private static string fnFreshFolder(string strName)
        {
            // Every test uses its own subfolder under "rmssot", so tests that count files or
            // folders never see files from other tests.
            string strPath = Path.Combine(TestFolders.Root, "rmssot", strName);
            // Deletes leftovers from an earlier run recursively, so assertions such as an empty
            // work folder or a single stored file start from nothing.
            if (Directory.Exists(strPath)) { Directory.Delete(strPath, true); }
            Directory.CreateDirectory(strPath);
            return strPath;
        }

        /// <summary>
        /// The request elements of a joined result (no common root), wrapped for reading.
        /// </summary>
        private static XmlNodeList fnRequests(string strXml)
        {
            XmlDocument oXml = new XmlDocument();
            // The request elements come back as siblings with no common root, which LoadXml would
            // reject, so they are wrapped in an "all" element before parsing.
            oXml.LoadXml("<all>" + strXml + "</all>");
            return oXml.SelectNodes("/all/request");
        }

        private static string fnField(string strXml, string strRequestId, string strField)
        {
            foreach (XmlNode oNode in fnRequests(strXml))
            {
                // Assumes every request element has a requestid child; returns null when the
                // requested field is missing, and falls through to null when no request has that
                // id.
                if (oNode["requestid"].InnerText == strRequestId) { return oNode[strField] == null ? null : oNode[strField].InnerText; }
            }
            return null;
        }
        #endregion

        #region RMS in a file
        [Fact]
        public void RmsFileRequestsAreAddedCheckedListedAndGrantedOrDenied()
        {
            string strFolder = fnFreshFolder("rms");
            string strFile = Path.Combine(strFolder, "rmssot-sender.rms");
            string strId1, strId2, strError, strXml;

            // The empty eighth argument and the date given in the next call end up as the senton
            // field, which is checked against the date string at the end of this test.
            Assert.True(RMSFunctions.fnAddRMSRequest("rmssot-sender@rmssot.test", strFile, "rmssot-req@rmssot.test", "GXK-RMS-1", "need it", "a@rmssot.test;b@rmssot.test", "subject one", "", out strId1, out strError));
            Assert.True(RMSFunctions.fnAddRMSRequest("rmssot-sender@rmssot.test", strFile, "rmssot-req@rmssot.test", "GXK-RMS-2", "other", "c@rmssot.test", "subject two", "2024/01/02 03:04:05", out strId2, out strError));
            Assert.NotEqual(strId1, strId2);
            // Requests are stored in the file as separate elements with no "rms" wrapper, which is
            // why the helpers add their own root.
            Assert.DoesNotContain("<rms>", File.ReadAllText(strFile));

            // Looked up by id with an empty requester; a newly added request reports the status
            // "Requested", and the recipient list comes back exactly as it was passed.
            Assert.True(RMSFunctions.fnCheckRMSStatus(strFile, "GXK-RMS-1", strId1, "", out strError, out strXml));
            Assert.Equal("Requested", fnField(strXml, strId1, "status"));
            Assert.Equal("a@rmssot.test;b@rmssot.test", fnField(strXml, strId1, "emails"));

            Assert.True(RMSFunctions.fnChangeRMSStatus(strFile, "GXK-RMS-1", "Granted", strId1, "", out strError));
            Assert.True(RMSFunctions.fnChangeRMSStatus(strFile, "GXK-RMS-2", "Denied", strId2, "not allowed", out strError));

            // Lists every request in the folder rather than in one file, so both requests appear
            // with their new statuses and the deny reason.
            Assert.True(RMSFunctions.fnAllRequestforSender(strFolder, out strError, out strXml));
            Assert.Equal(2, fnRequests(strXml).Count);
            Assert.Equal("Granted", fnField(strXml, strId1, "status"));
            Assert.Equal("Denied", fnField(strXml, strId2, "status"));
            Assert.Equal("not allowed", fnField(strXml, strId2, "reasonfordeny"));
            Assert.Equal("2024/01/02 03:04:05", fnField(strXml, strId2, "senton"));
        }

        [Fact]
        public void RmsFileRequestIsFoundAgainUnlessDeniedAndUnknownIdsAreRefused()
        {
            // A separate folder keeps this file's request ids apart from the other file test.
            string strFile = Path.Combine(fnFreshFolder("rmsagain"), "rmssot-again.rms");
            string strId1, strIdAgain, strIdOther, strIdAfterDeny, strError, strXml;

            RMSFunctions.fnAddRMSRequest("rmssot-sender@rmssot.test", strFile, "rmssot-req@rmssot.test", "GXK-RMS-3", "first", "a@rmssot.test;b@rmssot.test", "s", "", out strId1, out strError);
            // Same requester, item and recipients (in any order): the stored request, with the new reason.
            Assert.True(RMSFunctions.fnAddRMSRequest("rmssot-sender@rmssot.test", strFile, "rmssot-req@rmssot.test", "GXK-RMS-3", "second", "b@rmssot.test;a@rmssot.test", "s", "", out strIdAgain, out strError));
            Assert.Equal(strId1, strIdAgain);
            // Other recipients: a new request.
            RMSFunctions.fnAddRMSRequest("rmssot-sender@rmssot.test", strFile, "rmssot-req@rmssot.test", "GXK-RMS-3", "third", "a@rmssot.test", "s", "", out strIdOther, out strError);
            Assert.NotEqual(strId1, strIdOther);

            // An empty id with a requester returns every request of that requester for the item:
            // the reused request and the one with other recipients, two in all.
            Assert.True(RMSFunctions.fnCheckRMSStatus(strFile, "GXK-RMS-3", "", "rmssot-req@rmssot.test", out strError, out strXml));
            Assert.Equal(2, fnRequests(strXml).Count);
            // The reused request keeps its id but now carries the reason from the second add.
            Assert.Equal("second", fnField(strXml, strId1, "reasonforrequest"));

            // A denied request is not found again.
            RMSFunctions.fnChangeRMSStatus(strFile, "GXK-RMS-3", "Denied", strId1, "no", out strError);
            // Same requester, item and recipients as the first request, but because that request
            // is now Denied the library creates a new one with a new id.
            RMSFunctions.fnAddRMSRequest("rmssot-sender@rmssot.test", strFile, "rmssot-req@rmssot.test", "GXK-RMS-3", "fourth", "a@rmssot.test;b@rmssot.test", "s", "", out strIdAfterDeny, out strError);
            Assert.NotEqual(strId1, strIdAfterDeny);

            // Both the lookup and the status change fail for an unknown id and set these exact
            // error texts.
            Assert.False(RMSFunctions.fnCheckRMSStatus(strFile, "GXK-RMS-3", "no-such-id", "", out strError, out strXml));
            Assert.Equal("There is no request present with the id:no-such-id", strError);
            Assert.False(RMSFunctions.fnChangeRMSStatus(strFile, "GXK-RMS-3", "Granted", "no-such-id", "", out strError));
            Assert.Equal("Unable to change the status of the request: no-such-id as no such request present", strError);
            // The right id for another item is unknown too.
            Assert.False(RMSFunctions.fnChangeRMSStatus(strFile, "GXK-OTHER", "Granted", strIdOther, "", out strError));
        }
        #endregion

        #region RMS in MariaDB
        [Fact]
        public void RmsCloudRequestsAreAddedCheckedListedAndGrantedOrDenied()
        {
            // Clears rows left by earlier runs for this sender, because the rms table, unlike the
            // fresh folders, persists between runs.
            fnExecute("DELETE FROM rms WHERE sender='rmssot-cloud@rmssot.test'");
            string strId1, strId2, strError, strXml;

            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(fnOpen(), "rmssot-cloud@rmssot.test", "rmssot-req@rmssot.test", "GXK-CLOUD-1", "need it", "a@rmssot.test;b@rmssot.test", out strId1, "subject one", "", out strError));
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(fnOpen(), "rmssot-cloud@rmssot.test", "rmssot-req@rmssot.test", "GXK-CLOUD-2", "other", "c@rmssot.test", out strId2, "subject two", "2024/01/02 03:04:05", out strError));
            // The stored row is keyed by gxkid, requestid and sender, and its xmldata holds no
            // status element yet, even though the check below reports "Requested".
            Assert.Equal(1, fnCount("SELECT COUNT(*) FROM rms WHERE gxkid='GXK-CLOUD-1' AND requestid='" + strId1 + "' AND sender='rmssot-cloud@rmssot.test' AND xmldata NOT LIKE '%<status>%'"));

            // The item id is passed in lowercase and the request id in uppercase, yet the request
            // is still found, so the test expects both to match regardless of case.
            Assert.True(RMSFunctions.fnCheckRMSStatus_Cloud(fnOpen(), "gxk-cloud-1", strId1.ToUpper(), "", out strError, out strXml));
            Assert.Equal("Requested", fnField(strXml, strId1, "status"));

            Assert.True(RMSFunctions.fnChangeRMSStatus_cloud(fnOpen(), "GXK-CLOUD-1", "Granted", strId1, "", out strError));
            Assert.True(RMSFunctions.fnChangeRMSStatus_cloud(fnOpen(), "GXK-CLOUD-2", "Denied", strId2, "not allowed", out strError));

            // The sender is also passed in a different case and still lists both of its requests.
            Assert.True(RMSFunctions.fnAllRequestforSender_Cloud(fnOpen(), "RMSSOT-CLOUD@rmssot.test", out strError, out strXml));
            Assert.Equal(2, fnRequests(strXml).Count);
            Assert.Equal("Granted", fnField(strXml, strId1, "status"));
            Assert.Equal("Denied", fnField(strXml, strId2, "status"));
            Assert.Equal("not allowed", fnField(strXml, strId2, "reasonfordeny"));
            Assert.Equal("2024/01/02 03:04:05", fnField(strXml, strId2, "senton"));
        }

        [Fact]
        public void RmsCloudRequestIsFoundAgainWithOrWithoutReasonAndUnknownIdsAreRefused()
        {
            // Same cleanup for the second sender, so the row count later in this test is exact.
            fnExecute("DELETE FROM rms WHERE sender='rmssot-again@rmssot.test'");
            string strId1, strIdReason, strIdNoReason, strIdOther, strError, strXml;

            RMSFunctions.fnAddRMSRequest_Cloud(fnOpen(), "rmssot-again@rmssot.test", "rmssot-req@rmssot.test", "GXK-CLOUD-3", "first", "a@rmssot.test;b@rmssot.test", out strId1, "s", "", out strError);
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(fnOpen(), "rmssot-again@rmssot.test", "rmssot-req@rmssot.test", "GXK-CLOUD-3", "second", "b@rmssot.test;a@rmssot.test", out strIdReason, "s", "", out strError));
            // An add with an empty reason still finds the stored request; the later check shows
            // its reason stays "second" and is not replaced by the empty string.
            Assert.True(RMSFunctions.fnAddRMSRequest_Cloud(fnOpen(), "rmssot-again@rmssot.test", "rmssot-req@rmssot.test", "GXK-CLOUD-3", "", "a@rmssot.test;b@rmssot.test", out strIdNoReason, "s", "", out strError));
            Assert.Equal(strId1, strIdReason);
            Assert.Equal(strId1, strIdNoReason);
            RMSFunctions.fnAddRMSRequest_Cloud(fnOpen(), "rmssot-again@rmssot.test", "rmssot-req@rmssot.test", "GXK-CLOUD-3", "third", "a@rmssot.test", out strIdOther, "s", "", out strError);
            Assert.NotEqual(strId1, strIdOther);
            // Four adds leave two rows: three resolve to the first request and only the call with
            // different recipients creates a new row.
            Assert.Equal(2, fnCount("SELECT COUNT(*) FROM rms WHERE sender='rmssot-again@rmssot.test'"));

            Assert.True(RMSFunctions.fnCheckRMSStatus_Cloud(fnOpen(), "GXK-CLOUD-3", "", "rmssot-req@rmssot.test", out strError, out strXml));
            Assert.Equal(2, fnRequests(strXml).Count);
            Assert.Equal("second", fnField(strXml, strId1, "reasonforrequest"));

            // The database version fails with the same error text as the file version for an
            // unknown id.
            Assert.False(RMSFunctions.fnCheckRMSStatus_Cloud(fnOpen(), "GXK-CLOUD-3", "no-such-id", "", out strError, out strXml));
            Assert.Equal("There is no request present with the id:no-such-id", strError);
            Assert.False(RMSFunctions.fnChangeRMSStatus_cloud(fnOpen(), "GXK-CLOUD-3", "Granted", "no-such-id", "", out strError));
        }
        #endregion

        #region SOT upload
        private static string fnSotPayload(string strPublicKey, string strEmail, string strFileName, bool bPublicExtractor, string strKeyVersion, string strData)
        {
            // Builds the upload packet: an info element with identity (lid), file name (fn) and
            // the lp flag is passed to fnSecureString with the public key, then placed in sp next
            // to the key version (iv) and data (d).
            string strSigned = "";
            // The bool is concatenated as "True" or "False". The tests show that a packet made
            // with one key pair can only be read with that pair's private key.
            new KSecure.Asymm().fnSecureString("<info><lid>" + strEmail + "</lid><fn>" + strFileName + "</fn><lp>" + bPublicExtractor + "</lp></info>", strPublicKey, ref strSigned);
            return "<parameters><sp>" + strSigned + "</sp><iv>" + strKeyVersion + "</iv><d>" + strData + "</d></parameters>";
        }

        /// <summary>
        /// keysdata rows (ids 911101-911103) with key version 3 for rmssot-active (Active),
        /// rmssot-disabled (Disabled) and rmssot-other (Active).
        /// </summary>
        private static void fnSotKeys()
        {
            // sot_data rows are removed before the keysdata rows with the same keys_id; the second
            // delete also removes any rmssot- emails left under other ids.
            fnExecute("DELETE FROM sot_data WHERE keys_id IN (911101,911102,911103)");
            fnExecute("DELETE FROM keysdata WHERE keys_id IN (911101,911102,911103) OR email LIKE 'rmssot-%'");
            // Three identities: one active, one disabled, and one active identity in another
            // domain, used to check that uploads are kept apart.
            fnExecute("INSERT INTO keysdata (keys_id,email,status) VALUES (911101,'rmssot-active@rmssot.test','Active'),(911102,'rmssot-disabled@rmssot.test','Disabled'),(911103,'rmssot-other@rmssot2.test','Active')");
            // Every seeded identity stores key version 3, so packets declaring "3" match and "2"
            // does not.
            fnExecute("INSERT INTO sot_data (keys_id,key_version) VALUES (911101,3),(911102,3),(911103,3)");
        }

        [Fact]
        public void SotUploadInPartsIsStoredForTheIdentityAndCounted()
        {
            fnSotKeys();
            string strSot = fnFreshFolder("sot"), strWork = fnFreshFolder("sotwork"), strEmail;
            // A fresh 1024-bit pair per test: the public key builds packets and the private key is
            // what store_data uses to read them.
            using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider(1024))
            {
                string strPublic = oRsa.ToXmlString(false), strPrivate = oRsa.ToXmlString(true);
                // With lp False the test expects success with an empty message, and the data is
                // kept in the work folder as "<email>_sample" (note the lowercase name) rather
                // than being stored.
                Assert.Equal("<gwp><result>true</result><message></message><data></data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-active@rmssot.test", "Sample", false, "3", "AAAA"), strPrivate, fnOpen(), out strEmail, strSot, strWork));
                // The work file holds only the first part, AAAA, until a part with lp True
                // arrives.
                Assert.Equal("AAAA", File.ReadAllText(Path.Combine(strWork, "rmssot-active@rmssot.test_sample")));
                // Another identity's upload under the same file name is kept apart.
                Assert.Equal("<gwp><result>true</result><message>Upload completed</message><data></data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-other@rmssot2.test", "Sample", true, "3", "EE"), strPrivate, fnOpen(), out strEmail, strSot, strWork));
                // The closing part for the active identity, sent after the other identity's
                // upload, still completes the same file.
                Assert.Equal("<gwp><result>true</result><message>Upload completed</message><data></data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-active@rmssot.test", "Sample", true, "3", "BBBBBB"), strPrivate, fnOpen(), out strEmail, strSot, strWork));
            }
            // strEmail holds the identity from the last call, the active one.
            Assert.Equal("rmssot-active@rmssot.test", strEmail);
            // Once every upload has completed, no partial files are left in the work folder.
            Assert.Empty(Directory.GetFiles(strWork));
            // The finished upload is stored as one Sample_*.dat file under data/<email>, keeping
            // the original case of the name.
            string[] arrStored = Directory.GetFiles(Path.Combine(strSot, "data", "rmssot-active@rmssot.test"), "Sample_*.dat");
            Assert.Single(arrStored);
            // The parts are joined in order: AAAA then BBBBBB.
            Assert.Equal("AAAABBBBBB", File.ReadAllText(arrStored[0]));
            Assert.Equal("EE", File.ReadAllText(Directory.GetFiles(Path.Combine(strSot, "data", "rmssot-other@rmssot2.test"), "Sample_*.dat")[0]));
            // Statistics go to a file per domain and per UTC day; for rmssot.test the lines are
            // "1" and "10", and 10 equals the 4 + 6 characters of the two joined parts. The other
            // identity counts under rmssot2.test.
            Assert.Equal(new[] { "1", "10" }, File.ReadAllLines(Path.Combine(strSot, "statistics", "rmssot.test", DateTime.UtcNow.ToString("yyyy-MM-dd") + ".csv")));
        }

        [Fact]
        public void SotUploadIsRefusedForWrongVersionInactiveOrUnknownKeyAndUnreadablePacket()
        {
            fnSotKeys();
            string strSot = fnFreshFolder("sotrefused"), strWork = fnFreshFolder("sotrefusedwork"), strEmail;
            using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider(1024))
            using (RSACryptoServiceProvider oOther = new RSACryptoServiceProvider(1024))
            {
                string strPublic = oRsa.ToXmlString(false), strPrivate = oRsa.ToXmlString(true);
                // The packet declares version 2 while the database holds 3; the test expects this
                // message and data value 5.
                Assert.Equal("<gwp><result>false</result><message>The key version is not matching, please flush and get keys again</message><data>5</data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-active@rmssot.test", "Wrong", true, "2", "CCCC"), strPrivate, fnOpen(), out strEmail, strSot, strWork));
                // A disabled key is refused with the same message as a missing version file, with
                // data value 6.
                Assert.Equal("<gwp><result>false</result><message>KEY VERSION FILE NOT FOUND</message><data>6</data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-disabled@rmssot.test", "Wrong", true, "3", "CCCC"), strPrivate, fnOpen(), out strEmail, strSot, strWork));
                // An identity with no keysdata row is refused with data value 3.
                Assert.Equal("<gwp><result>false</result><message>Unable to validate key version</message><data>3</data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-nobody@rmssot.test", "Wrong", true, "3", "CCCC"), strPrivate, fnOpen(), out strEmail, strSot, strWork));
                // An underscore in the identity matches only that identity, not rmssot-active.
                Assert.Equal("<gwp><result>false</result><message>Unable to validate key version</message><data>3</data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot_active@rmssot.test", "Wrong", true, "3", "CCCC"), strPrivate, fnOpen(), out strEmail, strSot, strWork));
                // The packet is read with another pair's private key, so the info packet cannot be
                // extracted and data value 2 comes back.
                Assert.Equal("<gwp><result>false</result><message>Cannot extract info packet</message><data>2</data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-active@rmssot.test", "Wrong", true, "3", "CCCC"), oOther.ToXmlString(true), fnOpen(), out strEmail, strSot, strWork));
                // Without a connection the version comes from keyversions/<email>.ver.
                Assert.Equal("<gwp><result>false</result><message>KEY VERSION FILE NOT FOUND</message><data>6</data></gwp>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-active@rmssot.test", "Wrong", true, "3", "CCCC"), strPrivate, null, out strEmail, strSot, strWork));
                // File.WriteAllText does not create folders, so this relies on the earlier calls
                // having created the keyversions folder; once the file holds "3", the upload
                // succeeds without a connection.
                File.WriteAllText(Path.Combine(strSot, "keyversions", "rmssot-active@rmssot.test.ver"), "3");
                Assert.Contains("<result>true</result>",
                    SOTProcessingClass.store_data(fnSotPayload(strPublic, "rmssot-active@rmssot.test", "Right", true, "3", "DDDD"), strPrivate, null, out strEmail, strSot, strWork));
            }
            Assert.Empty(Directory.GetFiles(strWork));
            // Refused uploads create no data folders, so only the active identity's folder exists,
            // created by the final upload.
            Assert.Equal(new[] { Path.Combine(strSot, "data", "rmssot-active@rmssot.test") }, Directory.GetDirectories(Path.Combine(strSot, "data")));
        }
        #endregion

        #region Key and file managers
        [Fact]
        public void KeyManagerFindsTheLatestDecryptFileOfALoginAndDeletesItsKeyfileRows()
        {
            string strKeys = fnFreshFolder("keys");
            DBKeyManager oManager = new DBKeyManager();
            // Three of the names belong to other logins or are not DECRYPT files: one has a login
            // without the plus sign and another is an ENCRYPT file; both have later dates than the
            // expected answer.
            foreach (string strName in new[] { "rmssot+a@rmssot.test_DECRYPT_2024_01_02_03_04_05.txt", "rmssot+a@rmssot.test_DECRYPT_2024_03_02_03_04_05.txt",
                "rmssota@rmssot.test_DECRYPT_2025_01_02_03_04_05.txt", "rmssot+a@rmssot.test_ENCRYPT_2029_01_02_03_04_05.txt" })
            {
                // Each file's content is its own name; only the names matter to LatestFile.
                Assert.True(oManager.WriteAllText(Path.Combine(strKeys, strName), strName));
            }
            // Of the two DECRYPT files for this exact login, 2024_03_02 is later than 2024_01_02,
            // so that path comes back; the 2025 and 2029 files are ignored.
            Assert.Equal(Path.Combine(strKeys, "rmssot+a@rmssot.test_DECRYPT_2024_03_02_03_04_05.txt"), oManager.LatestFile("rmssot+a@rmssot.test", strKeys));
            // A login with no matching file gets an empty string, not null.
            Assert.Equal("", oManager.LatestFile("rmssot-none@rmssot.test", strKeys));

            fnExecute("DELETE FROM keyfiles WHERE email LIKE 'rmssot-%'");
            // Two rows for the deleted email and one for an email that must survive, to show that
            // DeleteEmail only removes rows for its own email.
            fnExecute("INSERT INTO keyfiles (email) VALUES ('rmssot-key@rmssot.test'),('rmssot-key@rmssot.test'),('rmssot-keep@rmssot.test')");
            // m_strError is passed as the assert message, so a failure shows the manager's own
            // error.
            Assert.True(oManager.DeleteEmail("rmssot-key@rmssot.test"), oManager.m_strError);
            Assert.Equal(0, fnCount("SELECT COUNT(*) FROM keyfiles WHERE email='rmssot-key@rmssot.test'"));
            Assert.Equal(1, fnCount("SELECT COUNT(*) FROM keyfiles WHERE email='rmssot-keep@rmssot.test'"));
        }

        [Fact]
        public void KeyAndFileManagersDoFileWorkAndReportFailures()
        {
            string strFolder = fnFreshFolder("files");
            string strA = Path.Combine(strFolder, "a.bin"), strB = Path.Combine(strFolder, "b.bin"), strC = Path.Combine(strFolder, "c.bin");
            DBKeyManager oKeys = new DBKeyManager();
            Assert.True(oKeys.WriteAllBytes(strA, new byte[] { 1, 2, 3 }));
            Assert.True(oKeys.FileCopy(strA, strB));
            // Copying onto an existing file fails, and the manager reports this through m_strError
            // instead of throwing.
            Assert.False(oKeys.FileCopy(strA, strB));
            Assert.NotEqual("", oKeys.m_strError);
            // Moves b.bin to c.bin; reading c.bin back returns the bytes first written to a.bin,
            // so the bytes were kept through the copy and the move.
            Assert.True(oKeys.FileMove(strB, strC));
            Assert.Equal(new byte[] { 1, 2, 3 }, oKeys.ReadAllBytes(strC));
            Assert.True(oKeys.FileDelete(strC));
            Assert.False(oKeys.FileExists(strC));
            // Reading a deleted file returns an empty string and sets m_strError.
            Assert.Equal("", oKeys.ReadAllText(strC));
            Assert.NotEqual("", oKeys.m_strError);

            // DBFileManager methods take two extra string arguments, passed empty throughout this
            // test.
            DBFileManager oFiles = new DBFileManager();
            string strSub = Path.Combine(strFolder, "sub"), strText = Path.Combine(strSub, "t.txt");
            Assert.True(oFiles.DirectoryCreate(strSub, "", ""));
            Assert.True(oFiles.WriteAllText(strText, "", "", "hello"));
            Assert.Equal("hello", oFiles.ReadAllText(strText, "", ""));
            Assert.True(oFiles.FileDelete(strText, "", ""));
            Assert.False(oFiles.FileExists(strText, "", ""));
            // Unlike DBKeyManager's ReadAllText, this manager returns null for a file that does
            // not exist.
            Assert.Null(oFiles.ReadAllBytes(strText, "", ""));
            Assert.True(oFiles.DirectoryDelete(strSub, "", ""));
            Assert.False(oFiles.DirectoryExists(strSub, "", ""));
            // Deleting a folder that no longer exists returns false and sets m_strError.
            Assert.False(oFiles.DirectoryDelete(strSub, "", ""));
            Assert.NotEqual("", oFiles.m_strError);
        }
        #endregion
    }
}
