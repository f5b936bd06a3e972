/*
 * Two fixed lists of permission level names, one for levels treated as view access and one for
 * levels treated as edit access; both are mutable static lists shared by all callers.
 */
using System.Collections.Generic;

namespace Quatefen.SharePoint.Common
{
    public static class Constants
    {
        public static List<string> ViewAccess = new List<string>() { "View Only", "Read", "Restricted Access" };
        public static List<string> EditAccess = new List<string>() { "Full Control", "Design", "Edit", "Contribute" };
    }
}
