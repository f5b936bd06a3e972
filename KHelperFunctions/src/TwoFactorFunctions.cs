/*
 * Keeps per-login two-factor records as encrypted XML files in a keys folder, named from the login
 * ID plus _2fa.txt for paired devices, _2faMob.txt for a pending phone pairing and _2fatemp.txt
 * for a caller-supplied value. Reads go through DBKeyManager, then KSecure.SymmIOS.Decrypt with
 * the IOSEXCHANGE constant, then XPath queries on /twofactorauthentication/deviceinfo; writes
 * serialise OuterXml, encrypt it and replace the whole file. Each deviceinfo entry carries
 * twofatype, lid, secret, deviceid, devicename and service, and lid is matched case-insensitively.
 * Phone pairing runs in order: fnSendOTPfor2FAPairing stores a new secret and texts its PIN,
 * fnValidateOTPfor2FAPairing checks a PIN against that secret and returns it, and fnPairDevice
 * accepts a secret and type to store as an entry. PINs come from the Google.Authenticator
 * TwoFactorAuthenticator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace KHelperFunctions
{
	/// <summary>
	/// Holds only static methods and no fields, so every call rebuilds its DBKeyManager and
	/// XmlDocument from the file on disk and nothing carries over between calls.
	/// </summary>
	[Serializable]
	public class TwoFactorFunctions
	{
		/// <summary>
		/// Check if OTP is null or empty
		///	Check for OTP from file 
		///	Decrypt with KSecure 
		///	parse data and find secret key 
		///	use the key to validate OTP
		/// </summary>
		/// <returns></returns>
		public static bool fnValidDateOTP(string strKeysIndividualFolder, string strOTP, string strLoginID, out string strError)
		{			
			// Return value; outcomes are: no file gives true, empty OTP gives false, failed
			// decrypt gives false, no entries gives true, no entry for this login gives true, a
			// matching secret gives true, otherwise false with "Invalid OTP".
			bool bolStatus = false;
			strError = "";
			try
			{
				Google.Authenticator.TwoFactorAuthenticator tfa = new Google.Authenticator.TwoFactorAuthenticator();
				// The record path is folder plus login ID plus "_2fa.txt", so folder "keys" and
				// login "ann" give "keys\ann_2fa.txt" on Windows; every method in this class
				// builds it the same way.
				string TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");

				KHelper.fnCaptureInfoToLogs("TwoFAFilePath: " + TwoFAFilePath);
				bool OTP_not_null = false;
				bool UserFileExists = false;
				bool bLoginIDFound = false;
				// Both null and "" count as no OTP; a whitespace-only OTP counts as present and
				// goes on to PIN validation.
				if (!string.IsNullOrEmpty(strOTP))
				{
					OTP_not_null = true;
				}
				DBKeyManager manager = new DBKeyManager();
				if (manager.FileExists(TwoFAFilePath))
				{
					UserFileExists = true;
				}
				// With no record file the method returns true at once, without looking at strOTP.
				if (UserFileExists)
				{
					if (OTP_not_null)
					{
						string strAllText = manager.ReadAllText(TwoFAFilePath);
						string strPlain = string.Empty;
						// Decrypt fills strPlain through the ref argument and reports success; on
						// false nothing is parsed and the error branch below runs.
						bool isDecrypted = KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
						
						if (isDecrypted)
						{
							XmlDocument oXmlDoc = new XmlDocument();
							// The test is on the encrypted file text; when that is empty LoadXml
							// is skipped, the document stays empty and the no-entries branch
							// returns true.
							if (!string.IsNullOrEmpty(strAllText))
							{
								oXmlDoc.LoadXml(strPlain);
							}
							// Each deviceinfo element is one paired device, and a login's file can
							// hold several of them.
							XmlNodeList oNLResult = oXmlDoc.SelectNodes("/twofactorauthentication/deviceinfo");
							if (oNLResult.Count > 0)
							{
								for (int i = 0; i < oNLResult.Count; i++)
								{
									XmlNode oNSearch = oNLResult.Item(i);
									// Entries lacking either a secret or a lid element are skipped
									// without affecting the result.
									if (null != oNSearch.SelectSingleNode("secret") && null != oNSearch.SelectSingleNode("lid"))
									{
										string strSecret = oNSearch.SelectSingleNode("secret").InnerText;
										string lid = oNSearch.SelectSingleNode("lid").InnerText;
										// Compare with ignoreCase true, so a stored lid "Ann"
										// matches login "ann".
										if (string.Compare(lid, strLoginID, true) == 0)
										{
											bLoginIDFound = true;
											// ValidateTwoFactorPIN checks strOTP against the PIN
											// derived from this entry's secret; the first success
											// stops the loop, so with two devices for one login a
											// PIN from either device is accepted.
											if (tfa.ValidateTwoFactorPIN(strSecret, strOTP))
											{
												bolStatus = true;
												break;
											}
										}
									}
								}
								// When no entry carries this login ID the result is set true.
								if (!bLoginIDFound)
								{
									bolStatus = true;
								}
								// Reached as false only when at least one entry for the login
								// exists and none of their secrets accepted the PIN.
								if (!bolStatus)
								{
									strError = "Invalid OTP";
								}
							}
							else
							{
								// The file parsed but has no deviceinfo entries, so the result is
								// true.
								bolStatus = true;
							}
						}
						else
						{
							strError = "Please contact support, OTP checking failed";
							// Logs with a null exception and the file path as the message, while
							// the caller only receives the generic support text.
							KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null, "OTP file decryption failed for:" + TwoFAFilePath);
						}
					}
					else
					{
						// A record file exists but no OTP was supplied, so the result stays false.
						strError = "OTP Not Valid";
					}
				}
				else
				{
					bolStatus = true;
				}
			}
			catch (Exception e)
			{
				// Logs and rethrows, so XML parse and file errors reach the caller as exceptions
				// rather than as a false result.
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				throw;
			}
			return bolStatus;
		}
		/// <summary>
		/// Check if a login ID has an entry in file.
		/// </summary>
		/// <param name="strLoginID"></param>
		/// <returns></returns>
		public static List<string> fnCheckIfTheLoginIDHas2FAEnabled(string strKeysIndividualFolder,string strLoginID)
		{
			// Always returns three strings in this order: whether any entry has this lid, whether
			// an SMS entry was seen (both via bool.ToString, so "True" or "False"), and that SMS
			// entry's devicename or "".
			List<string> status = new List<string>();
			bool bLoginIDFound = false;
			bool OTPAvailable = false;
			string deviceName = String.Empty;
			try
			{
				string TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
				DBKeyManager manager = new DBKeyManager();
				// A missing file or a failed decrypt leaves the defaults, giving "False", "False",
				// "".
				if (manager.FileExists(TwoFAFilePath))
				{
					string strAllText = manager.ReadAllText(TwoFAFilePath);
					string strPlain = string.Empty;
					bool decryptstatus = KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
					if (decryptstatus)
					{
						XmlDocument oXmlDoc = new XmlDocument();

						oXmlDoc.LoadXml(strPlain);
						XmlNodeList oNLResult = oXmlDoc.SelectNodes("/twofactorauthentication/deviceinfo");
						if (oNLResult.Count > 0)
						{
							// The loop never breaks, so with several SMS entries for the login the
							// last one's devicename is returned; one APP plus one SMS entry gives
							// "True", "True" and the SMS devicename.
							for (int i = 0; i < oNLResult.Count; i++)
							{
								XmlNode oNSearch = oNLResult.Item(i);
								if (null != oNSearch.SelectSingleNode("lid"))
								{
									string lid = oNSearch.SelectSingleNode("lid").InnerText;
									if (string.Compare(lid, strLoginID, true) == 0)
									{
										if (null != oNSearch.SelectSingleNode("twofatype"))
										{
											// Equals is an exact, case-sensitive match, so a
											// stored "sms" does not count as SMS here.
											if (oNSearch.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
											{
												OTPAvailable = true;
												// For SMS entries the devicename holds the number
												// that fnSendOTPforAuthenticationWhileLogin texts
												// the login PIN to.
												deviceName = oNSearch.SelectSingleNode("devicename").InnerText;
											}
										}
										// Set for any entry with a matching lid, whatever its
										// twofatype and even when twofatype is absent.
										bLoginIDFound = true;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// The exception is logged and swallowed; the list is still built from whatever
				// flags were set before it was thrown.
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
			}
			status.Add(bLoginIDFound.ToString());
			status.Add(OTPAvailable.ToString());
			status.Add(deviceName);
			return status;
		}
		/// <summary>
		/// Check if the device sent is already paired with the software. If found then give true. Else give false.
		/// </summary>
		/// <param name="strKeysIndividualFolder"></param>
		/// <param name="strLoginID"></param>
		/// <param name="devidp"></param>
		/// <param name="strErrorMessage"></param>
		/// <returns></returns>
		public static bool fnCheckIfTheDeviceIsPaired(string strKeysIndividualFolder, string strLoginID, string devidp, out string strErrorMessage)
		{
			strErrorMessage = string.Empty;
			// Stays false when the file is missing, decryption fails or no APP entry matches.
			bool status = false;
			try
			{
				string TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
				DBKeyManager manager = new DBKeyManager();
				if (manager.FileExists(TwoFAFilePath))
				{
					string strAllText = manager.ReadAllText(TwoFAFilePath);
					string strPlain = string.Empty;
					bool decryptstatus = KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
					if (decryptstatus)
					{
						XmlDocument oXmlDoc = new XmlDocument();

						oXmlDoc.LoadXml(strPlain);
						XmlNodeList oNLResult = oXmlDoc.SelectNodes("/twofactorauthentication/deviceinfo");
						if (oNLResult.Count > 0)
						{
							for (int i = 0; i < oNLResult.Count; i++)
							{
								XmlNode oNSearch = oNLResult.Item(i);
								if (null != oNSearch.SelectSingleNode("lid"))
								{
									string lid = oNSearch.SelectSingleNode("lid").InnerText;
									if (string.Compare(lid, strLoginID, true) == 0)
									{
										if (null != oNSearch.SelectSingleNode("twofatype"))
										{
											// Only APP entries are considered, so an SMS entry
											// with the same deviceid never reports as paired.
											if (oNSearch.SelectSingleNode("twofatype").InnerText.Equals("APP"))
											{
												if (null != oNSearch.SelectSingleNode("deviceid"))
												{
													string deviceid = oNSearch.SelectSingleNode("deviceid").InnerText;
													// deviceid is compared exactly and case-sensitively,
													// unlike lid.
													if (deviceid.Equals(devidp))
													{
														status = true;
														break;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// On an exception the message goes back through strErrorMessage and the result is
				// false.
				strErrorMessage = e.Message;
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
			}
			return status;
		}
		/// <summary>
		/// Check if the mobile is already paired with the server.
		/// </summary>
		/// <param name="strKeysIndividualFolder"></param>
		/// <param name="strLoginID"></param>
		/// <param name="Phone"></param>
		/// <returns></returns>
		public static bool fnCheckIfTheMobileIsAlreadyPaired(string strKeysIndividualFolder, string strLoginID,string Phone)
		{
		
			// No error output here: a missing file, failed decrypt or exception all return false,
			// and exceptions are only logged.
			bool status = false;
			try
			{
				string TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
				DBKeyManager manager = new DBKeyManager();
				if (manager.FileExists(TwoFAFilePath))
				{
					string strAllText = manager.ReadAllText(TwoFAFilePath);
					string strPlain = string.Empty;
					bool decryptstatus = KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
					if (decryptstatus)
					{
						XmlDocument oXmlDoc = new XmlDocument();
						oXmlDoc.LoadXml(strPlain);
						XmlNodeList oNLResult = oXmlDoc.SelectNodes("/twofactorauthentication/deviceinfo");
						if (oNLResult.Count > 0)
						{
							for (int i = 0; i < oNLResult.Count; i++)
							{
								XmlNode oNSearch = oNLResult.Item(i);
								if (null != oNSearch.SelectSingleNode("lid"))
								{
									string lid = oNSearch.SelectSingleNode("lid").InnerText;
									if (string.Compare(lid, strLoginID, true) == 0)
									{
										if (null != oNSearch.SelectSingleNode("twofatype"))
										{
											// Only SMS entries are considered, matching the type
											// fnPairDevice is given for phone pairing.
											if (oNSearch.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
											{
												if (null != oNSearch.SelectSingleNode("devicename"))
												{
													string devicename = oNSearch.SelectSingleNode("devicename").InnerText;
													// Exact, case-sensitive comparison, so the phone
													// string must be formatted exactly as it was stored
													// in devicename.
													if (devicename.Equals(Phone))
													{
														status = true;
														break;
													}
												}
											}
										}
									}
								}
							}
						}
					}

				}
			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
			}
			return status;
		}
		/// <summary>
		/// Remove the device by providing loginid and the deviceid.
		/// </summary>
		/// <param name="loginid"></param>
		/// <param name="deviceid"></param>
		/// <param name="strError"></param>
		/// <returns></returns>
		public static bool fnRemoveDevicefor2FA(string strKeysIndividualFolder,string loginid, string deviceid, out string strError)
		{
			bool bResult = false;

			strError = "";
			try
			{

				DBKeyManager manager = new DBKeyManager();
				// The file name uses the trimmed login ID, so " ann " maps to "ann_2fa.txt".
				string TwoFAFilePath = Path.Combine(strKeysIndividualFolder, loginid.Trim() + "_2fa.txt");
				if (manager.FileExists(TwoFAFilePath))
				{
						string strAllText = manager.ReadAllText(TwoFAFilePath);
						string strPlain = string.Empty;
						KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
						XmlDocument oXmlDoc = new XmlDocument();
						
						XmlDocument oXmlDocResult = new XmlDocument();

						oXmlDocResult.LoadXml(strPlain);
						XmlNodeList oNLResult = oXmlDocResult.SelectNodes("/twofactorauthentication/deviceinfo");
						if (oNLResult.Count > 0)
						{
							for (int i = 0; i < oNLResult.Count; i++)
							{
								XmlNode oNSearch = oNLResult.Item(i);
								// The string indexer returns the first child element with that
								// name, or null when it is absent; entries without both are
								// skipped.
								if (null != oNSearch["deviceid"] && null != oNSearch["lid"])
								{
									string dId = oNSearch["deviceid"].InnerText;
									string lId = oNSearch["lid"].InnerText;
									// Both deviceid and lid are compared ordinally ignoring case.
									if (dId.Equals(deviceid, StringComparison.OrdinalIgnoreCase) && lId.Equals(loginid, StringComparison.OrdinalIgnoreCase))
									{
										// Both variables select the same root element; RemoveChild
										// detaches the matching entry from the live document.
										XmlNode oNCloneable = oXmlDocResult.SelectSingleNode("/twofactorauthentication");
										XmlNode oNUpdated = oXmlDocResult.SelectSingleNode("/twofactorauthentication");
										oNUpdated.RemoveChild(oNSearch);
										oXmlDocResult.ReplaceChild(oNUpdated, oNCloneable);
										// Only the first entry matching both IDs is removed.
										break;
									}
								}
							}
						}

						// The document is re-encrypted and written back whether or not an entry
						// matched, so a true result means the file was rewritten, not that a
						// device was found.
						string strUpdatedDoc = oXmlDocResult.OuterXml;
						string strEncryptedSecurityKey = KSecure.SymmIOS.Encrypt(strUpdatedDoc, KSecure.Constants.IOSEXCHANGE);
						manager.WriteAllText(TwoFAFilePath, strEncryptedSecurityKey);
						bResult = true;
				}
				else
				{
					// A login with no record file gets this message and false.
					strError = "This user is not registered for 2FA";
				}
			}
			catch (Exception e)
			{
				// Any exception, including an XML parse failure, gives false with a generic
				// message after logging.
				strError = "Unable to remove device";
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				return false;
			}
			return bResult;
		}
		/// <summary>
		/// This program creates a random key using the KHelper.fnRandomString function
		/// </summary>
		/// <returns></returns>
		public static string GenerateKey()
		{
			try
			{
				string strSecretKey = string.Empty;
				// Returns KHelper.fnRandomString called with 20 and true; the same string later
				// serves as the secret for GetCurrentPIN and ValidateTwoFactorPIN in the SMS
				// pairing flow.
				strSecretKey = KHelper.fnRandomString(20, true);

				return strSecretKey;
			}
			catch (Exception e)
			{
				// Logged under the source name "Manager"; a failure returns an empty string
				// instead of throwing.
				KHelper.fnCaptureExceptionToLogs("Manager", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				return string.Empty;
			}
		}
		/// <summary>
		/// Creates a Filepath and path back to the caller to encrypt and store after getting confirmation that the app has paired with the device.
		/// </summary>
		/// <param name="strKeysIndividualFolder"></param>
		/// <param name="strLoginID"></param>
		/// <param name="encryptedSecurityKey"></param>
		/// <param name="strError"></param>
		/// <returns></returns>
		public static bool fnGenerate2FAKey(string strKeysIndividualFolder, string strLoginID,string encryptedSecurityKey, out string TwoFAFilePath, out string strError)
		{
			TwoFAFilePath = "";
			strError = "";
			bool bolResult = false;
			try
			{
				KHelper.fnCaptureInfoToLogs("strKeysIndividualFolder: "+ strKeysIndividualFolder);
				// CreateDirectory also creates any missing parent folders.
				if (!Directory.Exists(strKeysIndividualFolder))
				{
					Directory.CreateDirectory(strKeysIndividualFolder);
				}
				// Uses the _2fatemp.txt suffix, which no method in this class reads, so the live
				// _2fa.txt record is left untouched.
				TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fatemp.txt");
				DBKeyManager manager = new DBKeyManager();
				// The value is written exactly as passed, with no SymmIOS call here, and
				// overwrites any earlier temp file for the login.
				manager.WriteAllText(TwoFAFilePath, encryptedSecurityKey);
				bolResult = true;
			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				// On failure TwoFAFilePath may already hold the path even though the result is
				// false.
				strError = "Unable to generate 2FA";
			}
			return bolResult;
		}

		/// <summary>
		///  check if file is available
		///  decrypt with IOSEXCHANGE
		///  add data
		///  encrypt and save the file back
		///  if file is not available write to file
		/// </summary>
		/// <param name="strKeysIndividualFolder"></param>
		/// <param name="strLoginID"></param>
		/// <param name="deviceId"></param>
		/// <param name="deviceName"></param>
		/// <param name="strQRdata"></param>
		/// <param name="strService"></param>
		/// <param name="strError"></param>
		/// <returns></returns>
		public static bool fnPairDevice(string strKeysIndividualFolder, string strLoginID,string deviceId,string deviceName,string strQRdata, string strService, out string strError, string TwoFAtype = "APP")
		{
			bool bolResult = false;
			strError = "";
			try
			{
				// Three outcomes follow: append an entry to an existing record, refuse a duplicate
				// device, or create a fresh record when no file exists.
				string TwoFAFilePath = Path.Combine(strKeysIndividualFolder, strLoginID + "_2fa.txt");
				KHelper.fnCaptureInfoToLogs("TwoFAFilePath: " + TwoFAFilePath);

				DBKeyManager manager = new DBKeyManager();
				if (manager.FileExists(TwoFAFilePath))
				{
					string strAllText = manager.ReadAllText(TwoFAFilePath);
					string strPlain = string.Empty;
					bool isDecrypted = KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
					// A record that will not decrypt is left untouched and the method returns
					// false.
					if (!isDecrypted)
					{
						strError = "Unable to pair device";
						KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null,"Unable to decrypt the 2FA file");
					}
					else
					{
						XmlDocument oXmlDoc = new XmlDocument();
						// As in fnValidDateOTP, the emptiness test is on the encrypted text; empty
						// text skips LoadXml and leads to the fresh-record branch further down.
						if (!string.IsNullOrEmpty(strAllText))
						{
							oXmlDoc.LoadXml(strPlain);
						}
						bool botdeviceExists = false;
						XmlNodeList oNLResult = oXmlDoc.SelectNodes("/twofactorauthentication/deviceinfo");
						if (oNLResult.Count > 0)
						{
							for (int i = 0; i < oNLResult.Count; i++)
							{
								XmlNode oNSearch = oNLResult.Item(i);
								if (null != oNSearch.SelectSingleNode("deviceid") && null != oNSearch.SelectSingleNode("lid"))
								{
									string deviceid = oNSearch.SelectSingleNode("deviceid").InnerText;
									string loginid = oNSearch.SelectSingleNode("lid").InnerText;
									// A duplicate needs the same lid, compared ignoring case, and
									// the same deviceid, compared exactly.
									if (string.Compare(loginid, strLoginID, true) == 0)
									{
										if (deviceid.Equals(deviceId))
										{
											botdeviceExists = true;
											break;
										}
									}
								}
							}
							// A duplicate is reported through strError and nothing is written, so
							// the result stays false.
							if (botdeviceExists)
							{
								strError = "Device Already Paired. If you have deleted the pairing from device, Please delete paring from the web also and pair it again.";
							}
							else
							{
								// The new entry's child order differs from the generator branch
								// below, which does not matter because every reader looks children
								// up by name.
								XmlNode newNode = oXmlDoc.CreateNode(XmlNodeType.Element, "deviceinfo", null);
								XmlNode newNode1 = oXmlDoc.CreateNode(XmlNodeType.Element, "secret", null);
								newNode1.InnerText = strQRdata;
								XmlNode newNode2 = oXmlDoc.CreateNode(XmlNodeType.Element, "deviceid", null);
								newNode2.InnerText = deviceId;
								XmlNode newNode3 = oXmlDoc.CreateNode(XmlNodeType.Element, "devicename", null);
								newNode3.InnerText = deviceName;
								XmlNode newNode4 = oXmlDoc.CreateNode(XmlNodeType.Element, "service", null);
								newNode4.InnerText = strService;
								XmlNode newNode5 = oXmlDoc.CreateNode(XmlNodeType.Element, "lid", null);
								newNode5.InnerText = strLoginID;
                                XmlNode newNode6 = oXmlDoc.CreateNode(XmlNodeType.Element, "twofatype", null);
                                newNode6.InnerText = TwoFAtype;
                                newNode.AppendChild(newNode6);
                                newNode.AppendChild(newNode5);
								newNode.AppendChild(newNode1);
								newNode.AppendChild(newNode2);
								newNode.AppendChild(newNode3);
								newNode.AppendChild(newNode4);

								// Both variables hold the same root element; the entry is appended
								// to it in place, and a file whose root has another name makes the
								// append throw, which is logged and rethrown.
								XmlNode oCloneable = oXmlDoc.SelectSingleNode("/twofactorauthentication");
								XmlNode oUpdated = oXmlDoc.SelectSingleNode("/twofactorauthentication");
								oUpdated.AppendChild(newNode);
								oXmlDoc.ReplaceChild(oUpdated, oCloneable);

								// The whole document is re-encrypted and replaces the file, so
								// existing entries are kept alongside the new one.
								string strUpdatedDoc = oXmlDoc.OuterXml;
								string strEncryptedSecurityKey = KSecure.SymmIOS.Encrypt(strUpdatedDoc, KSecure.Constants.IOSEXCHANGE);

								manager.WriteAllText(TwoFAFilePath, strEncryptedSecurityKey);
								bolResult = true;
							}
						}
						else
						{
							// No deviceinfo entries exist: empty file text gets a freshly built
							// document, otherwise the entry is appended to the existing root.
							if (string.IsNullOrEmpty(strAllText))
							{
								KParameterXmlGenerator paramXML = new KParameterXmlGenerator();
                                paramXML.fnAddParameter("twofatype", TwoFAtype,true);
                                paramXML.fnAddParameter("lid", strLoginID, true);
								paramXML.fnAddParameter("service", strService, true);
								paramXML.fnAddParameter("secret", strQRdata, true);
								paramXML.fnAddParameter("deviceid", deviceId, true);
								paramXML.fnAddParameter("devicename", deviceName, true);
								// The generator's parameters are wrapped in deviceinfo and
								// twofactorauthentication tags, giving the shape the readers query
								// with /twofactorauthentication/deviceinfo.
								string paramsXML = "<twofactorauthentication><deviceinfo>" + paramXML.fnGetXml("", false) + "</deviceinfo></twofactorauthentication>";

																string strEncryptedSecurityKey = KSecure.SymmIOS.Encrypt(paramsXML, KSecure.Constants.IOSEXCHANGE);
								manager.WriteAllText(TwoFAFilePath, strEncryptedSecurityKey);
								bolResult = true;
							}
							else
							{
								XmlNode newNode = oXmlDoc.CreateNode(XmlNodeType.Element, "deviceinfo", null);
								XmlNode newNode1 = oXmlDoc.CreateNode(XmlNodeType.Element, "secret", null);
								newNode1.InnerText = strQRdata;
								XmlNode newNode2 = oXmlDoc.CreateNode(XmlNodeType.Element, "deviceid", null);
								newNode2.InnerText = deviceId;
								XmlNode newNode3 = oXmlDoc.CreateNode(XmlNodeType.Element, "devicename", null);
								newNode3.InnerText = deviceName;
								XmlNode newNode4 = oXmlDoc.CreateNode(XmlNodeType.Element, "service", null);
								newNode4.InnerText = strService;
								XmlNode newNode5 = oXmlDoc.CreateNode(XmlNodeType.Element, "lid", null);
								newNode5.InnerText = strLoginID;
								XmlNode newNode6 = oXmlDoc.CreateNode(XmlNodeType.Element, "twofatype", null);
								newNode6.InnerText = TwoFAtype;
								newNode.AppendChild(newNode6);
								newNode.AppendChild(newNode5);
								newNode.AppendChild(newNode1);
								newNode.AppendChild(newNode2);
								newNode.AppendChild(newNode3);
								newNode.AppendChild(newNode4);

								XmlNode oCloneable = oXmlDoc.SelectSingleNode("/twofactorauthentication");
								XmlNode oUpdated = oXmlDoc.SelectSingleNode("/twofactorauthentication");
								oUpdated.AppendChild(newNode);
								oXmlDoc.ReplaceChild(oUpdated, oCloneable);
								string strUpdatedDoc = oXmlDoc.OuterXml;
								string strEncryptedSecurityKey = KSecure.SymmIOS.Encrypt(strUpdatedDoc, KSecure.Constants.IOSEXCHANGE);
								manager.WriteAllText(TwoFAFilePath, strEncryptedSecurityKey);
								bolResult = true;
							}
						}
					}
				}
				else
				{
					// No record file yet: the first entry is built the same way as the empty-text
					// branch above and written as a new file.
					KParameterXmlGenerator paramXML = new KParameterXmlGenerator();
					paramXML.fnAddParameter("twofatype", TwoFAtype, true);
					paramXML.fnAddParameter("lid", strLoginID, true);
					paramXML.fnAddParameter("service", strService, true);
					paramXML.fnAddParameter("secret", strQRdata, true);
					paramXML.fnAddParameter("deviceid", deviceId, true);
					paramXML.fnAddParameter("devicename", deviceName, true);
					string paramsXML = "<twofactorauthentication><deviceinfo>" + paramXML.fnGetXml("", false) + "</deviceinfo></twofactorauthentication>";

										string strEncryptedSecurityKey = KSecure.SymmIOS.Encrypt(paramsXML, KSecure.Constants.IOSEXCHANGE);
					
					manager.WriteAllText(TwoFAFilePath, strEncryptedSecurityKey);
					bolResult = true;					
				}
			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				// Unlike the lookup methods, failures here reach the caller as exceptions after
				// logging.
				throw;
			}
			return bolResult;
		}
		/// <summary>
		/// Get all the Device Names and Ids that are paired for 2FA authentication using QR code.
		/// </summary>
		/// <param name="strIndividualFolderPath"></param>
		/// <param name="strLoginID"></param>
		/// <param name="strError"></param>
		/// <returns></returns>
		public static List<deviceinfo> fnGetDevicesRegisteredForTwoFA(string strIndividualFolderPath,string strLoginID, out string strError)
		{

			// Empty when the file is missing or has no entries for this login.
			List<deviceinfo> devices = new List<deviceinfo>();

			strError = string.Empty;
			try
			{
				string TwoFAFilePath = Path.Combine(strIndividualFolderPath, strLoginID + "_2fa.txt");
				DBKeyManager manager = new DBKeyManager();
				if (manager.FileExists(TwoFAFilePath))
				{
					string strAllText = manager.ReadAllText(TwoFAFilePath);
					string strPlain = string.Empty;
					KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
					XmlDocument oXmlDoc = new XmlDocument();


					oXmlDoc.LoadXml(strPlain);
					XmlNodeList oNLResult = oXmlDoc.SelectNodes("/twofactorauthentication/deviceinfo");
					if (oNLResult.Count > 0)
					{
						for (int i = 0; i < oNLResult.Count; i++)
						{
							XmlNode oNSearch = oNLResult.Item(i);
							if (null != oNSearch.SelectSingleNode("lid"))
							{
								string lid = oNSearch.SelectSingleNode("lid").InnerText;
								// Every entry for this login becomes one deviceinfo, in file
								// order.
								if (string.Compare(lid, strLoginID, true) == 0)
								{
									deviceinfo device = new deviceinfo();
									// An entry for this login without a devicename or deviceid
									// element makes InnerText throw, and the exception is logged
									// and rethrown.
									string devicename = oNSearch["devicename"].InnerText;
									string devideid = oNSearch["deviceid"].InnerText;
                                    // A missing twofatype is reported as "APP", the same default
                                    // fnPairDevice uses.
                                    if (oNSearch["twofatype"] !=null)
                                    {
                                        string twofatype = oNSearch["twofatype"].InnerText;
                                        device.twofatype = twofatype;
                                    }
                                    else
                                    {
                                        device.twofatype = "APP";
                                    }
									device.deviceId = devideid;
									device.deviceName = devicename;
									devices.Add(device);
								}
							}
						}
					}


					
				}
			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				throw;
			}

			return devices;
		}
		/// <summary>
		/// send the OTP to mobile by generating an OTP.
		/// Save the details in temp file, once it is matched then insert that entry into original file.
		/// </summary>
		/// <param name="strKeysIndividualFolder"></param>
		/// <param name="loginid"></param>
		/// <param name="phone"></param>
		/// <param name="strError"></param>
		/// <returns></returns>
		public static bool fnSendOTPfor2FAPairing(string strKeysIndividualFolder,string loginid, string phone, out string strError)
		{
			bool bResult = false;
			strError = string.Empty;
			try
			{
				// A new secret is made on every call, and writing it replaces any earlier
				// _2faMob.txt, so only the most recently sent PIN's secret can be validated.
				string secret = GenerateKey();
				string filepath = Path.Combine(strKeysIndividualFolder, loginid + "_2faMob.txt");
				KParameterXmlGenerator paramXML = new KParameterXmlGenerator();
				paramXML.fnAddParameter("lid", loginid,true);
				paramXML.fnAddParameter("phone", phone, true);
				paramXML.fnAddParameter("secret", secret, true);
				// The root name twofactorauthenticationsms is what fnValidateOTPfor2FAPairing
				// queries for the secret.
				string paramsXML = "<twofactorauthenticationsms>" + paramXML.fnGetXml("", false) + "</twofactorauthenticationsms>";

				DBKeyManager manager = new DBKeyManager();
								string strEncryptedSecurityKey = KSecure.SymmIOS.Encrypt(paramsXML, KSecure.Constants.IOSEXCHANGE);
				// The file is written before the SMS is sent, so it remains even if sending fails.
				manager.WriteAllText(filepath, strEncryptedSecurityKey);


				Google.Authenticator.TwoFactorAuthenticator tfa = new Google.Authenticator.TwoFactorAuthenticator();
				// GetCurrentPIN derives the PIN for the current time from the secret; validation
				// later recomputes it from the same stored secret.
				string PIN = tfa.GetCurrentPIN(secret);
				string msbody = "OTP for device pairing is " + PIN + ". This OTP is valid for 5 minutes. OTP is confidential. Please do not share it with anyone.";
				KHelper.fnCaptureInfoToLogs("Sending pairing OTP message to " + phone);
				// The result is whatever the SMS sender returns; strError is never set by this
				// method.
				bResult = SendSMS.sendSMS_for2FA(phone, msbody);
			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				throw;
			}
			return bResult;
		}

		public static bool fnSendOTPforAuthenticationWhileLogin(string strKeysIndividualFolder, string loginid, out string strError)
		{
			bool bResult = false;
			strError = string.Empty;
			try
			{
				// Reads the live _2fa.txt record, where SMS entries were stored by fnPairDevice.
				string TwoFAFilePath = Path.Combine(strKeysIndividualFolder, loginid + "_2fa.txt");
				DBKeyManager manager = new DBKeyManager();
				if (manager.FileExists(TwoFAFilePath))
				{
					string strAllText = manager.ReadAllText(TwoFAFilePath);
					string strPlain = string.Empty;
					KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
					XmlDocument oXmlDoc = new XmlDocument();


					oXmlDoc.LoadXml(strPlain);
					XmlNodeList oNLResult = oXmlDoc.SelectNodes("/twofactorauthentication/deviceinfo");
					if (oNLResult.Count > 0)
					{
						// The loop does not stop after a send, so every entry with a lid element
						// and twofatype SMS gets its own message, and the result reflects only the
						// last send.
						for (int i = 0; i < oNLResult.Count; i++)
						{
							XmlNode oNSearch = oNLResult.Item(i);
							if (null != oNSearch.SelectSingleNode("lid"))
							{
									if (null != oNSearch.SelectSingleNode("twofatype"))
									{
										if (oNSearch.SelectSingleNode("twofatype").InnerText.Equals("SMS"))
										{
											// The entry's secret produces the PIN and its
											// devicename is used as the phone number.
											string strSecret = oNSearch.SelectSingleNode("secret").InnerText;
											string strPhone = oNSearch.SelectSingleNode("devicename").InnerText;
											Google.Authenticator.TwoFactorAuthenticator tfa = new Google.Authenticator.TwoFactorAuthenticator();
											string PIN = tfa.GetCurrentPIN(strSecret);
											string msbody = "OTP for Quatefen Manager Login is " + PIN + ". This OTP is valid for 5 minutes. OTP is confidential. Please do not share it with anyone.";
											// With no SMS entry, or no file, no message is sent
											// and the result stays false.
											bResult = SendSMS.sendSMS_for2FA(strPhone, msbody);
										}
									}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				// Exceptions, including a missing secret or devicename element, are logged and
				// rethrown.
				throw;
			}
			return bResult;
		}

		/// <summary>
		///  get the secret key from file saved back by temporary files. open the file and check The OTP
		///  if OTP is incorrect the return error .
		///  data to return to be the secret key.
		/// </summary>
		/// <param name="strKeysIndividualFolder"></param>
		/// <param name="loginid"></param>
		/// <param name="OTP"></param>
		/// <param name="strError"></param>
		/// <param name="secret"></param>
		/// <returns></returns>
		public static bool fnValidateOTPfor2FAPairing(string strKeysIndividualFolder, string loginid, string OTP, out string strError, out string secret)
		{
			bool bResult = false;
			strError = string.Empty;
			secret = string.Empty;
			try
			{
				string secretpin = GenerateKey();
				string filepath = Path.Combine(strKeysIndividualFolder, loginid + "_2faMob.txt");
				DBKeyManager manager = new DBKeyManager();

				// Reads the pending pairing file written by fnSendOTPfor2FAPairing for this login.
				string strAllText = manager.ReadAllText(filepath);
				string strPlain = string.Empty;
				bool decryptstatus = KSecure.SymmIOS.Decrypt(strAllText, KSecure.Constants.IOSEXCHANGE, ref strPlain);
				// A file that will not decrypt is reported to the user the same way as a wrong
				// PIN.
				if (decryptstatus)
				{
					XmlDocument oXmlDoc = new XmlDocument();


					oXmlDoc.LoadXml(strPlain);
					if (null!=oXmlDoc.SelectNodes("/twofactorauthenticationsms/secret"))
					{
						// Reads the secret stored by the latest fnSendOTPfor2FAPairing call for
						// this login.
						string secret1 = oXmlDoc.SelectSingleNode("/twofactorauthenticationsms/secret").InnerText;

						Google.Authenticator.TwoFactorAuthenticator tfa = new Google.Authenticator.TwoFactorAuthenticator();
						// On success the secret is handed back through the out parameter; the
						// _2faMob.txt file is not deleted here and stays until the next send
						// overwrites it.
						if (tfa.ValidateTwoFactorPIN(secret1, OTP))
						{
							bResult = true;
							secret = secret1;
						}
						else
						{
							strError = "Invalid OTP";
						}
						
					}
					else
					{
						strError = "Invalid OTP";
					}

				}
				else
				{
					strError = "Invalid OTP";
				}


			}
			catch (Exception e)
			{
				KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
				// Logs and rethrows, so file and XML errors reach the caller instead of a false
				// result.
				throw;
			}
			return bResult;
		}

	}



	/// <summary>
	/// Plain result type built by fnGetDevicesRegisteredForTwoFA, one per stored entry for the
	/// login.
	/// </summary>
	[Serializable]
	public class deviceinfo
	{
		/// <summary>
		/// Copied from the entry's devicename; for SMS entries this is the phone number used for
		/// login PINs.
		/// </summary>
		public string deviceName
		{
			get;
			set;
		}
		/// <summary>
		/// Copied from the entry's deviceid, the value fnRemoveDevicefor2FA and
		/// fnCheckIfTheDeviceIsPaired match on.
		/// </summary>
		public string deviceId
		{
			get;
			set;
		}

        /// <summary>
        /// The stored twofatype text, such as "APP" or "SMS", or "APP" when the entry has none.
        /// </summary>
        public string twofatype { get; set; }
	}

}
