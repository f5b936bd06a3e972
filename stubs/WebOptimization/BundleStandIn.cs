// Stand-in for System.Web.Optimization (Microsoft.AspNet.Web.Optimization, not served): the bundle table that
// BundleConfig fills. Bundles are kept with their files; the add-in's views do not render them.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public class Bundle
    {
        public Bundle(string strVirtualPath)
        {
            Path = strVirtualPath;
        }

        public string Path { get; private set; }

        public List<string> Files { get; } = new List<string>();

        public Bundle Include(params string[] arrVirtualPaths)
        {
            Files.AddRange(arrVirtualPaths);
            return this;
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string strVirtualPath) : base(strVirtualPath)
        {
        }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string strVirtualPath) : base(strVirtualPath)
        {
        }
    }

    public class BundleCollection : List<Bundle>
    {
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }
}
