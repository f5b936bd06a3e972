/*
 * Tests the GALVOLIN scheme, which ties secured data to a recipient's RSA public key and e-mail
 * address. Each test makes fresh 2048-bit key pairs and secures a text or a buffer. It then reads
 * the data back, first as each intended user and then with a wrong key or address. The file calls
 * return 0 on success and a separate code for each failure, and one flipped byte checks that
 * changed data is refused.
 */
using System.Security.Cryptography;
using Xunit;

namespace KHelperFunctions.Tests
{
    [Collection("Library")]
    public class GalvolinTests
    {
        /// <summary>
        /// Exports a new 2048-bit RSA pair as XML: the public form without private parameters, the
        /// private form with them. The provider is disposed after the export, so only the two
        /// strings remain.
        /// </summary>
        private static void fnMakeKeys(out string strPublicKey, out string strPrivateKey)
        {
            using (RSACryptoServiceProvider oRsa = new RSACryptoServiceProvider(2048))
            {
                strPublicKey = oRsa.ToXmlString(false);
                strPrivateKey = oRsa.ToXmlString(true);
            }
        }

        [Fact]
        public void TextSecuredForARecipientIsRestoredOnlyWithItsPrivateKeyAndEmail()
        {
            string strPublic, strPrivate, strOtherPublic, strOtherPrivate;
            fnMakeKeys(out strPublic, out strPrivate);
            fnMakeKeys(out strOtherPublic, out strOtherPrivate);

            string strSecured = GALVOLINTool.fnEncrypt("Quarterly figures: 42 €", strPublic, "alice@contoso.test");
            Assert.NotEqual("", strSecured);
            // The address is given here with different case and still restores the text. A wrong
            // private key or a different address yields an empty string rather than an exception.
            Assert.Equal("Quarterly figures: 42 €", GALVOLINTool.fnDecrypt(strSecured, strPrivate, "Alice@Contoso.test"));
            Assert.Equal("", GALVOLINTool.fnDecrypt(strSecured, strOtherPrivate, "alice@contoso.test"));
            Assert.Equal("", GALVOLINTool.fnDecrypt(strSecured, strPrivate, "bob@contoso.test"));
        }

        [Fact]
        public void FileSecuredForTwoUsersOpensForEachAndNotForOthers()
        {
            string strAlicePublic, strAlicePrivate, strBobPublic, strBobPrivate;
            fnMakeKeys(out strAlicePublic, out strAlicePrivate);
            fnMakeKeys(out strBobPublic, out strBobPrivate);
            byte[] bPlain = System.Text.Encoding.UTF8.GetBytes("budget,2026\n");

            GALVOLIN.GALVOLINFile oFile = new GALVOLIN.GALVOLINFile();
            // Alice is flagged as owner, and a loaded file reports her address as Owner below.
            oFile.fnAddUser(new GALVOLIN.QuatefenUser { EmailId = "alice@contoso.test", AsymmKey = strAlicePublic, Owner = true });
            oFile.fnAddUser(new GALVOLIN.QuatefenUser { EmailId = "bob@contoso.test", AsymmKey = strBobPublic });
            oFile.fnAddDocument(new GALVOLIN.SecuredDocument { Name = "budget.csv" });
            oFile.InputData = bPlain;
            // A return of 0 means success, and the secured bytes are then in OutputData.
            Assert.Equal(0, oFile.fnSecureBuffer());
            byte[] bSecured = oFile.OutputData;

            foreach (string[] arrUser in new[] { new[] { "alice@contoso.test", strAlicePrivate }, new[] { "bob@contoso.test", strBobPrivate } })
            {
                GALVOLIN.GALVOLINFile oRead = new GALVOLIN.GALVOLINFile();
                oRead.InputData = bSecured;
                // Loading reads the users and the owner without any key, while restoring the plain
                // bytes needs the user's address and private key.
                Assert.Equal(0, oRead.fnLoadGALVOLINFromBuffer());
                Assert.Equal(2, oRead.Users.Count);
                Assert.Equal("alice@contoso.test", oRead.Owner);
                Assert.Equal(0, oRead.fnRestoreFromBuffer(arrUser[0], arrUser[1]));
                Assert.Equal(bPlain, oRead.OutputData);
            }

            GALVOLIN.GALVOLINFile oOther = new GALVOLIN.GALVOLINFile();
            oOther.InputData = bSecured;
            // Each failure has its own code: 2 for an address not among the users, 3 for a listed
            // user with the wrong private key, and 4 below once the secured bytes are changed.
            Assert.Equal(2, oOther.fnRestoreFromBuffer("carol@contoso.test", strAlicePrivate));
            Assert.Equal(3, oOther.fnRestoreFromBuffer("bob@contoso.test", strAlicePrivate));
            // Flipping one bit forty bytes before the end makes restoring with the correct key
            // fail with code 4.
            bSecured[bSecured.Length - 40] ^= 1;
            oOther.InputData = bSecured;
            Assert.Equal(4, oOther.fnRestoreFromBuffer("bob@contoso.test", strBobPrivate));
        }
    }
}
