/*
 * Static helpers: Base64 conversion in ASCII or UTF-8, a result-XML builder, random strings,
 * passphrase-based encryption, date parsing, URL and host checks, and in-place file encryption.
 * Logging goes through FileLog, while exceptions are formatted and posted as an encrypted SOAP
 * request to a remote service whose endpoint, proxy and site name come from configuration. Many
 * helpers catch their own errors and fall back to an empty string or false, while Encrypt,
 * Decrypt, fnConvertFromBase64ToByteArray and the file encryptors let exceptions reach the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ConfigReader;
using KSecure;
using MySql.Data.MySqlClient;
using MySql.Data.Types;

namespace KHelperFunctions
{
    public class KHelper
    {
        /// <summary>
        /// Key length in bits; keysize / 8 gives the 32 key bytes that Encrypt and Decrypt derive.
        /// </summary>
        private const int keysize = 256;
        /// <summary>
        /// Fixed IV shared by Encrypt and Decrypt, so their outputs only round-trip under this same
        /// value; its 16 bytes match the cipher's default 128-bit block.
        /// </summary>
        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("tu89geji340t89u2");              
        public KHelper()
        {
        }

        /// <summary>
        /// Encoding.ASCII turns non-ASCII characters into '?' before encoding, so text in other
        /// scripts needs fnConvertToBase64ForUTF8.
        /// </summary>
        public static string fnConvertToBase64(string strData)
		{
			byte[] bytData = System.Text.Encoding.ASCII.GetBytes(strData);
			string strBase64 = System.Convert.ToBase64String(bytData);
			return strBase64;
		}

		public static string fnConvertToBase64(byte[] toEncodeAsBytes)
		{
			string strBase64 = System.Convert.ToBase64String(toEncodeAsBytes);
			return strBase64;
		}

		/// <summary>
		/// Returns an empty string for null, empty or malformed Base64, as the FormatException is
		/// swallowed; bytes above 127 decode to '?'.
		/// </summary>
		public static string fnConvertFromBase64(string strData)
		{
			string strActualInput = "";
			try
			{
				if (!string.IsNullOrEmpty(strData))
				{
					byte[] bytActualInput = System.Convert.FromBase64String(strData);
					strActualInput = System.Text.Encoding.ASCII.GetString(bytActualInput);
				}
			}
			catch (Exception exp)
			{
			}
			return strActualInput;
		}

		//utf-8 for supporting Chinese and Spanish character sets:
		public static string fnConvertFromBase64ForUTF8(string strData)
		{
			// Same empty-string fallbacks as fnConvertFromBase64, but UTF-8 decoding keeps the
			// non-ASCII characters that fnConvertToBase64ForUTF8 encoded.
			string strActualInput = "";
			try
			{
				if (!string.IsNullOrEmpty(strData))
				{
					byte[] bytActualInput = System.Convert.FromBase64String(strData);
					strActualInput = System.Text.Encoding.UTF8.GetString(bytActualInput);
				}
			}
			catch (Exception exp)
			{
			}
			return strActualInput;
		}

		public static string fnConvertToBase64ForUTF8(string strData)
		{
			byte[] bytData = System.Text.Encoding.UTF8.GetBytes(strData);
			string strBase64 = System.Convert.ToBase64String(bytData);
			return strBase64;
		}

		//utf-8 end

		public static byte[] fnConvertFromBase64ToByteArray(string strData)
		{
			// Unlike the string decoders, this throws for null or malformed input.
			byte[] bytActualInput = System.Convert.FromBase64String(strData);
			return bytActualInput;
		}

		public static string fnGenerateReturnXML(string strRootTag, string strResult, string strMessage, string strData)
		{
			// Values are inserted without XML escaping and only the result is trimmed and
			// lowercased; e.g. root reply with result " OK " gives
			// <reply><result>ok</result>...</reply>.
			return "<" + strRootTag + "><result>" + strResult.Trim().ToLower() + "</result><message>" + strMessage + "</message><data>" + strData + "</data></" + strRootTag + ">";
		}

		public static string fnRandomString(int size, bool lowerCase = false)
		{
			string strOutput = "";
			try
			{
				StringBuilder builder = new StringBuilder();
				const string strAllowedChars = "ABCDEFGHJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
				using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
				{
					byte[] randomBytes = new byte[4];
					while (size-- > 0)
					{
						rng.GetBytes(randomBytes);
						uint nRandom = BitConverter.ToUInt32(randomBytes, 0);
						builder.Append(strAllowedChars[(int)(nRandom % (uint)strAllowedChars.Length)]);
					}
				}

				if (lowerCase)
					strOutput = builder.ToString().ToLower();
				else
					strOutput = builder.ToString().ToUpper();
			}

			catch (Exception exp)
			{ }

			return strOutput;
		}

		/// <summary>
		/// Writes at FileLog.INFO level through FileLog.fnLogToFile; any exception is swallowed so
		/// logging cannot break the caller.
		/// </summary>
		public static void fnCaptureInfoToLogs(String strMessage, bool bAuditable = false, string siteName = "")
		{
			try
			{
				FileLog.fnLogToFile(strMessage, FileLog.INFO,
					bAuditable, true, siteName);
			}
			catch (Exception exp)
			{ }
		}

		/// <summary>
		/// Logs to the module name plus .log inside the temporaryworkfolder setting, with a
		/// trailing backslash added when missing, or a fixed default folder when the setting is
		/// empty; e.g. module Sync and folder D:\work give D:\work\Sync.log.
		/// </summary>
		public static void fnCaptureLogsToModuleFile(String strMessage, string strModule)
		{
			try
			{
				string filename = strModule + ".log";
				string strFolderLocation = ConfigReader.ConfigReader.fnReadWebConfigData("temporaryworkfolder", "");
				if (string.IsNullOrEmpty(strFolderLocation))
				{
					strFolderLocation = @"C:\temporaryworkfolder\";
				}
				else
				{
					if (!strFolderLocation.EndsWith(@"\"))
					{
						strFolderLocation += @"\";
					}
				}
				filename = strFolderLocation + filename;
				FileLog.fnLogToSpecificFile(strMessage, filename, FileLog.INFO);
			}
			catch (Exception exp)
			{ }
		}

		/// <summary>
		/// Builds a bracketed report of application, function, exception message, inner exception,
		/// stack trace and captured data, then posts it as a SOAP fnExecuteCommand call with object
		/// CLIENT and command REPORT_EXCEPTION. Every failure after the message is built is
		/// swallowed and the response is ignored, so the caller cannot tell whether the report
		/// arrived.
		/// </summary>
		public static void fnCaptureExceptionToLogs(string strAppName, string strLogName,
			string strFunctionName, Exception ex, string strDataToCapture = "", string siteName = "")
		{
			string strException = "";
			string strExceptionMessage = "[APPLICATION: " + strAppName + "]" + "\r\n";
			strExceptionMessage = strExceptionMessage + "[FUNCTION: " + strFunctionName + "]" + "\r\n";
			if (null != ex)
			{
				if (null != ex.Message)
				{
					strExceptionMessage = strExceptionMessage + "[EXCEPTION: " + ex.Message + "]" + "\r\n";
				}
				else
				{
					strExceptionMessage = strExceptionMessage + "[EXCEPTION: NO EXCEPTION MESSAGE]" + "\r\n";
				}
				strException = strExceptionMessage;
				if (ex.InnerException != null)
				{
					strExceptionMessage = strExceptionMessage + "[INNER EXCEPTION: " + ex.InnerException + "]" + "\r\n";
				}
				else
				{
					strExceptionMessage = strExceptionMessage + "[INNER EXCEPTION: NO INNER EXCEPTION]" + "\r\n";
				}


				if (null != ex.StackTrace)
				{
					strExceptionMessage = strExceptionMessage + "[STACK TRACE: " + ex.StackTrace + "]" + "\r\n";
				}
				else
				{
					strExceptionMessage = strExceptionMessage + "[STACK TRACE: NO STACK TRACE]" + "\r\n";
				}
			}
			strExceptionMessage = strExceptionMessage + "[CAPTURED DATA: " + strDataToCapture + "]" + "\r\n";

			try
			{
				if (string.IsNullOrEmpty(siteName))
				{
					siteName = "LIVE";
					try
					{
						// When the logfilepath setting lies under the appliance folder, the next
						// path segment, lowercased, becomes the site, e.g. SiteA\logs\app.log
						// under it gives sitea. If no backslash follows, IndexOf returns -1,
						// Substring throws, and the site stays LIVE.
						string temppathlog = ConfigReader.ConfigReader.fnReadWebConfigData("logfilepath", "");

						if (temppathlog.StartsWith(@"c:\appliancefolder\", StringComparison.OrdinalIgnoreCase))
						{
							temppathlog = temppathlog.ToLower().Replace(@"c:\appliancefolder\", "");
							siteName = temppathlog.Substring(0, temppathlog.IndexOf('\\'));
						}
					}
					catch (Exception exp)
					{ }
				}

				String sURI = "";

				string strplatform = strAppName;
				string strprocessid = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
				string strexception = strExceptionMessage;
				string strObjectName = "CLIENT";
				string strCommand = "REPORT_EXCEPTION";

				string strXMLParameters = "<parameters>";
				strXMLParameters += "<process_id><![CDATA[" + strprocessid + "]]></process_id>";
				strXMLParameters += "<platform><![CDATA[" + strplatform + "]]></platform>";
				strXMLParameters += "<sitename><![CDATA[" + siteName + "]]></sitename>";
				strXMLParameters += "<exception><![CDATA[" + strexception + " EXCEPTION]]></exception>";
				strXMLParameters += "</parameters>";
				// The parameter XML is encrypted with SymmIOS under Constants.IOSEXCHANGE and
				// wrapped in escaped parameters tags, so those tags travel as text inside
				// strXMLParameters rather than as markup.
				strXMLParameters = "&lt;parameters&gt;" + SymmIOS.Encrypt(strXMLParameters, Constants.IOSEXCHANGE) + "&lt;/parameters&gt;";

				// Both this and the certificate callback are process-wide settings that apply to
				// other requests in the process too.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

				// Set only while no handler is set: one added at every report would pile up for the life of the process
				if (System.Net.ServicePointManager.ServerCertificateValidationCallback == null)
					System.Net.ServicePointManager.ServerCertificateValidationCallback +=
						delegate(object se, System.Security.Cryptography.X509Certificates.X509Certificate cert,
							  System.Security.Cryptography.X509Certificates.X509Chain chain,
							  System.Net.Security.SslPolicyErrors sslerror)
						{
							// Accepts a certificate only when there are no policy errors; a
							// rejection is logged as info through fnCaptureInfoToLogs.
							bool bReturn = true;
							if (sslerror != System.Net.Security.SslPolicyErrors.None)
							{
								fnCaptureInfoToLogs("SSL Certificate Error: " + sslerror.ToString());
								bReturn = false;
							}
							return bReturn;
						};

				using (WebClient wcu = new WebClient())
				{
					sURI = "https://gwp.service.example/GWPService.asmx";
					// A non-empty gwp_url setting replaces the built-in endpoint, and a non-empty
					// proxy_host routes the call through that proxy.
					string strATSServiceURL = ConfigReader.ConfigReader.fnReadWebConfigData("gwp_url", "");
					if (!string.IsNullOrEmpty(strATSServiceURL))
					{
						sURI = strATSServiceURL;
					}

					using (WebClient wcp = new WebClient())
					{
						string proxyHost = ConfigReader.ConfigReader.fnReadWebConfigData("proxy_host", "");
						if (!string.IsNullOrEmpty(proxyHost))
						{
							wcp.Proxy = new WebProxy(proxyHost);
						}

						// SOAPAction and a UTF-8 text/xml content type are the headers a SOAP 1.1
						// endpoint expects with this envelope.
						wcp.Headers.Add("SOAPAction", "\"https://gwp.service.example/fnExecuteCommand\"");
						wcp.Headers.Add("Content-Type", "text/xml; charset=utf-8");
						string strRequest = @"<?xml version=""1.0"" encoding=""utf-8""?>";
						strRequest = strRequest + @"<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">";
						strRequest = strRequest + @"<soap:Body>";
						strRequest = strRequest + @"<fnExecuteCommand xmlns=""https://gwp.service.example"">";
						strRequest = strRequest + @"<strObjectName>" + strObjectName + "</strObjectName>";
						strRequest = strRequest + @"<strCommand>" + strCommand + "</strCommand>";
						strRequest = strRequest + @"<strXMLParameters>" + strXMLParameters + "</strXMLParameters>";
						strRequest = strRequest + @"</fnExecuteCommand>";
						strRequest = strRequest + @"</soap:Body>";
						strRequest = strRequest + @"</soap:Envelope>";
						byte[] send_buffer = Encoding.UTF8.GetBytes(strRequest);
						byte[] response = wcp.UploadData(sURI, send_buffer);
					}
				}

			}
			catch (Exception exp)
			{ }
		}

		public static byte[] fnGetByte(string strData)
		{
			// UTF-8 bytes without a byte-order mark; null input throws.
			UTF8Encoding oUTF8Encoding = new UTF8Encoding();
			return oUTF8Encoding.GetBytes(strData);
		}

		/// <summary>
		/// Sends a HEAD request and returns true for a 200 or 407 response; since other error
		/// statuses arrive as exceptions, it also returns true when the exception message contains
		/// 401 or 407. Any other failure, such as a DNS error, a timeout or a malformed or non-HTTP
		/// URL, gives false.
		/// </summary>
		public static Boolean fnCheckIfURLIsValid(string strUrl)
		{
			try
			{
				HttpWebRequest request = WebRequest.Create(strUrl) as HttpWebRequest;
				request.Method = "HEAD";
				using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
				{
					return response.StatusCode == HttpStatusCode.OK ||
							response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
				}
			}
			catch (Exception exp)
			{
				Boolean bSuccess = false;
				if (exp.Message.Contains("401") || exp.Message.Contains("407"))
				{
					bSuccess = true;
				}
				return bSuccess;
			}
		}

		public static string fnConvertToDateTime(string strData)
		{
			// Returns the input unchanged when it does not parse under the current culture;
			// otherwise it is rewritten in the sortable yyyy-MM-dd HH:mm:ss form.
			string strOutput = strData;
			DateTime parsedDateTime;
			if (DateTime.TryParse(strData, out parsedDateTime))
			{
				strOutput = parsedDateTime.ToString("yyyy-MM-dd HH:mm:ss");
			}

			return strOutput;
		}

		public static DateTime fnConvertToDateTimeAsDateTime(string strData)
		{
			// A failed parse leaves DateTime.MinValue, which is returned with no sign of failure.
			DateTime parsedDateTime;
			DateTime.TryParse(strData, out parsedDateTime);
			return parsedDateTime;
		}

		public static String fnGetXMLForNormalisedXML(string normalisedXML)
		{
			// Only &lt; and &gt; are unescaped; other entities such as &amp; stay as they are.
			normalisedXML = normalisedXML.Replace("&lt;", "<");
			normalisedXML = normalisedXML.Replace("&gt;", ">");
			return normalisedXML;
		}

        /// <summary>
        /// Derives a 32-byte key from the passphrase with PasswordDeriveBytes and no salt, encrypts
        /// the UTF-8 bytes with Rijndael in CBC mode under the fixed IV, and returns Base64.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var passwordDeriveBytes = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = passwordDeriveBytes.GetBytes(keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // FlushFinalBlock writes the padded last block; reading the memory
                                // stream before it would lose the tail of the ciphertext.
                                cryptoStream.FlushFinalBlock();
                                byte[] cipherTextBytes = memoryStream.ToArray();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt: the same passphrase gives the same key and the IV is the shared
        /// constant. Malformed Base64 throws FormatException before any decryption.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            using (var passwordDeriveBytes = new PasswordDeriveBytes(passPhrase, null))
            {
                byte[] keyBytes = passwordDeriveBytes.GetBytes(keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.Mode = CipherMode.CBC;
                    using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // Plaintext is never longer than the padded ciphertext, so a
                                // buffer of the ciphertext length holds it, and only the bytes
                                // actually read are decoded.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        public static string fnReadXMLDataFromParameters(XmlDocument xmlDoc, string tag)
        {
            string strData = "";
            try
            {
                // tag is an XPath expression; a missing node, an invalid expression or a null
                // document all give an empty string.
                if (null != xmlDoc.SelectSingleNode(tag))
                {
                    strData = xmlDoc.SelectSingleNode(tag).InnerText;
                }
            }
            catch (Exception exp)
            { }
            return strData;
        }

		/// <summary>
		/// Keeps calling CheckIfFileIsBeingUsed until it reports the file free, then reads it
		/// whole, treats the bytes as UTF-8, encrypts the text with SymmIOS under
		/// Constants.IOSEXCHANGE and writes the result back to the same path. A missing file is
		/// left alone; read, encryption and write errors are rethrown.
		/// </summary>
		public static void EncryptFileData(string filePath)
		{
			try
			{
				if (File.Exists(filePath))
				{
					while (true)
					{
						bool bFileBusy = SecureSignFunctions.CheckIfFileIsBeingUsed(filePath);
						if (bFileBusy)
						{ }
						else
						{
							string plainText = string.Empty;

							// Open the file to read from.
							using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
							{
								byte[] bytePlainText = new byte[fs.Length];
								int count = (int)fs.Length;
								int offset = 0;

								// FileStream.Read may return fewer bytes than asked, so the loop
								// advances offset until the whole length is read or the stream
								// ends.
								while (count > 0)
								{
									int bytesRead = fs.Read(bytePlainText, offset, count);
									if (bytesRead == 0)
										break;
									offset += bytesRead;
									count -= bytesRead;
								}
								plainText = System.Text.Encoding.UTF8.GetString(bytePlainText, 0, bytePlainText.Length);
							}

							string strEncryptedCode = SymmIOS.Encrypt(plainText, Constants.IOSEXCHANGE);
							byte[] bitEncryptedCode = System.Text.Encoding.UTF8.GetBytes(strEncryptedCode);
							Int32 length = bitEncryptedCode.Length;
							using (FileStream cipherStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write))
							{
								cipherStream.Write(bitEncryptedCode, 0, length);
							}
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// Runs the same busy check, read, SymmIOS encryption and write-back on filePath as
		/// EncryptFileData.
		/// </summary>
		public static void EncryptFileDataUsingMailBoxManager(string filePath, string strMailDataFolder, string strEmail)
		{
			try
			{
				if (File.Exists(filePath))
				{
					while (true)
					{
						bool bFileBusy = SecureSignFunctions.CheckIfFileIsBeingUsed(filePath);
						if (bFileBusy)
						{ }
						else
						{
							string plainText = string.Empty;

							// Open the file to read from.
							using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
							{
								byte[] bytePlainText = new byte[fs.Length];
								int count = (int)fs.Length;
								int offset = 0;

								while (count > 0)
								{
									int bytesRead = fs.Read(bytePlainText, offset, count);
									if (bytesRead == 0)
										break;
									offset += bytesRead;
									count -= bytesRead;
								}
								plainText = System.Text.Encoding.UTF8.GetString(bytePlainText, 0, bytePlainText.Length);
							}

							string strEncryptedCode = SymmIOS.Encrypt(plainText, Constants.IOSEXCHANGE);
							byte[] bitEncryptedCode = System.Text.Encoding.UTF8.GetBytes(strEncryptedCode);
							Int32 length = bitEncryptedCode.Length;
							using (FileStream cipherStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write))
							{
								cipherStream.Write(bitEncryptedCode, 0, length);
							}
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// This functions take the server name or url and returns an IP address for it.
		/// </summary>
		/// <param name="serverNameOrURL"></param>
		/// <returns></returns>
		public static string fnRecordIPForURL(string serverNameOrURL)
		{
			string sIPOutput = "";

			// The Uri constructor sits outside the try, so relative or scheme-less input such as a
			// bare host name throws UriFormatException to the caller.
			Uri uri = new Uri(serverNameOrURL);
			string serverName = uri.DnsSafeHost;  //https://en.wikipedia.org/wiki/Hostname check for definition of host

			bool bSuccess = false;
			System.Net.IPHostEntry hostEntry = null;
			System.Net.IPAddress ipaddress = null;
			System.Net.IPAddress resolvedAddress;
			try
			{
				// A literal IP host is returned as is; otherwise DNS is queried, a single answer
				// is taken whatever its family, and among several the first IPv4 address is used.
				// Several answers with no IPv4 among them, or a failed lookup, give an empty
				// string.
				if (System.Net.IPAddress.TryParse(serverName, out ipaddress) == false)
				{
					hostEntry = System.Net.Dns.GetHostEntry(serverName);
					if (null != hostEntry && null != hostEntry.AddressList && hostEntry.AddressList.Length > 0)
					{
						if (hostEntry.AddressList.Length == 1)
						{
							ipaddress = hostEntry.AddressList[0];
							bSuccess = true;
						}
						else
						{
							foreach (System.Net.IPAddress address in hostEntry.AddressList)
							{
								if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
								{
									ipaddress = address;
									bSuccess = true;
									break;
								}
							}
						}
					}
				}
				else
				{ bSuccess = true; }
			}

			catch (Exception exp)//HTTPS causes an issue
			{ }
			finally
			{
				resolvedAddress = ipaddress;
			}
			if (null != resolvedAddress)
			{
				sIPOutput = resolvedAddress.ToString();
			}
			return sIPOutput;
		}
    }
}
