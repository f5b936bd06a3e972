/*
 * Stores settings as elements of an XML document kept in memory and, when the manager is built
 * from a path, in a file. Values are addressed by two or three element names joined into a
 * descendant XPath query. The getters return a default when the document failed to load; when a
 * key is missing they create it, save the file with fnUpdate and re-read it with fnReload.
 * fnSetValue changes only the in-memory document, so a change lasts only after fnUpdate, which
 * also rewrites a log4net syslog configuration in the same folder from the stored syslog server
 * and port.
 */
using System;
using System.Xml;
using System.IO;
using KHelperFunctions;
using ConfigReader;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace KConfigManager
{
    /// <summary>
    /// Settings kept in an XML file under a quatefen_config root, read and written through XPath
    /// keys.
    /// </summary>
    public class KConfigMgr
    {
        private string m_strPath = "";
        XmlDocument m_objXML=null;
        /// <summary>
        /// When bPath is false, strPath is the XML text itself and m_strPath stays "": such a
        /// manager has no file, so fnUpdate and fnReload leave it as it is. A parse error leaves
        /// m_objXML null, and every getter then returns its default.
        /// </summary>
        public KConfigMgr(string strPath, bool bPath=true)
        {
            try
            {
                string strData = "";
                if (bPath == true)
                {
                    m_strPath = strPath;
                    // A missing file is not an error: the manager starts from an empty root
                    // element, and the file is first written by fnUpdate.
                    if (File.Exists(strPath) == true)
                    {
                        strData = File.ReadAllText(strPath);
                    }
                    else
                    {
                        strData = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                              "<quatefen_config></quatefen_config>";
                    }
                }
                else
                {
                    strData = strPath;
                }
                
                if (strData.Length > 0)
                {
                    m_objXML = new XmlDocument();
                    m_objXML.LoadXml(strData);
                }
            }
            catch (Exception)
            {

            }
            finally
            {
            }
        }

        /// <summary>
        /// Replaces the in-memory document with what is on disk and drops changes not yet saved;
        /// unlike the constructor it does not catch a parse error, so malformed XML throws to the
        /// caller.
        /// </summary>
        public void fnReload()
        {
            if (m_strPath.Length == 0) { return; }
            string strData = "";
            if (File.Exists(m_strPath) == true)
            {
                strData = File.ReadAllText(m_strPath);
            }
            else
            {
                strData = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                      "<quatefen_config></quatefen_config>";
            }
            if (strData.Length > 0)
            {
                m_objXML = new XmlDocument();
                m_objXML.LoadXml(strData);
            }
        }

        /// <summary>
        /// gets config file int data
        /// </summary>
        /// <param name="strTopLevelKey"></param>
        /// <param name="strFirstLevelKey"></param>
        /// <param name="strSecondLevelKey"></param>
        /// <returns></returns>
        public Int32 fnGetIntValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
        {
            // -1 is returned for a missing, empty or non-numeric value, so a stored -1 cannot be
            // told apart from these: "42" gives 42, while "abc" or "3.5" fail Convert.ToInt32 and
            // give -1.
            Int32 nValue = -1;
            String strValue = fnGetStringValue(strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
            if (!string.IsNullOrEmpty(strValue))
            {
                try
                {
                    nValue = Convert.ToInt32(strValue);
                }
                catch (Exception)
                {
                }
            }
            return nValue;
        }

        /// <summary>
        /// gets config file string data
        /// </summary>
        /// <param name="strTopLevelKey"></param>
        /// <param name="strFirstLevelKey"></param>
        /// <param name="strSecondLevelKey"></param>
        /// <returns></returns>
        public string fnGetStringValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")

        {
            String strValue = "";

            try
            {
                if (m_objXML != null)
                {
                    // The // axis matches at any depth, so the keys ("syslog", "syslogserver")
                    // find the first syslogserver element, in document order, anywhere under any
                    // syslog element.
                    string strQuery = "//"+strTopLevelKey+"//"+strFirstLevelKey;
                    if((strSecondLevelKey != null) && (strSecondLevelKey.Length>0))
                    {
                        strQuery = strQuery + "//" + strSecondLevelKey;
                    }
                    XmlNode xn = m_objXML.SelectSingleNode(strQuery); 
                    if(xn!=null)
                    {
                        // InnerText joins the text of all descendants, so an element with child
                        // elements returns their texts run together.
                        strValue = xn.InnerText;
                    }
                    else
                    {
                        // A missing key is created empty and saved at once. This means a read
                        // writes the file and the log4net config (a manager made from text keeps
                        // it in memory only).
                        fnSetValue("", strTopLevelKey, strFirstLevelKey, strSecondLevelKey);                        
                        // The call still returns an empty string, which is the value it has just
                        // stored.
                        fnUpdate();
                        fnReload();
                    }
                }

            }
            catch (Exception exp)
            {
                // Errors, including a failed save or reload in the branch above, are logged, and
                // the default empty string is returned.
                KHelper.fnCaptureExceptionToLogs("HybridTools", "Application", "fnGetStringValue", exp, strTopLevelKey);
            }
            finally
            {
            }
            return strValue;
        }


        

        /// <summary>
        /// sets config file data for string values
        /// </summary>
        /// <param name="strTopLevelKey"></param>
        /// <param name="strFirstLevelKey"></param>
        /// <param name="strSecondLevelKey"></param>
        /// <returns></returns>
        public bool fnSetValue(string strValue, string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
        {
            // Is true at the start only when a document is loaded, so a call after a failed load
            // returns false without changing anything.
            Boolean bflag = (m_objXML != null);
            try
            {
                if (m_objXML != null)
                {
                    // New top-level keys go under quatefen_config. If that root is missing, root
                    // is null, the append throws, and the call returns false.
                    XmlNode root = m_objXML.SelectSingleNode("//quatefen_config");
                    string strQuery = "//" + strTopLevelKey + "//" + strFirstLevelKey;
                    if ((strSecondLevelKey != null) && (strSecondLevelKey.Length > 0))
                    {
                        strQuery = strQuery + "//" + strSecondLevelKey;
                    }
                    XmlNode xn = m_objXML.SelectSingleNode(strQuery);               
                    if (xn != null)
                    {                      
                        // An existing element has its content replaced by the text, which removes
                        // any child elements it had.
                        xn.InnerText = strValue;
                    }
                    else
                    {                      
                        strQuery = "//" + strTopLevelKey;
                        XmlNode xnTarget = null;
                        // A top-level element is created under the root only when no element of
                        // that name exists anywhere in the document.
                        XmlNode xnTopLevel = m_objXML.SelectSingleNode(strQuery);
                        if(xnTopLevel == null)
                        {
                            xnTopLevel = m_objXML.CreateNode(XmlNodeType.Element, strTopLevelKey, null);
                            root.AppendChild(xnTopLevel);
                        }
                        strQuery =  "//" + strTopLevelKey + "//" + strFirstLevelKey;
                        XmlNode xnFirstLevel = m_objXML.SelectSingleNode(strQuery);
                        if (xnFirstLevel == null)
                        {
                            xnFirstLevel = m_objXML.CreateNode(XmlNodeType.Element, strFirstLevelKey, null);
                            xnTopLevel.AppendChild(xnFirstLevel);
                        }
                        // Trace for ("5","a","b","c") on an empty root: a, b and c are created in
                        // turn, giving a>b>c with c holding 5; without a third key the value goes
                        // into b.
                        if ((strSecondLevelKey != null) && (strSecondLevelKey.Length > 0))
                        {
                            strQuery = strQuery + "//" + strSecondLevelKey;
                            XmlNode xnSecondLevel = m_objXML.SelectSingleNode(strQuery);
                            if (xnSecondLevel == null)
                            {

                                xnSecondLevel = m_objXML.CreateNode(XmlNodeType.Element, strSecondLevelKey, null);
                                xnFirstLevel.AppendChild(xnSecondLevel);

                            }
                            xnTarget = xnSecondLevel;
                        }
                        else
                        {
                            xnTarget = xnFirstLevel;
                        }
                        xnTarget.InnerText = strValue;
                        xnTopLevel = null;
                        xnFirstLevel = null;
                        xnTarget = null;
                    }
                }

            }
            catch (Exception)
            {
                bflag = false;
            }
            finally
            {
            }
            return bflag;
        }

        /// <summary>
        /// Update the xml file
        /// </summary>
        public void fnUpdate()
        {
            try
            {
                if (m_objXML != null && m_strPath.Length > 0)
                {

                    // The settings file is saved first, so an error in the later steps still
                    // leaves it written.
                    m_objXML.Save(m_strPath);
                    // These reads can themselves find a syslog key missing; they then create it
                    // and re-enter fnUpdate before this call goes on, so after the first save both
                    // keys exist in the file.
                    string syslogip = fnGetStringValue("syslog", "syslogserver", "");
                    string syslogport = fnGetStringValue("syslog", "syslogserverport", "");
                    string strSysLogConfig = @"<?xml version=""1.0"" encoding=""utf-8"" ?><log4net>" +
                        @"<appender name=""QuatefenSyslogAppender"" type=""log4net.Appender.RemoteSyslogAppender"">" +
                        @"<facility value=""Local7"" /><identity value=""Quatefen"" />" +
                        @"<layout type=""log4net.Layout.PatternLayout"" value=""%level %message%newline"" />" +
                        @"<remoteAddress value=""" + syslogip + @""" /><remotePort value=""" + syslogport + @""" />" +
                        @"</appender><root><priority value=""DEBUG"" />" +
                        @"<appender-ref ref=""QuatefenSyslogAppender"" /></root>" +
                        @"</log4net>";
                    // The log4net file goes into the settings file's folder, so a path of
                    // C:\cfg\app.xml gives C:\cfg\Log4Net.config.xml; a path without a backslash
                    // makes LastIndexOf return -1, Substring throws, and the error is logged after
                    // the settings were saved.
                    string strSysFile = m_strPath.Substring(0, m_strPath.LastIndexOf(@"\"));
                    strSysFile = strSysFile + @"\Log4Net.config.xml";
                    File.WriteAllText(strSysFile, strSysLogConfig);
                }
            }
            catch (Exception exp)
            {
                // The error is logged and not rethrown, so callers of fnUpdate cannot tell whether
                // the save worked.
                KHelper.fnCaptureExceptionToLogs("HybridTools", "Application", "fnUpdate", exp, m_strPath);
            }

        }

        /// <param name="strTopLevelKey"></param>
        /// <param name="strFirstLevelKey"></param>
        /// <param name="strSecondLevelKey"></param>
        /// <returns></returns>
        public bool fnGetBooleanValue(string strTopLevelKey, string strFirstLevelKey, string strSecondLevelKey = "")
        {
            Boolean bValue = false;
            try
            {
                if (m_objXML != null)
                {
                    string strQuery = "//" + strTopLevelKey + "//" + strFirstLevelKey;
                    if ((strSecondLevelKey != null) && (strSecondLevelKey.Length > 0))
                    {
                        strQuery = strQuery + "//" + strSecondLevelKey;
                    }
                    XmlNode xn = m_objXML.SelectSingleNode(strQuery);
                    if (xn != null)
                    {
                        // Convert.ToBoolean accepts True or False in any letter case with
                        // surrounding spaces; any other text throws, and unlike in the string
                        // getter the error is swallowed without logging and false is returned.
                        bValue = Convert.ToBoolean(xn.InnerText);
                    }
                    else
                    {
                        // A missing flag is stored as false, so the file afterwards matches the
                        // default that is returned.
                        fnSetValue("false",strTopLevelKey, strFirstLevelKey, strSecondLevelKey);
                        fnUpdate();
                        fnReload();

                    }
                }

            }
            catch (Exception)
            {
            }
            finally
            {
            }
            return bValue;
        }
    }
}
