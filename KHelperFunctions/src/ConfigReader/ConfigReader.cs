using System;
using System.Configuration;

namespace ConfigReader
{
    /// <summary>
    /// Reads values from the application's config file (Web.config, or the .config of the running program).
    /// DecryptText is where the product decodes hidden config values. By the owner's rule no working
    /// decoder is written here: it hands the stored value back, so config files hold plain values.
    /// </summary>
    public class ConfigReader
    {
        #region Read
        /// <summary>
        /// The appSettings value for the key, or null when missing. A site's own value may be kept
        /// under "siteName.key"; the plain key is read when there is none.
        /// </summary>
        public static string fnReadWebConfigData(string strKey, string siteName = "")
        {
            string strValue = null;
            if (!string.IsNullOrEmpty(siteName))
            {
                strValue = ConfigurationManager.AppSettings[siteName + "." + strKey];
            }
            if (strValue == null)
            {
                strValue = ConfigurationManager.AppSettings[strKey];
            }
            return strValue == null ? null : DecryptText(strValue, "");
        }

        /// <summary>
        /// The named connection string, or null when missing.
        /// </summary>
        public static string fnReadConnectionString(string strName)
        {
            ConnectionStringSettings oSettings = ConfigurationManager.ConnectionStrings[strName];
            return oSettings == null ? null : DecryptText(oSettings.ConnectionString, "");
        }

        /// <summary>
        /// Hands the stored value back (see the class comment).
        /// </summary>
        public static string DecryptText(string strText, string strKey)
        {
            return strText;
        }
        #endregion
    }
}
