using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using KSecure;
using MySql.Data.MySqlClient;
using Xunit;

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// Secure signing: the owner's metadata file, the signatories' rows in securesign, the audit rows and
    /// the notification mails (caught by a loopback SMTP listener on the configured 127.0.0.1:2525).
    /// </summary>
    [Collection("Library")]
    public class SecureSignTests
    {
        private const string Owner = "securesign.owner@contoso.test";
        private const string SignerA = "securesign.a@contoso.test";
        private const string SignerB = "securesign.b@contoso.test";
        private readonly string strFolder;

        public SecureSignTests()
        {
            // fnGet makes the folder first so that the recursive Delete, which throws on a missing
            // folder, always has something to remove. Each test then starts with an empty folder.
            strFolder = TestFolders.fnGet("securesign");
            Directory.Delete(strFolder, true);
            Directory.CreateDirectory(strFolder);
            // Every address in these tests starts with "securesign.", so the prefix clears only
            // their rows in the shared database. The one command carries three statements
            // separated by semicolons.
            fnExecute("DELETE FROM securesign WHERE email_id LIKE 'securesign.%'; DELETE FROM securesign_transactions WHERE email LIKE 'securesign.%'; DELETE FROM user_notification WHERE email_id LIKE 'securesign.%'");
        }

        #region Signing, editing, expiry and audit
        [Fact]
        public void ParallelDocument_IsSavedListedSignedDeclinedAndNotified()
        {
            using (LoopbackSmtp oSmtp = new LoopbackSmtp())
            {
                string strRef = fnSave("SS-PAR-1", "Parallel", SignerA, SignerB);
                // fnSave stored stamp info naming only the first signatory.
                Assert.Equal("<StampInfo><SignatoryId>" + SignerA + "</SignatoryId></StampInfo>", SecureSignFunctions.fnGetDocumentStampInfo(strFolder, Owner, strRef, out string strError));

                SecureSignDocument oCreated = fnCreated(strRef);
                Assert.Equal(new[] { SignerA, SignerB }, oCreated.lstSignatoryInfo.Select(s => s.SignatoryEmail));
                Assert.Equal("Parallel", oCreated.sign_method);
                Assert.Equal(SignerA, oCreated.lstStampInfo.Single().Signatory);
                foreach (string strSigner in new[] { SignerA, SignerB })
                {
                    Assert.True(SecureSignFunctions.fnIsAnyDocumentPresentForSign(strSigner));
                    // Type 2 lists documents still waiting for this signatory. The asserts below
                    // show a finished document moving to type 3.
                    Assert.Equal(strRef, fnToSign(strSigner, 2).Single().document_Reference);
                }

                Assert.True(SecureSignFunctions.fnNotifySignatoriesParallelyNew(oCreated, oCreated.lstSignatoryInfo));
                Assert.Equal(new[] { SignerA + "|Document shared for signing: contract.pdf", SignerB + "|Document shared for signing: contract.pdf" }, oSmtp.fnTake().Select(m => m.Item1 + "|" + m.Item2));

                // A signs (two packets), B declines.
                Assert.Contains("<result>true</result>", fnPut(SignerA, strRef, "contract.pdf", false, "", out List<string> lstNotify, out string strStatus));
                Assert.Contains("<result>true</result>", fnPut(SignerA, strRef, "contract.pdf", true, "", out lstNotify, out strStatus));
                Assert.Equal("In Progress", strStatus);
                Assert.Equal("%PDF-1.4 signed by " + SignerA + "%PDF-1.4 signed by " + SignerA, File.ReadAllText(Path.Combine(strFolder, Owner, "Created", strRef, SignerA, "contract.pdf")));
                // One signing mail goes to the owner and one to the signer.
                Assert.Equal(new[] { Owner + "|Document signed: contract.pdf", SignerA + "|Document signed: contract.pdf" }, oSmtp.fnTake().Select(m => m.Item1 + "|" + m.Item2));
                // A decline is sent as a final packet with a non-empty reason. It still makes
                // SignStatus "Yes" and completes the document, and only HasDeclined and
                // DeclineReason tell it apart from a signature.
                Assert.Contains("<result>true</result>", fnPut(SignerB, strRef, "contract.pdf", true, "not my contract", out lstNotify, out strStatus));
                Assert.Equal("Completed", strStatus);
                // Contains is used because the completion mails go to more than one address.
                Assert.Contains(SignerA + "|Document completed: contract.pdf", oSmtp.fnTake().Select(m => m.Item1 + "|" + m.Item2));

                SecureSignDocument oOwners = fnCreated(strRef);
                Assert.Equal("Completed", oOwners.document_status);
                Assert.Equal("Yes,Yes", string.Join(",", oOwners.lstSignatoryInfo.Select(s => s.SignStatus)));
                Assert.Equal("not my contract", oOwners.lstSignatoryInfo[1].DeclineReason);
                Assert.True(oOwners.lstSignatoryInfo[1].HasDeclined && !oOwners.lstSignatoryInfo[0].HasDeclined);
                Assert.Equal(strRef, fnToSign(SignerA, 3).Single().document_Reference);
                Assert.Empty(fnToSign(SignerA, 2));
                // The three put_document calls above leave exactly two DOCUMENT_SIGNED rows.
                Assert.Equal(2L, fnScalar("SELECT COUNT(*) FROM securesign_transactions WHERE action='DOCUMENT_SIGNED' AND email LIKE 'securesign.%'"));
                Assert.Contains("<result>true</result>", SecureSignFunctions.get_document(Path.Combine(strFolder, Owner, "Created", strRef, SignerA, "contract.pdf")));
            }
        }

        [Fact]
        public void SequentialDocument_GoesToEachSignatoryInTurn()
        {
            using (LoopbackSmtp oSmtp = new LoopbackSmtp())
            {
                string strRef = fnSave("SS-SEQ-1", "Sequential", SignerA, SignerB);
                // In sequential mode only the first signatory has a row, so B sees nothing until A
                // signs.
                Assert.Empty(fnToSign(SignerB, 2));
                Assert.Contains("<result>false</result><message>No such file present for signing", fnPut(SignerA, "SS-UNKNOWN", "deed.pdf", true, "", out List<string> lstNotify, out string strStatus));

                Assert.Contains("<result>true</result>", fnPut(SignerA, strRef, "deed.pdf", true, "", out lstNotify, out strStatus));
                Assert.Equal("In Progress", strStatus);
                // lstNotify names the signatory who is handed the document next.
                Assert.Contains(SignerB, lstNotify);
                Assert.Contains(SignerB + "|Document shared for signing: contract.pdf", oSmtp.fnTake().Select(m => m.Item1 + "|" + m.Item2));
                Assert.Equal("Yes", fnToSign(SignerB, 2).Single().lstSignatoryInfo[0].SignStatus);

                Assert.Contains("<result>true</result>", fnPut(SignerB, strRef, "deed.pdf", true, "", out lstNotify, out strStatus));
                Assert.Equal("Completed", strStatus);
                Assert.Equal("Completed", fnCreated(strRef).document_status);
                // The completion mails come in no fixed order, so they are sorted before
                // comparing.
                Assert.Equal(new[] { SignerA, SignerB }, oSmtp.fnTake().Where(m => m.Item2 == "Document completed: contract.pdf").Select(m => m.Item1).OrderBy(s => s));
            }
        }

        [Fact]
        public void HybridAndOwnerServiceSigning_HandOnToNextAndDeclineAbandons()
        {
            string strRef = fnSave("SS-HYB-1", "Sequential", SignerA, SignerB), strOwner;
            // "False" is the declined flag as a string. A is marked signed and the owner is
            // returned, which leaves B as the pending signatory.
            Assert.True(SecureSignFunctions.fnUpdatesignatoriesfromhybridputdoc(fnOpen(), strRef, SignerA, "False", "", out strOwner, "securesign-test", "127.0.0.1"));
            Assert.Equal(Owner, strOwner);
            SecureSignDocument oDoc = fnToSign(SignerB, 2).Single();
            Assert.Equal("Yes,No", string.Join(",", oDoc.lstSignatoryInfo.Select(s => s.SignStatus)));

            // A decline by the second signatory abandons the document. A then finds it among its
            // type 3 documents.
            Assert.True(SecureSignFunctions.fnUpdatesignatoriesandNextSignatoryFromOwnerService(fnOpen(), strRef, SignerB, "True", "wrong terms", out strOwner));
            oDoc = fnToSign(SignerA, 3).Single();
            Assert.Equal("Process Abandoned", oDoc.document_status);
            Assert.Equal("wrong terms", oDoc.lstSignatoryInfo[1].DeclineReason);
            Assert.False(SecureSignFunctions.fnUpdatesignatoriesfromhybridputdoc(fnOpen(), "SS-UNKNOWN", SignerA, "False", "", out strOwner));
        }

        [Fact]
        public void EditRecallAndDelete_FollowTheSigningState()
        {
            string strRef = fnSave("SS-EDT-1", "Parallel", SignerA, SignerB), strError;
            // Editing is allowed while nobody has signed. The subject is changed through the
            // metadata text.
            Assert.True(SecureSignFunctions.fnEditDocumentMetaData(strFolder, fnMetadata(strRef, "Parallel", new[] { SignerA }).Replace("Contract", "Lease"), Owner, strRef, new List<string> { SignerA }, new List<string> { SignerB }, out strError));
            Assert.Equal("Lease", fnCreated(strRef).document_subject);

            fnPut(SignerA, strRef, "contract.pdf", true, "", out List<string> lstNotify, out string strStatus);
            // Once any signatory has signed, the edit is refused with this message.
            Assert.False(SecureSignFunctions.fnEditDocumentMetaData(strFolder, fnMetadata(strRef, "Parallel", new[] { SignerA }), Owner, strRef, new List<string> { SignerA }, new List<string>(), out strError));
            Assert.Equal("Can not edit document as its already signed.", strError);

            Assert.True(SecureSignFunctions.fnRecallDocumentMetaData(strFolder, Owner, strRef, out strError));
            // The signatory rows are recalled separately from the owner's file, from a
            // comma-separated list of addresses.
            Assert.True(SecureSignFunctions.fnRecallSignatoryDocumnetMetadata(strRef, out strError, fnOpen(), SignerA + "," + SignerB));
            Assert.Equal("Recalled", fnCreated(strRef).document_status);
            Assert.Empty(fnToSign(SignerB, 2));

            // A second document that nobody signs. Deleting it removes it from the owner's list,
            // while the signed document is kept with status "Deleted".
            string strUnsigned = fnSave("SS-DEL-1", "Parallel", SignerB);
            Assert.True(SecureSignFunctions.fnDeleteDocumentMetaData(strFolder, Owner, strRef, out strError));
            Assert.True(SecureSignFunctions.fnDeleteDocumentMetaData(strFolder, Owner, strUnsigned, out strError));
            Assert.True(SecureSignFunctions.fnDeleteSignatoryDocumnetMetadata(strUnsigned, out strError, fnOpen(), SignerB));
            Assert.Equal("Deleted", fnCreated(strRef).document_status);
            Assert.Empty(SecureSignFunctions.fnGetListofSecureDocumentsfromXML(SecureSignFunctions.fnListAllDocumentsCreated(strFolder, Owner, out strError), Owner, strUnsigned, 1));
            Assert.Empty(fnToSign(SignerB, 2));
            // An owner with no such document makes the delete fail.
            Assert.False(SecureSignFunctions.fnDeleteDocumentMetaData(strFolder, "securesign.nobody@contoso.test", strRef, out strError));
        }

        [Fact]
        public void Expiry_IsChangedForOwnerAndEverySignatory()
        {
            string strRef = fnSave("SS-EXP-1", "Sequential", SignerA, SignerB), strSignatories, strError;
            Assert.True(SecureSignFunctions.fnUpdateDocumentOwnerMetaDataExpiryDate(strFolder, Owner, "2031-06-30 00:00:00", strRef, out strSignatories, out strError));
            // The list ends with a comma and is passed on unchanged to the signatory update.
            Assert.Equal(SignerA + "," + SignerB + ",", strSignatories);
            Assert.True(SecureSignFunctions.fnUpdateSignatoryDocMetaDataExpiryDate(fnOpen(), strRef, Owner, "2031-06-30 00:00:00", strSignatories));
            Assert.Equal(new DateTime(2031, 6, 30), fnCreated(strRef).expiry_date);
            Assert.Equal(new DateTime(2031, 6, 30), fnToSign(SignerA, 2).Single().expiry_date);
            Assert.False(SecureSignFunctions.fnUpdateDocumentOwnerMetaDataExpiryDate(strFolder, Owner, "2031-06-30 00:00:00", "SS-UNKNOWN", out strSignatories, out strError));
        }

        [Fact]
        public void DeviceIdsAndAuditEntries_AreStored()
        {
            // The same device id is registered for A and then for B. It ends up only with B, and A
            // reads back an empty string.
            Assert.Equal(1, SecureSignFunctions.update_device_id_for_pushnotification(strFolder, SignerA, "securesign-device-1", fnOpen()));
            Assert.Equal(1, SecureSignFunctions.update_device_id_for_pushnotification(strFolder, SignerB, "securesign-device-1", fnOpen()));
            Assert.Equal("", SecureSignFunctions.get_device_id_for_pushnotification(SignerA, fnOpen()));
            Assert.Equal("<ephemeral_id>securesign-device-1</ephemeral_id>", SecureSignFunctions.get_device_id_for_pushnotification(SignerB, fnOpen()));

            Assert.True(SecureSignFunctions.make_entry_in_transactions(SignerA, "details", "DOCUMENT_VIEWED", "securesign-test", "127.0.0.1", fnOpen()));
            Assert.Equal(1L, fnScalar("SELECT COUNT(*) FROM securesign_transactions WHERE email='" + SignerA + "' AND action='DOCUMENT_VIEWED' AND details='details'"));
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Saves a document as the product's services do: the owner's file, the rows of the signatories
        /// who may sign now (all for parallel, the first for sequential) and the stamp info.
        /// </summary>
        private string fnSave(string strRef, string strSignType, params string[] arrSigners)
        {
            string strXml = fnMetadata(strRef, strSignType, arrSigners);
            // Sequential documents give a row only to the first signatory. Later ones get theirs
            // as each signatory signs.
            List<string> lstNow = strSignType == "Parallel" ? arrSigners.ToList() : new List<string> { arrSigners[0] };
            string strError;
            Assert.True(SecureSignFunctions.fnSaveDocumentMetaData(strFolder, Owner, strXml, strRef, lstNow, out strError));
            Assert.True(SecureSignFunctions.fnSaveSignatoriesMetaData(strFolder, Owner, strXml, strRef, lstNow, out strError, fnOpen(), "DOCUMENT_CREATED", "127.0.0.1", "securesign-test"));
            Assert.True(SecureSignFunctions.fnSaveDocumentStampInfo(strFolder, Owner, "<StampInfo><SignatoryId>" + arrSigners[0] + "</SignatoryId></StampInfo>", strRef, out strError));
            return strRef;
        }

        private static string fnMetadata(string strRef, string strSignType, string[] arrSigners)
        {
            // This is a fragment with no root element. Its expiry and creation dates are fixed so
            // that the expiry update has a known value to replace.
            StringBuilder sb = new StringBuilder("<lid>" + Owner + "</lid><docname>Please sign</docname><docext>.pdf</docext><docreference>" + strRef
                + "</docreference><docsubject>Contract</docsubject><docfilename>contract.pdf</docfilename><docpath></docpath><signtype>" + strSignType
                + "</signtype><docstatus>Pending</docstatus><docowner>Owner</docowner><docexpiry>2030-01-31 00:00:00</docexpiry><docexpiryfromdate>2030-01-01 00:00:00</docexpiryfromdate>"
                + "<allowexpiry>true</allowexpiry><creationdate>2030-01-01 00:00:00</creationdate><signatories>");
            // signatoryorder is 1-based and follows the order of the arguments.
            for (int i = 0; i < arrSigners.Length; i++)
            {
                sb.Append("<signatoryinfo><signatoryname>" + arrSigners[i] + "</signatoryname><signatorydisplayname>Signer " + i + "</signatorydisplayname><hassigned>No</hassigned>"
                    + "<hasdeclined>False</hasdeclined><declinedreason></declinedreason><signdatetime></signdatetime><notificationremindercount>0</notificationremindercount><signatoryorder>" + (i + 1) + "</signatoryorder></signatoryinfo>");
            }
            sb.Append("</signatories><DocumentStampInfo><SigningInfo><StampInfo><SignatoryId>" + arrSigners[0] + "</SignatoryId><XAxis>10.5</XAxis><YAxis>20</YAxis><Page>1</Page></StampInfo></SigningInfo></DocumentStampInfo>");
            return sb.ToString();
        }

        /// <summary>
        /// put_document as a signatory's client sends it: file name and size encrypted, data gzipped in base64.
        /// </summary>
        private string fnPut(string strSigner, string strRef, string strFileName, bool bLast, string strDeclineReason, out List<string> lstNotify, out string strStatus)
        {
            byte[] bData = Encoding.UTF8.GetBytes("%PDF-1.4 signed by " + strSigner);
            MemoryStream ms = new MemoryStream();
            // The GZipStream must be disposed before ToArray so the gzip footer is written.
            // MemoryStream.ToArray still works after the stream is closed.
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) { gz.Write(bData, 0, bData.Length); }
            // ds carries the uncompressed length. bool concatenates as "True"/"False", and
            // hasdeclined is "True" exactly when a reason is given.
            string strXml = "<parameters><fn>" + SymmIOS.Encrypt(strFileName, Constants.IOSEXCHANGE) + "</fn><ds>" + SymmIOS.Encrypt(bData.Length.ToString(), Constants.IOSEXCHANGE)
                + "</ds><lp>" + bLast + "</lp><referenceno>" + strRef + "</referenceno><lid>" + strSigner + "</lid><machine_name>securesign-test</machine_name><machine_ip>127.0.0.1</machine_ip>"
                + "<hasdeclined>" + (strDeclineReason != "") + "</hasdeclined><declinedreason>" + strDeclineReason + "</declinedreason><d>" + Convert.ToBase64String(ms.ToArray()) + "</d></parameters>";
            return SecureSignFunctions.put_document(strXml, strFolder, out lstNotify, out strStatus, out string strOwner, fnOpen());
        }

        private List<SecureSignDocument> fnToSign(string strSigner, int nType)
        {
            string strError;
            // An empty reference does not filter, so every document for the signatory is listed.
            return SecureSignFunctions.fnGetListofSecureDocumentsfromXML(SecureSignFunctions.fnListAllDocumentsNeedToSign(strSigner, "", out strError, fnOpen()), strSigner, "", nType);
        }

        private SecureSignDocument fnCreated(string strRef)
        {
            string strError;
            // Single throws unless the reference is listed exactly once for the owner.
            return SecureSignFunctions.fnGetListofSecureDocumentsfromXML(SecureSignFunctions.fnListAllDocumentsCreated(strFolder, Owner, out strError), Owner, strRef, 1).Single();
        }

        private static MySqlConnection fnOpen()
        {
            MySqlConnection oConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefentransactiondb"));
            oConnection.Open();
            return oConnection;
        }

        private static void fnExecute(string strSql)
        {
            using (MySqlConnection oConnection = fnOpen()) { new MySqlCommand(strSql, oConnection).ExecuteNonQuery(); }
        }

        private static long fnScalar(string strSql)
        {
            // MySQL returns COUNT(*) as a 64-bit value, which is why the asserts compare with 2L
            // and 1L.
            using (MySqlConnection oConnection = fnOpen()) { return Convert.ToInt64(new MySqlCommand(strSql, oConnection).ExecuteScalar()); }
        }
        #endregion
    }
}
