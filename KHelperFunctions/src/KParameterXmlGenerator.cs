using System;
using System.Collections.Generic;
using System.Web;


namespace KHelperFunctions
{
	/// <summary>
	/// This class helps in generating the KParameters XML
	/// </summary>
	public class KParameterXmlGenerator
	{
		Dictionary<string,string> m_dirParameters = new Dictionary<string, string>();
		
		/// <summary>
		/// This function adds parameters to the collection
		/// </summary>
		/// <param name="strParamValue">Value of the specified parameter.</param>
		public void fnAddParameter(string strParamKey , string strParamValue, bool bNormalize = true )
		{
			try
			{
				if(bNormalize == true)
				{
					strParamValue = fnNormaliseXML(strParamValue);
				}
				// Dictionary.Add throws on a duplicate or null key, so each key can be added only
				// once until fnClearParams.
				m_dirParameters.Add(strParamKey, strParamValue);
			}
			catch(Exception excp)
			{
				throw excp;
			}
		}
		
		/// <summary>
		///  This function generates xml data, if you pass the roor tag in the argument
		///  it will embed the parameters in that tag, else by default it generates k_parameters tag.
		///  if you pass bAddCDATA as true, it will add the parameters as CDATA
		/// </summary>
		public string fnGetXml( string strRootTag =""  , bool bAddCDATA= false )
		{
			// A null root tag throws here, and an empty or blank one emits no wrapping element.
			strRootTag = strRootTag.Trim();
			string strReturn = "";
			
			if( strRootTag != "" )
			{
				strReturn = strReturn + "<" + strRootTag + ">";
			}
			
			try
			{
				// Keys are written unescaped, so they must be valid element names. Dictionary
				// enumeration order is not guaranteed to match insertion order.
				foreach( string key in m_dirParameters.Keys )
				{
					string strValue = "";
					if( m_dirParameters.TryGetValue( key , out strValue ) == true )
					{
						if( bAddCDATA == false)
						{
							strReturn = strReturn +"<"+key+">"+strValue+"</"+key+">";
						}
						else
						{
							// CDATA text is not entity-decoded, so a value stored normalised reads
							// back as a&amp;b rather than a&b.
							strReturn = strReturn + "<"+key+"><![CDATA["+strValue+"]]></"+key+">";
						}
					}
				}
			}
			catch(Exception excp)
			{
				throw excp;
			}
			
			if( strRootTag != "" )
			{
				strReturn = strReturn + "</" + strRootTag + ">";
			}
			
			return strReturn;
		}
		
		/// <summary>
		/// This function clears the parameters
		/// </summary>
		public void fnClearParams()
		{
			m_dirParameters.Clear();
		}
		
		/// <summary>
		/// Escapes &amp;, ", &lt; and &gt; for element text; single quotes stay as they are. A null
		/// string throws NullReferenceException. Example: Tom &amp; "J" &lt;x&gt; becomes Tom
		/// &amp;amp; &amp;quot;J&amp;quot; &amp;lt;x&amp;gt;.
		/// </summary>
		public static string fnNormaliseXML( string strXMLString  )
		{
			string strNormalise = strXMLString;
			// The ampersand must be replaced first, since replacing it later would turn the &lt;
			// and similar entities just produced into &amp;lt;.
			strNormalise = strNormalise.Replace("&","&amp;");
			strNormalise = strNormalise.Replace( "\"" , "&quot;");
			strNormalise = strNormalise.Replace("<","&lt;");
			strNormalise = strNormalise.Replace(">","&gt;");
			
			return strNormalise;
		}
		
	}
}
