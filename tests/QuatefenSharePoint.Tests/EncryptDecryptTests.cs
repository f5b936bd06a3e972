/*
 * Runs the add-in end to end over HTTP. A fixture starts the site, portal and add-in services with
 * start.sh once for the class, and each test restores the site files from the sample before
 * acting. Users are driven by launch URLs followed through redirects with one cookie jar per user,
 * signing in on the portal page whenever a launch lands there. Results are checked in site.xml
 * (item names and icons), in the file bytes, and in the recipients read from secured files with
 * GALVOLINFile. Parallel test runs are off for the assembly because all tests share the started
 * services and the run folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using GALVOLIN;
using KHelperFunctions;
using Quatefen.SharePoint.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuatefenSharePoint.Tests
{
    /// <summary>
    /// start.sh once for the class (the add-in with the SharePoint site and Quatefen services stand-ins); start.sh stop after.
    /// </summary>
    public class StartedSite : IDisposable
    {
        /// <summary>
        /// The repository root, found by an upward search for start.sh; the test class builds its
        /// run and sample paths from it.
        /// </summary>
        public readonly string strRoot;

        public StartedSite()
        {
            strRoot = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(strRoot, "start.sh")))
            {
                strRoot = Path.GetDirectoryName(strRoot.TrimEnd('/'));
            }
            // A non-zero exit from start.sh fails the fixture's construction, which fails every
            // test of the class instead of running them against services that did not start.
            Assert.Equal(0, fnRun("start.sh"));
        }

        public int fnRun(string strArguments)
        {
            // bash runs with the working directory at the root, so start.sh and its relative paths
            // resolve there; the call blocks until the script exits.
            using (Process process = Process.Start(new ProcessStartInfo("bash", strArguments) { WorkingDirectory = strRoot, UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// xUnit calls this once after the class's last test, stopping what start.sh started; the
        /// exit code is ignored.
        /// </summary>
        public void Dispose()
        {
            fnRun("start.sh stop");
        }
    }

    /// <summary>
    /// Encrypt, Decrypt, Synchronise and the handshake as users do them: the site stand-in's launch URL, followed by
    /// a browser (one cookie jar per user) coming from the library page, through the real routes and controllers. Each
    /// test starts from the sample site; the users' private-key sessions stay.
    /// </summary>
    public class EncryptDecryptTests : IClassFixture<StartedSite>
    {
        private const string SITE = "http://127.0.0.1:8472", ADDIN = "http://127.0.0.1:8470/";
        private const string LIBRARY_PAGE = SITE + "/sites/demo/Shared%20Documents/Forms/AllItems.aspx";
        private readonly string strRun, strSample;
        /// <summary>
        /// Cookie jars keyed by user name; xUnit builds a new instance for each test, so every test
        /// starts with empty jars.
        /// </summary>
        private readonly Dictionary<string, CookieContainer> dictJars = new Dictionary<string, CookieContainer>();
        /// <summary>
        /// The Referer sent with every request; a test may change it, and the change lasts only for
        /// that test's instance.
        /// </summary>
        private string strReferrer = LIBRARY_PAGE;

        public EncryptDecryptTests(StartedSite site)
        {
            // The constructor runs before every test: it deletes run/site and copies each sample
            // file to the same relative path under it, so every test starts from the unchanged
            // sample.
            strRun = Path.Combine(site.strRoot, "run");
            strSample = Path.Combine(site.strRoot, "stubs", "SharePoint", "SampleSite");
            Directory.Delete(Path.Combine(strRun, "site"), true);
            foreach (string strFile in Directory.GetFiles(strSample, "*", SearchOption.AllDirectories))
            {
                // Substring drops the sample root and the separator after it, leaving the path
                // relative to the sample.
                string strCopy = Path.Combine(strRun, "site", strFile.Substring(strSample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(strCopy));
                File.Copy(strFile, strCopy);
            }
        }

        #region Encrypt, decrypt, synchronise and the handshake
        [Fact]
        public void HandshakeThenEncryptFile()
        {
            // Removing all sessions makes the first launch require sign-in, whatever earlier tests
            // did.
            Directory.Delete(Path.Combine(strRun, "work", "sessions"), true);
            string strPage;
            // Without a session the launch ends on the portal's sign-in page, whose form carries
            // the id fnSignIn sends back.
            Assert.StartsWith("http://127.0.0.1:8473/HybridAuth/ConnectDirect?id=", fnLaunch("alice", "Encrypt", 2, out strPage));
            Assert.Contains("<option>alice@contoso.test</option>", strPage);
            // Signing in sends the browser back to the Referer, the library page.
            Assert.Equal(LIBRARY_PAGE, fnSignIn("alice", strPage));

            // With a session in place, the same launch encrypts item 2 and ends in its folder,
            // Reports.
            Assert.Equal(SITE + "/sites/demo/Shared%20Documents/Reports/", fnLaunch("alice", "Encrypt", 2, out strPage));
            Assert.Equal(new[] { "alice@contoso.test", "bob@contoso.test", "carol@contoso.test" }, fnRecipients("Reports/plan.txt.gxk"));
            // The secured file's name gains ".gxk", and its icon column points at the secured
            // image.
            Assert.Equal("plan.txt.gxk", fnValue(2, "FileLeafRef"));
            Assert.EndsWith("/secured.png", fnValue(2, "QuatefenSecured"));
        }

        [Fact]
        public void EncryptFolderSecuresEveryFileAndTheFolderIcon()
        {
            // Item 1 is the Reports folder: encrypting it ends at the library root and secures
            // both files inside as well as the folder's own icon.
            Assert.Equal(SITE + "/sites/demo/Shared%20Documents/", fnOperate("alice", "Encrypt", 1));
            Assert.Equal(3, fnRecipients("Reports/plan.txt.gxk").Length);
            Assert.Equal(3, fnRecipients("Reports/summary.txt.gxk").Length);
            Assert.EndsWith("/secured.png", fnValue(1, "QuatefenSecured"));
        }

        [Fact]
        public void DecryptByRecipientRestoresBytesNameAndIcon()
        {
            fnOperate("alice", "Encrypt", 2);
            // A recipient other than the one who encrypted decrypts; the restored file must match
            // the sample byte for byte under its original name.
            Assert.Equal(SITE + "/sites/demo/Shared%20Documents/Reports/", fnOperate("bob", "Decrypt", 2));
            Assert.Equal(fnSample("Reports/plan.txt"), File.ReadAllBytes(fnFile("Reports/plan.txt")));
            Assert.Equal("plan.txt", fnValue(2, "FileLeafRef"));
            Assert.EndsWith("/unsecured.png", fnValue(2, "QuatefenSecured"));
        }

        [Fact]
        public void SynchroniseOpensTheFileForAUserGivenAccess()
        {
            // Item 4 is budget.csv at the library root.
            fnOperate("alice", "Encrypt", 4);
            // Access is granted after encryption, so the file does not yet hold a key for the new
            // user.
            fnGiveCarolAccessToBudget();
            string strPage;
            // Synchronise adds users who now have access and reports, by name, the one still left
            // out.
            fnOperate("alice", "Synchronise", 4, out strPage);
            Assert.Contains("File <b>budget.csv.gxk</b> is successfully <b>Synchronised</b>. It is not synchronised for '<i>dave@contoso.test</i>'", strPage);
            Assert.Equal(new[] { "alice@contoso.test", "bob@contoso.test", "carol@contoso.test" }, fnRecipients("budget.csv.gxk"));
            fnOperate("carol", "Decrypt", 4);
            Assert.Equal(fnSample("budget.csv"), File.ReadAllBytes(fnFile("budget.csv")));
        }

        [Fact]
        public void HandshakeWithMissingOrDamagedDataEndsOnItsError()
        {
            // A string encrypted with the wrong key reaches the handshake but cannot be read
            // there.
            string strDamaged = KSecure.SymmIOS.Encrypt("x", "not the exchange key");
            // An empty form is refused before any decryption, with a different message from the
            // damaged values.
            Assert.Equal("ERROR: Invalid data for handshake", fnPost("HS/Init", new NameValueCollection()));
            Assert.Equal("ERROR: Unable to perform handshake", fnPost("HS/Init", new NameValueCollection { { "e", strDamaged }, { "u", strDamaged } }));
            // HS/Init1 answers a plain "False" on damaged values instead of an error text.
            Assert.Equal("False", fnPost("HS/Init1", new NameValueCollection { { "a", strDamaged }, { "t", strDamaged }, { "p", strDamaged } }));
            string strPage;
            // HS/Init2 without an id reports an invalid session; with an id that decrypts but
            // names no known session, it reports incomplete data.
            fnBrowse("alice", ADDIN + "HS/Init2", out strPage);
            Assert.Contains("<div>Your session is invalid.</div>", strPage);
            // The id is encrypted with KSecure.Constants.OTHER, converted to base64 and
            // URL-escaped, the form HS/Init2 reads.
            fnBrowse("alice", ADDIN + "HS/Init2?id=" + Uri.EscapeDataString(KHelper.fnConvertToBase64(KSecure.SymmIOS.Encrypt("unknown", KSecure.Constants.OTHER))), out strPage);
            Assert.Contains("<div>Unable to configure the authentication. Incomplete data.</div>", strPage);
        }

        [Fact]
        public void HandshakeGoesBackOnlyToAPageOfTheSharePointSite()
        {
            string strPage;
            foreach (string strUser in new[] { "bob", "carol" })
            {
                // Session folders are named by the MD5 hash of the user's e-mail; deleting one
                // forces the sign-in.
                string strSession = Path.Combine(strRun, "work", "sessions", SpUtilityFunctions.fnGetMd5Hash(strUser + "@contoso.test"));
                if (Directory.Exists(strSession))
                {
                    Directory.Delete(strSession, true);
                }
                // One user arrives with no Referer, the other from a page outside the SharePoint
                // site; for both, sign-in must end at the add-in's root instead of following the
                // Referer.
                strReferrer = strUser == "bob" ? null : "http://127.0.0.1:8473/";
                fnLaunch(strUser, "Decrypt", 4, out strPage);
                Assert.Equal(ADDIN, fnSignIn(strUser, strPage));
            }
        }
        #endregion

        #region Files left alone, refused users and session timeout
        [Fact]
        public void AlreadyEncryptedFileIsNotEncryptedAgain()
        {
            fnOperate("alice", "Encrypt", 2);
            string strPage;
            // Encrypting a file that is already .gxk ends on the add-in's Message page instead of
            // encrypting it twice.
            Assert.Equal(ADDIN + "Message", fnOperate("alice", "Encrypt", 2, out strPage));
            Assert.Contains("File <b>plan.txt.gxk</b> is already <b>Encrypted</b>.", strPage);
        }

        [Fact]
        public void FileCheckedOutBySomeoneElseIsLeftAlone()
        {
            XDocument xSite = XDocument.Load(Path.Combine(strRun, "site", "site.xml"));
            // Marks item 4 as checked out by principal 2, directly in the site.xml the site reads
            // on the next request.
            fnItem(xSite, 4).SetAttributeValue("checkedOutBy", "2");
            xSite.Save(Path.Combine(strRun, "site", "site.xml"));
            string strPage;
            fnOperate("alice", "Encrypt", 4, out strPage);
            Assert.Contains("File <b>budget.csv</b> is checked out by <b>bob@contoso.test</b>. Quatefen cannot <b>Encrypt</b> unless the file is checked in.", strPage);
            // The file is left byte for byte as in the sample.
            Assert.Equal(fnSample("budget.csv"), File.ReadAllBytes(fnFile("budget.csv")));
        }

        [Fact]
        public void UnregisteredUserWithAccessIsLeftOutAndReported()
        {
            string strPage;
            // The file's access includes a user who is not registered: encryption still happens
            // for the others, and that user is reported and left out of the recipients.
            Assert.Equal(ADDIN + "Message", fnOperate("alice", "Encrypt", 4, out strPage));
            Assert.Contains("There was a problem in encrypting the contents of file <b>budget.csv</b> for users <b>dave@contoso.test</b>.", strPage);
            Assert.Equal(new[] { "alice@contoso.test", "bob@contoso.test" }, fnRecipients("budget.csv.gxk"));
        }

        [Fact]
        public void NonRecipientCannotDecrypt()
        {
            fnOperate("alice", "Encrypt", 4);
            fnGiveCarolAccessToBudget();
            string strPage;
            // The new user was given access but not synchronised, so decryption is refused, the
            // page names the recipients to ask, and the secured file stays.
            fnOperate("carol", "Decrypt", 4, out strPage);
            Assert.Contains("Following files are not encrypted for you:", strPage);
            Assert.Contains("Cannot <b>Decrypt</b> file <b>budget.csv.gxk</b>. Please ask <i>alice@contoso.test or bob@contoso.test </i>", strPage);
            Assert.True(File.Exists(fnFile("budget.csv.gxk")));
        }

        [Fact]
        public void SessionOlderThanItsTimeoutRequiresTheHandshakeAgain()
        {
            // Any operation first gives the user a session on disk.
            fnOperate("alice", "Decrypt", 4);
            // A timeout of "0" makes the existing session already expired, so the next launch goes
            // back to the sign-in.
            File.WriteAllText(Path.Combine(strRun, "work", "sessions", SpUtilityFunctions.fnGetMd5Hash("alice@contoso.test"), "TIMEOUT"), "0");
            string strPage;
            Assert.Contains("/HybridAuth/ConnectDirect?id=", fnLaunch("alice", "Decrypt", 4, out strPage));
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Launches an action; a user without a session signs in on the portal stand-in's page, comes back to the
        /// library page and launches again. Returns where the browser ends.
        /// </summary>
        private string fnOperate(string strUser, string strAction, int nItem, out string strPage)
        {
            string strUrl = fnLaunch(strUser, strAction, nItem, out strPage);
            // Only a launch that ends on the sign-in page needs the handshake. Sign-in must return
            // to the library page before the launch is repeated.
            if (strUrl.Contains("/HybridAuth/ConnectDirect?"))
            {
                Assert.Equal(LIBRARY_PAGE, fnSignIn(strUser, strPage));
                strUrl = fnLaunch(strUser, strAction, nItem, out strPage);
            }
            return strUrl;
        }

        private string fnOperate(string strUser, string strAction, int nItem)
        {
            string strPage;
            return fnOperate(strUser, strAction, nItem, out strPage);
        }

        private string fnLaunch(string strUser, string strAction, int nItem, out string strPage)
        {
            // The site's launch URL takes the user's e-mail, the action name and the list item id.
            return fnBrowse(strUser, string.Format("{0}/launch?user={1}@contoso.test&action={2}&item={3}", SITE, strUser, strAction, nItem), out strPage);
        }

        private string fnSignIn(string strUser, string strSignInPage)
        {
            // Takes the value of the first input named "id" from the sign-in page: the text after
            // name="id" value=" up to the next quote. A page without it makes the indexer throw.
            string strId = strSignInPage.Split(new[] { "name=\"id\" value=\"" }, StringSplitOptions.None)[1].Split('"')[0];
            string strPage;
            return fnBrowse(strUser, "http://127.0.0.1:8473/HybridAuth/ConnectDirect?id=" + strId + "&user=" + strUser + "@contoso.test", out strPage);
        }

        /// <summary>
        /// Follows redirects as a browser does, with the user's cookies and strReferrer (the library page unless a test sets it) as the page the user came from.
        /// </summary>
        private string fnBrowse(string strUser, string strUrl, out string strPage)
        {
            if (!dictJars.ContainsKey(strUser))
            {
                dictJars[strUser] = new CookieContainer();
            }
            while (true)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strUrl);
                // Redirects are followed here rather than by the framework, so each hop sends the
                // user's cookies and the Referer, and the final URL is known.
                request.AllowAutoRedirect = false;
                request.CookieContainer = dictJars[strUser];
                request.Referer = strReferrer;
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    // Error statuses raise WebException. Its response is used so error pages are
                    // read and returned like any other page.
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                {
                    // The first response without a Location header ends the walk: its body goes to
                    // strPage and its URL is returned.
                    if (response.Headers["Location"] == null)
                    {
                        strPage = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        return strUrl;
                    }
                    // Location may be relative, so it is resolved against the URL that answered.
                    strUrl = new Uri(new Uri(strUrl), response.Headers["Location"]).AbsoluteUri;
                }
            }
        }

        private static string fnPost(string strAction, NameValueCollection nvcValues)
        {
            using (WebClient client = new WebClient())
            {
                // UploadValues posts the collection form-encoded, without cookies or Referer; an
                // error status throws and fails the test.
                return Encoding.UTF8.GetString(client.UploadValues(ADDIN + strAction, nvcValues));
            }
        }

        private void fnGiveCarolAccessToBudget()
        {
            XDocument xSite = XDocument.Load(Path.Combine(strRun, "site", "site.xml"));
            // Adds a Read role for principal 3 as the item's first child, written straight to the
            // site.xml the site reads.
            fnItem(xSite, 4).AddFirst(new XElement("role", new XAttribute("principal", "3"), new XAttribute("levels", "Read")));
            xSite.Save(Path.Combine(strRun, "site", "site.xml"));
        }

        private static XElement fnItem(XDocument xSite, int nItem)
        {
            // Looks only in the first list of site.xml; First throws when no item has the id.
            return xSite.Root.Element("list").Elements("item").First(i => (int)i.Attribute("id") == nItem);
        }

        private string fnValue(int nItem, string strName)
        {
            // Returns the text of the item's v element whose n attribute is the field name; First
            // throws when the item has no such field.
            return (string)fnItem(XDocument.Load(Path.Combine(strRun, "site", "site.xml")), nItem).Elements("v").First(v => (string)v.Attribute("n") == strName);
        }

        private string fnFile(string strName)
        {
            // Library files live under run/site/files by site path; fnSample reads the same
            // relative path in the sample.
            return Path.Combine(strRun, "site", "files", "sites", "demo", "Shared Documents", strName);
        }

        private byte[] fnSample(string strName)
        {
            return File.ReadAllBytes(Path.Combine(strSample, "files", "sites", "demo", "Shared Documents", strName));
        }

        /// <summary>
        /// The e-mails a secured file is secured for, sorted.
        /// </summary>
        private string[] fnRecipients(string strName)
        {
            // Loads the secured file from its bytes; a non-zero result from the loader fails the
            // test before users are read.
            GALVOLINFile galvolinFile = new GALVOLINFile() { InputData = File.ReadAllBytes(fnFile(strName)) };
            Assert.Equal(0, galvolinFile.fnLoadGALVOLINFromBuffer());
            // Sorting makes the comparisons independent of the order in which users are stored in
            // the file.
            return galvolinFile.Users.Cast<QuatefenUser>().Select(u => u.EmailId).OrderBy(s => s).ToArray();
        }
        #endregion
    }
}
