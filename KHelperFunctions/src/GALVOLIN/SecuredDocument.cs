using System;
using System.Xml;

namespace GALVOLIN
{
    /// <summary>
    /// The document part of a secured file: the XML &lt;document&gt;&lt;name&gt;...&lt;/name&gt;&lt;/document&gt;
    /// that sits between the security XML and the sealed content.
    /// </summary>
    public class SecuredDocument
    {
        private string strName = "";

        #region Properties
        /// <summary>
        /// The name of the document that was secured (for example the original file name).
        /// </summary>
        public string Name
        {
            get { return strName; }
            set { strName = value ?? ""; }
        }
        #endregion

        #region XML
        /// <summary>
        /// Reads the document XML; false when it does not parse.
        /// </summary>
        public bool fnLoadFromXML(string strXML)
        {
            try
            {
                XmlDocument objXmlDoc = new XmlDocument();
                objXmlDoc.LoadXml(strXML);
                XmlNode objNameNode = objXmlDoc.SelectSingleNode("/document/name");
                strName = objNameNode != null ? objNameNode.InnerText : "";
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The document XML as written in the file; it always ends in &lt;/document&gt;.
        /// </summary>
        internal string fnGetXML()
        {
            XmlDocument objXmlDoc = new XmlDocument();
            XmlElement objRoot = objXmlDoc.CreateElement("document");
            XmlElement objName = objXmlDoc.CreateElement("name");
            objName.InnerText = strName;
            objRoot.AppendChild(objName);
            objXmlDoc.AppendChild(objRoot);
            return objXmlDoc.OuterXml;
        }
        #endregion
    }
}
