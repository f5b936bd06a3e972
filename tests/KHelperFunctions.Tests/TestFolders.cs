using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// The folders that the tests' App.config names, and the appliance folder's QuatefenConfig.xml.
    /// </summary>
    public static class TestFolders
    {
        public const string Root = "/tmp/quatefen-tests";

        static TestFolders()
        {
            foreach (string strFolder in new[] { "appliance", "keys", "sotdata", "work", "logs", "mail", "sms", "gss" })
            {
                Directory.CreateDirectory(Path.Combine(Root, strFolder));
            }
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(TestFolders).Assembly.Location), "Data", "QuatefenConfig.xml"),
                Path.Combine(Root, "appliance", "QuatefenConfig.xml"), true);
        }

        /// <summary>
        /// A folder under the test root, made if missing.
        /// </summary>
        public static string fnGet(string strName)
        {
            string strPath = Path.Combine(Root, strName);
            Directory.CreateDirectory(strPath);
            return strPath;
        }
    }
}
