/*
 * Checks the web application end to end, plus some helpers it relies on. The first test walks up
 * from the test binaries to the folder holding start.sh and starts the site through bash. It then
 * fetches two pages over HTTP and checks only the log lines written since that start. It always
 * stops the site afterwards. The other tests check a result holding only successful files,
 * per-site log folders, and temporary file names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Quatefen.SharePoint.Common;
using Quatefen.SharePoint.Enums;
using Quatefen.SharePoint.Models;
using Xunit;

namespace QuatefenSharePoint.Tests
{
    /// <summary>
    /// The web application as its users run it: start.sh (fastcgi-mono-server4 behind nginx, with the stand-ins),
    /// then the Home and Error pages through the real routes, controllers and views.
    /// </summary>
    public class WebAppTests
    {
        [Fact]
        public void StartedSiteServesHomeAndErrorPages()
        {
            string strRoot = AppDomain.CurrentDomain.BaseDirectory;
            // Stops at the nearest ancestor folder that contains start.sh.
            while (!File.Exists(Path.Combine(strRoot, "start.sh")))
            {
                // Trimming the trailing slash matters: for "/a/b/" GetDirectoryName would return
                // "/a/b" again, so the loop would never move up; trimmed, it yields "/a".
                strRoot = Path.GetDirectoryName(strRoot.TrimEnd('/'));
            }
            string strCommonLog = Path.Combine(strRoot, "run", "logs", "common_info.log");
            // The current length marks where this run's entries begin; 0 when the log is absent,
            // so the whole file is read later.
            long nLogBefore = File.Exists(strCommonLog) ? new FileInfo(strCommonLog).Length : 0;
            Assert.Equal(0, fnRun(strRoot, "start.sh"));
            try
            {
                using (WebClient client = new WebClient())
                {
                    Assert.Contains("<h1>Quatefen for SharePoint</h1>", client.DownloadString("http://127.0.0.1:8470/"));
                    Assert.Contains("Quatefen could not complete your request.", client.DownloadString("http://127.0.0.1:8470/Error"));
                }
                // Skips the first nLogBefore characters, so entries from earlier starts cannot
                // satisfy the assertions.
                string strStartLog = File.ReadAllText(strCommonLog).Substring((int)nLogBefore);
                Assert.Contains("MvcApplication.Application_Start-------***********Starting Web Application", strStartLog);
                Assert.Contains("SessionManager.fnStart-------Session Manager started", strStartLog);
            }
            finally
            {
                // Runs even when an assertion fails, so the server is not left running; its exit
                // code is ignored.
                fnRun(strRoot, "start.sh stop");
            }
        }

        [Fact]
        public void CompletedFilesAloneAreASuccessWithNoErrorCaption()
        {
            OperationResult operationResult = new OperationResult(Operation.Encryption, null);
            operationResult.fnAddSuccessfulFile(new Document(null, null, "Site A", "alice@contoso.test"), Operation.Encryption);
            Assert.Equal(RedirectionType.Success, operationResult.RedirectionType);
            Assert.Equal("", operationResult.fnGetCaption());
        }

        [Fact]
        public void LogsOfTwoSitesGoToTheirOwnFiles()
        {
            Assert.True(LogHelper.fnFormLogCollectionForSite("Site A"));
            Assert.True(LogHelper.fnFormLogCollectionForSite("Site B"));
            LogHelper.fnLogInfo("Site A", "an entry of site A");
            LogHelper.fnLogInfo("Site B", "an entry of site B");
            // Slashes from the culture's short date would act as folder separators, so they become
            // underscores.
            string strFile = DateTime.Now.ToShortDateString().Replace("/", "_") + "_info.log";
            Assert.Contains("an entry of site A", File.ReadAllText(Path.Combine("/tmp/quatefen-tests/addin-logs", "Site A", strFile)));
            Assert.DoesNotContain("an entry of site A", File.ReadAllText(Path.Combine("/tmp/quatefen-tests/addin-logs", "Site B", strFile)));
        }

        [Fact]
        public void TemporaryFileNameLeavesNoFileBehind()
        {
            string strName = SpUtilityFunctions.fnGetTempFileName("Site A");
            Assert.StartsWith("/tmp/quatefen-tests/addin-work/tempfiles/", strName);
            // Only the bare file name is checked in the system temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), Path.GetFileName(strName))));
        }

        private static int fnRun(string strFolder, string strArguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("bash", strArguments) { WorkingDirectory = strFolder, UseShellExecute = false }))
            {
                // ExitCode may only be read once the process has exited.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
