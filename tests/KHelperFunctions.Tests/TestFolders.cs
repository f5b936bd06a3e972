using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// Every test class of the library is in this collection, so the folders and the appliance config are made
    /// before the first test, whatever the order.
    /// </summary>
    [CollectionDefinition("Library")]
    public class LibraryCollection : ICollectionFixture<LibraryCollection.Folders>
    {
        public class Folders
        {
            public Folders() { TestFolders.fnGet(""); }
        }
    }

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
