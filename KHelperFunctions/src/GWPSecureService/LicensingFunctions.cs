/*
 * Builds licensing and feature configurations from the MySQL licensing tables, and answers two
 * collaboration-list requests with encrypted XML. The builders share one pattern: load the
 * licensed products, load each product's features with their default enabled values, then switch
 * features off from disabled-code lists written as 'productId|code' and split on commas,
 * semicolons and spaces. fnGetLicensingConfiguration picks a builder from the key's type, license
 * rows, creation date and invited mode, and returns sanitised JSON as UTF-8 base64.
 * fnGetCompanyDetails and fnGetCompanyDetailsForDomain turn a corporate's features L1, L11, L16
 * and L17 into the flags of a collaboration <group>. There are no fields; most methods run on an
 * open connection from the caller, which must have no reader open, while the two list endpoints
 * and fnGetUserType open and close their own.
 */
namespace GWPSecureService
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using KHelperFunctions;
    using MySql.Data.MySqlClient;
    using System.Xml;
    using System.Web.Script.Serialization;
    using System.Reflection;
    using KSecure;
    using Newtonsoft.Json.Linq;

    public class LicensingFunctions
    {

        #region Internal Methods

        /// <summary>
        /// Looks up a product by its exact description in the product table; when several rows
        /// share a description, the caller gets the product_id of the first row the server returns.
        /// </summary>
        public static Int64 fnGetProductID(string strProduct, MySqlConnection connection)
        {
            // Starts at -1 so that a description with no product row comes back as -1 instead of
            // throwing; fnProcessCodes then builds its entry as "-1|code".
            Int64 nProductID = -1;

            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = "";

            // The try/catch only rethrows. The real work is in the finally block, which closes the
            // reader if ExecuteReader or the conversion throws while it is open. Setting the
            // reference to null after the normal close keeps the finally from closing it a second
            // time.
            try
            {
                strSQL = "SELECT product_id FROM product WHERE description=@description";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@description", strProduct);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // The column goes through ToString before Convert.ToInt64, so any numeric
                    // column type is accepted, because only its text form is parsed.
                    nProductID = Convert.ToInt64(getDataReader["product_id"].ToString());
                }

                // The reader is closed on the success path so the caller can run its next command
                // on the same connection; MySql Connector allows only one open reader per
                // connection.
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }


            }

            // The return comes after the finally and runs only when no exception escaped; on error
            // the caller gets the rethrown exception, not -1.
            return nProductID;
        }

        /// <summary>
        /// Reports whether the key's r_domain_keys row has allow_personal_configuration set; a key
        /// with no row gives false. fnGetLicensingConfiguration uses the answer to choose between
        /// the per-user configuration in user_configuration and the merged per-group configuration.
        /// </summary>
        public static bool fnIsUserAllowedOwnConfiguration(Int64 nKeysID, MySqlConnection connection)
        {
            bool bUserAllowedConfiguration = false;
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = "";

            try
            {
                // SELECT * reads the whole row, but only allow_personal_configuration is used.
                // With several rows for one key, the first row returned decides.
                strSQL = "SELECT * FROM r_domain_keys WHERE keys_id=@keys_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@keys_id", nKeysID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // The string form must read "True" or "False" in any case. Any other text
                    // makes Convert.ToBoolean throw a FormatException, which reaches the caller
                    // through the rethrowing catch.
                    bUserAllowedConfiguration = Convert.ToBoolean(getDataReader["allow_personal_configuration"].ToString());
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }


            }

            return bUserAllowedConfiguration;
        }

        /// <summary>
        /// Finds the corp_license row linked to the key through license_keys and returns its
        /// product_id. Both branches of the managed-user path in fnGetLicensingConfiguration use
        /// this id to decide which product's features the user receives.
        /// </summary>
        public static Int64 fnGetProductIDAllocatedInLicenseForTheUser(Int64 nKeysID, MySqlConnection connection)
        {
            // 1 is also the result when the key has no linked license row, so callers always get a
            // product id and never -1.
            Int64 nProductID = 1;  // Default product QuateFen Enterprise
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = "";

            try
            {
                // Only the first joined row is read, so a key linked to several licenses gets the
                // product of whichever row the server returns first.
                strSQL = "SELECT corp_license.* FROM license_keys, corp_license WHERE license_keys.license_id=corp_license.license_id AND license_keys.keys_id=@keys_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@keys_id", nKeysID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    if (getDataReader["product_id"] != null)
                    {
                        nProductID = Convert.ToInt64(getDataReader["product_id"].ToString());
                        // Example: a license row with product_id 0 maps to 1, the same result as
                        // having no license row at all, so callers never receive 0.
                        if (nProductID == 0)
                        {
                            nProductID = 1;
                        }
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }


            }

            return nProductID;
        }

        /// <summary>
        /// Validates a base64-encoded JSON feature configuration. It returns false when any
        /// recognised section fails its check and leaves a display message in strError. Only the
        /// sections G/GF1, Pwd_Complexity, L5, L6, L1 and L14 are checked, and only when they are
        /// present; any other key passes untouched.
        /// </summary>
        public static bool fnValidateFeaturesData(string strFeatureExtendedConfData, out string strError)
        {
            bool bAllValid = true;
            // strError starts empty, so a fully valid document returns true with an empty message.
            // Some checks below assign strError and others append to it, so after several failures
            // it holds the last assigned message followed by any appended ones. bAllValid is the
            // value to rely on.
            strError = "";

            try
            {
                // Decoding and parsing run inside the outer try. Malformed base64 or JSON
                // therefore lands in the final catch, which returns false with the generic service
                // message.
                string strDecodedFeatureExtendedConfData = KHelperFunctions.KHelper.fnConvertFromBase64(strFeatureExtendedConfData);

                JObject oCleanData = JObject.Parse(strDecodedFeatureExtendedConfData);

                if (oCleanData != null)
                {
                    // Global timeout
                    if (oCleanData["G"] != null)
                    {
                        // Example: a GF1 of "1440" passes. "-5" and "600000" fail the range check.
                        // "abc" makes Convert.ToInt32 throw, and the inner catch sets the same
                        // timeout message.
                        if (oCleanData["G"]["GF1"] != null)
                        {
                            try
                            {
                                string strGlobalTimeout = oCleanData["G"]["GF1"].ToString();
                                int nGlobalTimeout = Convert.ToInt32(strGlobalTimeout);
                                // Both bounds are inclusive, so 0 and 525600 are accepted.
                                if (nGlobalTimeout < 0 || nGlobalTimeout > 525600)
                                {
                                    strError = "Please provide a valid timeout<br/>";
                                    bAllValid = false;
                                }
                            }
                            catch (Exception)
                            {
                                strError = "Please provide a valid timeout<br/>";
                                bAllValid = false;
                            }
                        }
                    }

                    // Password Complexity
                    if (oCleanData["Pwd_Complexity"] != null)
                    {
                        // Each password field has its own try, so one bad field does not stop the
                        // others from being checked. If a field is absent, the indexer returns
                        // null and calling ToString on it throws, which lands in that field's
                        // catch with its 'Please provide a valid ...' message.
                        try
                        {
                            string strPolicyMinLength = oCleanData["Pwd_Complexity"]["password_policy_minimum_length"].ToString().Trim();
                            int nPolicyMinLength = 0;
                            // An empty or whitespace-only value counts as 0. For the minimum
                            // length that is a failure, because 0 is below the 10..20 range. For
                            // the upper-case, lower-case, non-alphanumeric and numeric counts, 0
                            // lies inside 0..20 and passes.
                            if (string.IsNullOrEmpty(strPolicyMinLength))
                            {
                                nPolicyMinLength = 0;
                            }
                            else
                            {
                                // Convert.ToInt32 accepts surrounding whitespace and a leading
                                // sign but rejects decimals such as "10.5", which end in the catch
                                // below.
                                nPolicyMinLength = Convert.ToInt32(strPolicyMinLength);
                            }
                            // Example: "12" passes, while "8" and "25" both fail with the 'between
                            // 10 and 20' message.
                            if (nPolicyMinLength < 10 || nPolicyMinLength > 20)
                            {
                                strError = "'Minimum length' must be between 10 and 20.<br/>";
                                bAllValid = false;
                            }
                        }
                        catch (Exception)
                        {
                            // This catch assigns instead of appending, so a bad minimum length
                            // replaces any timeout message set above.
                            strError = "Please provide a valid minimum length<br/>";
                            bAllValid = false;
                        }


                        try
                        {
                            string strPolicyUpperCaseLength = oCleanData["Pwd_Complexity"]["password_policy_upper_case_length"].ToString().Trim();
                            int nPolicyUpperCaseLength = 0;
                            if (string.IsNullOrEmpty(strPolicyUpperCaseLength))
                            {
                                nPolicyUpperCaseLength = 0;
                            }
                            else
                            {
                                nPolicyUpperCaseLength = Convert.ToInt32(strPolicyUpperCaseLength);
                            }
                            // From here on the range checks append with +=, so this message is
                            // added to any earlier minimum-length message instead of replacing it.
                            // The catch blocks still assign, so they drop earlier text.
                            if (nPolicyUpperCaseLength < 0 || nPolicyUpperCaseLength > 20)
                            {
                                strError += "'Upper Case length' must be between 0 and 20.<br/>";
                                bAllValid = false;
                            }
                        }
                        catch (Exception)
                        {
                            strError = "Please provide a valid upper case length<br/>";
                            bAllValid = false;
                        }

                        try
                        {
                            string strPolicyLowerCaseLength = oCleanData["Pwd_Complexity"]["password_policy_lower_case_length"].ToString().Trim();
                            int nPolicyLowerCaseLength = 0;
                            if (string.IsNullOrEmpty(strPolicyLowerCaseLength))
                            {
                                nPolicyLowerCaseLength = 0;
                            }
                            else
                            {
                                nPolicyLowerCaseLength = Convert.ToInt32(strPolicyLowerCaseLength);
                            }
                            if (nPolicyLowerCaseLength < 0 || nPolicyLowerCaseLength > 20)
                            {
                                strError += "'Lower Case length' must be between 0 and 20.<br/>";
                                bAllValid = false;
                            }
                        }
                        catch (Exception)
                        {
                            strError = "Please provide a valid lower case length<br/>";
                            bAllValid = false;
                        }

                        try
                        {
                            string strPolicyNonAlphaNumericLength = oCleanData["Pwd_Complexity"]["password_policy_non_alpha_numeric_length"].ToString().Trim();
                            int nPolicyNonAlphaNumericLength = 0;
                            if (string.IsNullOrEmpty(strPolicyNonAlphaNumericLength))
                            {
                                nPolicyNonAlphaNumericLength = 0;
                            }
                            else
                            {
                                nPolicyNonAlphaNumericLength = Convert.ToInt32(strPolicyNonAlphaNumericLength);
                            }
                            if (nPolicyNonAlphaNumericLength < 0 || nPolicyNonAlphaNumericLength > 20)
                            {
                                strError += "'Non alpha numeric length' must be between 0 and 20.<br/>";
                                bAllValid = false;
                            }
                        }
                        catch (Exception)
                        {
                            strError = "Please provide a valid Non alpha numeric length<br/>";
                            bAllValid = false;
                        }

                        try
                        {
                            string strPolicyNumericLength = oCleanData["Pwd_Complexity"]["password_policy_numeric_length"].ToString().Trim();
                            int nPolicyNumericLength = 0;
                            if (string.IsNullOrEmpty(strPolicyNumericLength))
                            {
                                nPolicyNumericLength = 0;
                            }
                            else
                            {
                                nPolicyNumericLength = Convert.ToInt32(strPolicyNumericLength);
                            }
                            if (nPolicyNumericLength < 0 || nPolicyNumericLength > 20)
                            {
                                strError += "'Numeric length' must be between 0 and 20.<br/>";
                                bAllValid = false;
                            }
                        }
                        catch (Exception)
                        {
                            strError = "Please provide a valid numeric length<br/>";
                            bAllValid = false;
                        }

                        try
                        {
                            // Expiry is read from the same Pwd_Complexity section as the length
                            // fields, under the password_expiry_days key.
                            string strPolicyExpiryDays = oCleanData["Pwd_Complexity"]["password_expiry_days"].ToString().Trim();
                            int nPolicyExpiryDays = 0;
                            if (string.IsNullOrEmpty(strPolicyExpiryDays))
                            {
                                nPolicyExpiryDays = 0;
                            }
                            else
                            {
                                nPolicyExpiryDays = Convert.ToInt32(strPolicyExpiryDays);
                            }
                            // Expiry accepts 0..365, so an empty field (read as 0) passes. This
                            // message is assigned, not appended, so it replaces any password-count
                            // messages collected above.
                            if (nPolicyExpiryDays < 0 || nPolicyExpiryDays > 365)
                            {
                                strError = "'Password expiry' must be between 0 and 365.<br/>";
                                bAllValid = false;
                            }
                        }
                        catch (Exception)
                        {
                            strError = "Please provide a valid password expiry days<br/>";
                            bAllValid = false;
                        }
                    }

                    // Subject Prefix
                    if (oCleanData["L5"] != null)
                    {
                        // L5 passes when L5F1 exists and its string form is not empty; nothing
                        // else about its content is checked.
                        if (oCleanData["L5"]["L5F1"] != null && !string.IsNullOrEmpty(oCleanData["L5"]["L5F1"].ToString()))
                        {
                            // Seems fine
                        }
                        else
                        {
                            strError = "Please provide a valid value for subject prefix for digitally signed emails.";
                            bAllValid = false;
                        }
                    }

                    // Secondary Prompt Message
                    if (oCleanData["L6"] != null)
                    {
                        // L6 follows the same present-and-non-empty rule as L5 for L6F1, with its
                        // own message.
                        if (oCleanData["L6"]["L6F1"] != null && !string.IsNullOrEmpty(oCleanData["L6"]["L6F1"].ToString()))
                        {
                            // Seems fine
                        }
                        else
                        {
                            strError = "Please provide a valid value for Message for the secondary password prompt.";
                            bAllValid = false;
                        }
                    }

                    // Recipient count prompt message
                    if (oCleanData["L1"] != null)
                    {
                        // L1F7 must be present, non-empty base64 text that decodes to an integer
                        // string. A decode or parse failure leaves the -1 sentinel in place, and
                        // the empty catch hides which of the two failed.
                        if (oCleanData["L1"]["L1F7"] != null && !string.IsNullOrEmpty(oCleanData["L1"]["L1F7"].ToString()))
                        {
                            int nValue = -1;
                            try
                            {
                                string strValue = oCleanData["L1"]["L1F7"].ToString();
                                strValue = KHelperFunctions.KHelper.fnConvertFromBase64(strValue);
                                nValue = Convert.ToInt32(strValue);
                            }
                            catch (Exception)
                            {
                            }

                            // Example: L1F7 holding the base64 of "5" gives 5 and passes. The
                            // base64 of "abc" fails, and so does the base64 of "-1", because -1 is
                            // the sentinel and cannot be told apart from a failed parse.
                            if (nValue == -1)
                            {
                                strError = "Please provide a valid value for message for the threshold recipient count.";
                                bAllValid = false;
                            }
                        }
                        else
                        {
                            strError = "Please provide a valid value for message for the threshold recipient count.";
                            bAllValid = false;
                        }
                    }

                    // GSG unique ref
                    if (oCleanData["L14"] != null)
                    {
                        // L14 uses the same present-and-non-empty rule on L14F1; like L5 and L6,
                        // its message is assigned and replaces earlier ones.
                        if (oCleanData["L14"]["L14F1"] != null && !string.IsNullOrEmpty(oCleanData["L14"]["L14F1"].ToString()))
                        {
                            // Seems fine
                        }
                        else
                        {
                            strError = "Please provide a valid value for GSG unique reference.";
                            bAllValid = false;
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-field tries replaces all collected messages with
                // this generic one. Examples are bad base64, invalid JSON, or a G section that is
                // not an object and so cannot be indexed by key.
                strError = "The service has encountered an error while processing request. Please try again.<br/>";
                bAllValid = false;
                // Only this catch writes to the log. Range failures and the per-field catches
                // leave no log entry.
                KHelperFunctions.KHelper.fnCaptureInfoToLogs(strError + ": " + ex.Message, false);
            }

            // True only when no check cleared bAllValid. Absent sections are never checked, so an
            // empty JSON object "{}" is valid.
            return bAllValid;
        }

        /// <summary>
        /// Reads the migrated_to_new_version_of_licensing flag from the corporate's user_master
        /// row; a missing row gives false. fnGetLicensingConfiguration builds a managed user's
        /// configuration only when this is true, so a false result there leaves the configuration
        /// string empty.
        /// </summary>
        public static bool fnHasCorporateMigratedToNewLicensingModel(Int64 nUserMasterID, MySqlConnection connection)
        {
            bool bHasMigrated = false;
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                strSQL = "SELECT migrated_to_new_version_of_licensing FROM user_master WHERE user_master_id=@user_master_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@user_master_id", nUserMasterID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // The flag is read as text, so the same "True"/"False" requirement applies as
                    // for allow_personal_configuration.
                    bHasMigrated = Convert.ToBoolean(getDataReader["migrated_to_new_version_of_licensing"].ToString());
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

            }

            return bHasMigrated;
        }

        /// <summary>
        /// Returns the corporate's feature_disabled_list split into separate entries. Each entry is
        /// expected in the form 'productId|code', which is how the feature builders parse it later.
        /// </summary>
        public static List<string> fnGetListOfNonAllowedLicenseCodes(Int64 nUserMasterID, MySqlConnection connection)
        {
            List<string> lstNonAllowedFeatures = new List<string>();
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                strSQL = "SELECT feature_disabled_list FROM user_master WHERE user_master_id=@user_master_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@user_master_id", nUserMasterID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // A NULL column arrives as DBNull, whose ToString is empty, so it is handled
                    // like an empty list. A missing row also leaves the list empty.
                    string feature_disabled_list = getDataReader["feature_disabled_list"].ToString();

                    if (!string.IsNullOrEmpty(feature_disabled_list))
                    {
                        // Commas, semicolons and spaces all act as separators, and empty pieces
                        // are dropped. Example: "5|L8, 5|L11;;" gives ["5|L8", "5|L11"].
                        string[] arrProductAndCode = feature_disabled_list.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        lstNonAllowedFeatures = new List<string>(arrProductAndCode);
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

            }

            // The list is a new instance on each call, so callers may change it freely.
            // fnProcessCodes, for example, edits the list it is given.
            return lstNonAllowedFeatures;
        }

        /// <summary>
        /// Builds one group's view of a corporate's licensed products. It loads every product with
        /// a status 0 corp_license row, then each product's non-corporate-level features minus
        /// codes the corporate has barred. It then switches features off in two rounds: first from
        /// the group's corporate_group_configurations row, then from the corporate's user_master
        /// list. It also inserts the group's configuration row when none exists, so a read can
        /// write to the database.
        /// </summary>
        public static ProductLicensingConfiguration fnGetProductAndFeatureListAllocatedToThisCorporateID(Int64 nCorporateMasterID, string strGroupName, MySqlConnection connection)
        {
            // feature_extended_conf_data starts as an empty string, not null, so callers always
            // get a string even when the group row holds NULL.
            ProductLicensingConfiguration oConfiguration = new ProductLicensingConfiguration();
            oConfiguration.feature_extended_conf_data = "";
            oConfiguration.lstProductDetails = new List<ProductAndFeatureDetails>();

            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                #region Fetch Product information

                // DISTINCT keeps a product once even when the corporate holds several license rows
                // for it; status=0 limits the join to rows with that status.
                strSQL = "SELECT DISTINCT product.product_id,description from corp_license,product WHERE corp_license.product_id=product.product_id and user_master_id=@user_master_id AND status=0";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@user_master_id", nCorporateMasterID);
                getDataReader = MyCommand.ExecuteReader();

                while (getDataReader.Read())
                {
                    ProductAndFeatureDetails oDetails = new ProductAndFeatureDetails();

                    oDetails.product_id = Convert.ToInt64(getDataReader["product_id"].ToString());
                    oDetails.description = getDataReader["description"].ToString();
                    oDetails.lstFeatures = new List<Features>();

                    oConfiguration.lstProductDetails.Add(oDetails);
                }

                // The reader must be closed before fnGetListOfNonAllowedLicenseCodes runs its own
                // command on the same connection.
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }


                #endregion

                List<string> lstNonAllowedFeatures = new List<string>();
                #region Fetch not allowed license codes

                // The barred list is read once, outside the product loop, and the same list is
                // reused for every product.
                lstNonAllowedFeatures = fnGetListOfNonAllowedLicenseCodes(nCorporateMasterID, connection);

                #endregion


                #region Fetch Features allocated to the product and the merge with user conf data to update lstFeatures.bEnabledForTheGroup value and extended configuration

                // For every product fetch its features

                for (int i = 0; i < oConfiguration.lstProductDetails.Count; i++)
                {
                    Int64 nProductID = oConfiguration.lstProductDetails[i].product_id;
                    // The feature list is recreated for each product, which discards the empty
                    // list set while the products were loaded.
                    oConfiguration.lstProductDetails[i].lstFeatures = new List<Features>();


                    // List all not allowed license codes for the type of the license configuration
                    string notallowedfeatures = "";
                    // One placeholder is generated per barred entry, so codes travel as parameters
                    // and only placeholder names are concatenated into the SQL. Example: entries
                    // ["5|L8", "7|L11"] give "@notallowedcode0,@notallowedcode1", bound to "L8"
                    // and "L11". The product part before '|' is not used, so a code barred under
                    // one product is excluded from every product. An entry without '|' makes index
                    // [1] throw.
                    List<string> lstNotAllowedCodes = new List<string>();
                    foreach (string strListItem in lstNonAllowedFeatures)
                    {
                        string[] strProductAndFeatureCode = strListItem.Split(new char[] { '|' });
                        notallowedfeatures += "@notallowedcode" + lstNotAllowedCodes.Count + ",";
                        lstNotAllowedCodes.Add(strProductAndFeatureCode[1]);
                    }
                    // TrimEnd removes the comma left after the last placeholder. An empty barred
                    // list leaves an empty string, which selects the query without NOT IN, because
                    // "NOT IN ()" is not valid SQL.
                    notallowedfeatures = notallowedfeatures.TrimEnd(new char[] { ',' });

                    if (!string.IsNullOrEmpty(notallowedfeatures))
                    {
                        // corporate_level=false limits this builder to features that can be set
                        // per group or per user. The corporate-level builders further down use
                        // true or no filter at all.
                        strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id AND features.code NOT IN (" + notallowedfeatures + ")  and corporate_level=false ";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@product_id", nProductID);
                        MyCommand.Parameters.AddWithValue("@notallowedfeatures", notallowedfeatures);
                        for (int k = 0; k < lstNotAllowedCodes.Count; k++)
                        {
                            MyCommand.Parameters.AddWithValue("@notallowedcode" + k, lstNotAllowedCodes[k]);
                        }
                    }
                    else
                    {
                        strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id and corporate_level=false";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@product_id", nProductID);
                    }

                    // Execute query and bind the feature details
                    getDataReader = MyCommand.ExecuteReader();
                    // Each feature starts enabled or disabled according to default_enabled_value.
                    // The disabled lists applied afterwards can only turn features off, never on.
                    while (getDataReader.Read())
                    {
                        Features oFeature = new Features();

                        oFeature.feature_id = Convert.ToInt64(getDataReader["features_id"].ToString());
                        oFeature.name = getDataReader["name"].ToString();
                        oFeature.code = getDataReader["code"].ToString();
                        oFeature.category = getDataReader["category"].ToString();
                        // default_enabled_value must convert from its string form to a boolean; a
                        // value that does not read as true or false throws and ends the whole
                        // build.
                        oFeature.default_enabled_value = Convert.ToBoolean(getDataReader["default_enabled_value"].ToString());
                        // Set initial enabled state to default value
                        oFeature.bEnabledForTheGroup = oFeature.default_enabled_value;

                        oConfiguration.lstProductDetails[i].lstFeatures.Add(oFeature);
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }





                }

                // Now merge the data with the group configuration
                string strDisabledFeaturesList = "";
                // bHasConfiguration records whether the group already has a row; it decides the
                // insert below.
                bool bHasConfiguration = false;
                // Table always has one record to work with
                // Individual group exceptions are kept under a different table called corporate_group_configurations
                strSQL = "SELECT * FROM corporate_group_configurations WHERE corporate_user_master_id=@corporate_user_master_id AND group_name=@group_name";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@corporate_user_master_id", nCorporateMasterID);
                MyCommand.Parameters.AddWithValue("@group_name", strGroupName);
                // The group's own disabled codes and extended JSON are looked up by corporate id
                // and exact group name. Both columns are tested against DBNull, so a NULL leaves
                // the defaults: an empty list and empty extended data.
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    bHasConfiguration = true;
                    if (!DBNull.Value.Equals(getDataReader["disabled_feature_codes"]))
                    {
                        strDisabledFeaturesList = getDataReader["disabled_feature_codes"].ToString();
                    }

                    if (!DBNull.Value.Equals(getDataReader["feature_extended_conf_data"]))
                    {
                        oConfiguration.feature_extended_conf_data = getDataReader["feature_extended_conf_data"].ToString();
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }


                // When the group has no row, an empty one is inserted. This runs after the reader
                // above is closed, because the connection can carry only one open reader at a
                // time. The new row has no disabled codes, so on this call the group simply gets
                // the product defaults.
                if (bHasConfiguration == false)
                {
                    // Insert the default record with the corporate id
                    strSQL = "INSERT INTO `corporate_group_configurations` (`corporate_user_master_id`, `group_name`, `disabled_feature_codes`, `feature_extended_conf_data`) VALUES (@corporate_user_master_id, @group_name, @disabled_feature_codes, @feature_extended_conf_data);";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@corporate_user_master_id", nCorporateMasterID);
                    MyCommand.Parameters.AddWithValue("@group_name", strGroupName);
                    MyCommand.Parameters.AddWithValue("@disabled_feature_codes", "");
                    MyCommand.Parameters.AddWithValue("@feature_extended_conf_data", "");
                    MyCommand.ExecuteNonQuery();
                }


                // Iterate the codes and disable the features if its available
                if (!string.IsNullOrEmpty(strDisabledFeaturesList))
                {
                    // Format -> <Product ID as string>|<Feature Code as string>,
                    string[] arrCodes = strDisabledFeaturesList.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Disable only for selected products and features
                    foreach (string strCode in arrCodes)
                    {
                        // Each token must split into exactly two non-empty parts. "5|L8" becomes
                        // product 5 and code L8, while "L8" or "5|" is skipped. A non-numeric
                        // product part makes Convert.ToInt64 throw, which ends the whole method
                        // through the rethrowing catch.
                        string[] arrVal = strCode.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrVal.Length == 2)
                        {
                            long nProductID = Convert.ToInt64(arrVal[0]);
                            string strFeatureCode = arrVal[1];

                            // Products and features are scanned from the end, and the inner break
                            // stops at the first matching code, so each token turns off at most
                            // one feature per product. The first Equals is ordinal and
                            // case-sensitive, so the case-insensitive test inside never changes
                            // the outcome: "5|l8" does not disable L8.
                            for (int i = oConfiguration.lstProductDetails.Count - 1; i >= 0; i--)
                            {
                                if (nProductID == oConfiguration.lstProductDetails[i].product_id)
                                {
                                    for (int j = oConfiguration.lstProductDetails[i].lstFeatures.Count - 1; j >= 0; j--)
                                    {
                                        if (strFeatureCode.Equals(oConfiguration.lstProductDetails[i].lstFeatures[j].code))
                                        {
                                            if (oConfiguration.lstProductDetails[i].lstFeatures[j].code.Equals(strFeatureCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // Group-level disabling clears only
                                                // bEnabledForTheGroup; bEnabledForCorporate is left
                                                // as it was.
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForTheGroup = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // Fetch the disabled code from generic features table
                strDisabledFeaturesList = "";
                // The corporate-wide list in user_master is applied on top of the group list, and
                // here both flags are cleared. A code disabled at corporate level is therefore off
                // for the group whatever the group row says.
                strSQL = "SELECT * FROM user_master WHERE user_master_id=@corporate_user_master_id ";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@corporate_user_master_id", nCorporateMasterID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // A NULL column arrives as DBNull. DBNull is not null and converts to an empty
                    // string, so the loop below is skipped exactly as for an empty list.
                    if ((getDataReader["feature_disabled_list"]) != null)
                    {
                        strDisabledFeaturesList = getDataReader["feature_disabled_list"].ToString();
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }



                // Iterate the codes and disable the features if its available
                if (!string.IsNullOrEmpty(strDisabledFeaturesList))
                {
                    // Format -> <Product ID as string>|<Feature Code as string>,
                    string[] arrCodes = strDisabledFeaturesList.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Disable only for selected products and features
                    foreach (string strCode in arrCodes)
                    {
                        string[] arrVal = strCode.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrVal.Length == 2)
                        {
                            long nProductID = Convert.ToInt64(arrVal[0]);
                            string strFeatureCode = arrVal[1];

                            for (int i = oConfiguration.lstProductDetails.Count - 1; i >= 0; i--)
                            {
                                if (nProductID == oConfiguration.lstProductDetails[i].product_id)
                                {
                                    for (int j = oConfiguration.lstProductDetails[i].lstFeatures.Count - 1; j >= 0; j--)
                                    {
                                        if (strFeatureCode.Equals(oConfiguration.lstProductDetails[i].lstFeatures[j].code))
                                        {
                                            if (oConfiguration.lstProductDetails[i].lstFeatures[j].code.Equals(strFeatureCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForTheGroup = false;
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForCorporate = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            // The returned object holds only the products that had an active license row; a
            // corporate with none gets an empty product list and, possibly, a newly inserted group
            // row.
            return oConfiguration;
        }

        /// <summary>
        /// Answers a request for the list of company groups whose shared files a user can see. The
        /// input is an XML fragment whose parameters element holds encrypted parameter XML. The
        /// reply is built by fnGenerateReturnXML with the base64 of the encrypted &lt;groups&gt;
        /// document. Errors propagate to the caller after the finally has closed both connections.
        /// </summary>
        public static string fn_SECURE_COLLAB_GET_MY_COLLABORATION_LIST(string strXMLParametersE)
        {
            string strReturnXML = string.Empty;
            MySqlConnection connection = null;
            MySqlConnection sharedConnection = null;
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = string.Empty;
            string strReturnData = string.Empty;

            try
            {
                string masterconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefensecurecollabtxn");
                string sharedmasterconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                masterconnectionstring = GlobalSettings.MasterConnectionStringForSecureCollaborationTransactions;
                sharedmasterconnectionstring = GlobalSettings.MasterConnectionStringForSharedRepository;

                XmlDocument xmlDoc = new XmlDocument();
                // The first LoadXml requires the raw input to be well-formed XML with a single
                // root, otherwise it throws before anything else runs. The second load wraps the
                // same text in <gwp> so the XPath below can address it. Example:
                // "<parameters>XYZ</parameters>" becomes
                // "<gwp><parameters>XYZ</parameters></gwp>", and XYZ goes to Decrypt.
                xmlDoc.LoadXml(strXMLParametersE);

                xmlDoc.LoadXml("<gwp>" + strXMLParametersE + "</gwp>");

                // Get the identity from the parameters
                string strGWPParameters = xmlDoc.SelectSingleNode("/gwp/parameters").InnerText;
                // Decrypt gets the same variable as input and as ref output, so after the call
                // strGWPParameters holds the decrypted text. An empty result counts as invalid
                // parameters and raises the exception in the else branch.
                SymmIOS.Decrypt(strGWPParameters, Constants.IOSEXCHANGE, ref strGWPParameters);
                KHelperFunctions.KHelper.fnCaptureInfoToLogs(strGWPParameters, false);
                if (!string.IsNullOrEmpty(strGWPParameters))
                {

                    // Two connections are opened. connection reads the transactions table and
                    // sharedConnection serves every company lookup. They must stay separate
                    // because the transactions reader stays open while fnGetCompanyDetails runs
                    // its own commands, and a MySqlConnection allows only one open reader.
                    connection = new MySqlConnection(masterconnectionstring);
                    connection.Open();
                    sharedConnection = new MySqlConnection(sharedmasterconnectionstring);
                    sharedConnection.Open();

                    XmlDocument xmlParameters = new XmlDocument();
                    xmlParameters.LoadXml(strGWPParameters);

                    // The decrypted XML must have a /gwp/parameters/identity element; without it
                    // SelectSingleNode returns null and reading InnerText throws. The domain
                    // element is optional and arrives base64-encoded.
                    string strIdentity = xmlParameters.SelectSingleNode("/gwp/parameters/identity").InnerText;
                    string strDomainFromLicensing = "";
                    if (xmlParameters.SelectSingleNode("/gwp/parameters/domain") != null)
                    {
                        strDomainFromLicensing = xmlParameters.SelectSingleNode("/gwp/parameters/domain").InnerText;
                    }

                    // Added so that email is always in lowercase     
                    strIdentity = strIdentity.ToLower().Trim();

                    // Using data from database and by cross checking the domain
                    // For each one of the email identities, check whether you are part of the domain or not
                    // If its yes, then check whether the group type is email, licensed, or free.

                    List<string> lstCompanies = new List<string>();
                    // lstCompanies records the domains already emitted, so later transaction rows
                    // from those domains are skipped. The XML is built by string concatenation,
                    // with every value inside CDATA.
                    string strReturnDataSection = "<groups>";

                    // We need to consider the domain information here.
                    // We need to check the transactions table for those email identities that shared with this email
                    // This item can be used to fetch users who shared files with the current user.
                    // If they do match then we can continue to load the rest of the information
                    bool bIsDomainProduct = false;
                    // Split('@')[1] needs an '@' in the identity; without one it throws
                    // IndexOutOfRangeException. Example: an identity ending in "@corp.example"
                    // gives "corp.example".
                    string strDomainForWhichTheUserHasCollaborated = strIdentity.Split(new char[] { '@' })[1].ToLower().Trim();
                    // A domain parameter marks the request as a domain product. The domain is
                    // decoded only in this branch, so strDomainFromLicensing stays empty
                    // otherwise.
                    if (!(String.IsNullOrEmpty(strDomainFromLicensing)))
                    {
                        // Okay its decrypted information, we need to remove base64 encoding
                        strDomainFromLicensing = KHelperFunctions.KHelper.fnConvertFromBase64(strDomainFromLicensing);
                        bIsDomainProduct = true;
                    }

                    string strCompanyName = "";
                    string strICON = "";
                    string strURL = "";
                    string strOoURL = "";
                    string strConfiguration = "";
                    bool bLicensingEnabledForEditing = false;
                    bool bLicensingEnabledForSecureEmail = false;
                    // This domain will come into play when we are dealing with domain products
                    string strDomainForCompany = strIdentity.Split(new char[] { '@' })[1].ToLower().Trim();
                    // Without a licensing domain, the user's own company comes first, followed by
                    // one group for each distinct owner domain among files shared with the user.
                    if (!bIsDomainProduct)
                    {
                        strCompanyName = "";
                        strICON = "";
                        strURL = "";
                        strOoURL = "";
                        strConfiguration = "";
                        bLicensingEnabledForEditing = false;
                        bLicensingEnabledForSecureEmail = false;
                        bool bOwned = false;
                        // The user is passed as both viewer and owner, so when the company has L11
                        // the group comes back marked owned.
                        if (fnGetCompanyDetails(
                            strIdentity,
                            strIdentity, 
                            sharedConnection, 
                            ref strCompanyName, 
                            ref strICON, 
                            ref strURL, 
                            ref strOoURL, 
                            ref strConfiguration, 
                            ref bLicensingEnabledForEditing, 
                            ref bLicensingEnabledForSecureEmail, 
                            ref strDomainForCompany,
                            ref bOwned))
                        {
                            // The user's own email domain is recorded here, not
                            // strDomainForCompany. A later owner from the same email domain is
                            // therefore skipped even if the lookup moved strDomainForCompany to
                            // the workspace domain.
                            lstCompanies.Add(strIdentity.Split(new char[] { '@' })[1].ToLower().Trim());

                            strReturnDataSection += "<group>";
                            strReturnDataSection += "<domain><![CDATA[" + strDomainForCompany + "]]></domain>";
                            strReturnDataSection += "<company_name><![CDATA[" + strCompanyName + "]]></company_name>";
                            strReturnDataSection += "<icon><![CDATA[" + strICON + "]]></icon>";
                            strReturnDataSection += "<url><![CDATA[" + strURL + "]]></url>";
                            strReturnDataSection += "<oourl><![CDATA[" + strOoURL + "]]></oourl>";
                            strReturnDataSection += "<configuration><![CDATA[" + strConfiguration + "]]></configuration>";
                            strReturnDataSection += "<editing><![CDATA[" + bLicensingEnabledForEditing.ToString() + "]]></editing>";
                            strReturnDataSection += "<secureemail><![CDATA[" + bLicensingEnabledForSecureEmail.ToString() + "]]></secureemail>";
                            strReturnDataSection += "<owned><![CDATA[" + bOwned.ToString() + "]]></owned>";
                            strReturnDataSection += "</group>";
                        }
                        else
                        {
                            // The fetch has failed, so the user is probably not allocated in domains table with a valid corporate account
                            // Treat this as an individual user
                        }

                        // Every transaction row whose shared_with equals the lowercased identity
                        // contributes its owner's domain; rows stored with other casing match only
                        // if the column's collation ignores case.
                        strSQL = "SELECT * from transactions WHERE shared_with=@identity";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@identity", strIdentity);
                        getDataReader = MyCommand.ExecuteReader();

                        while (getDataReader.Read())
                        {
                            string strOwnerIdentity = getDataReader["owner_identity"].ToString();
                            string companyName = strOwnerIdentity.Split(new char[] { '@' })[1].ToLower().Trim();
                            // Owners from a domain already in lstCompanies are skipped before any
                            // lookup, so many files from one company cost a single
                            // fnGetCompanyDetails call.
                            if (!(lstCompanies.Contains(companyName)))
                            {
                                string group_name = getDataReader["group_name"].ToString();
                                string shared_with = getDataReader["shared_with"].ToString();

                                strCompanyName = "";
                                strICON = "";
                                strURL = "";
                                strOoURL = "";
                                strConfiguration = "";
                                bLicensingEnabledForEditing = false;
                                bOwned =  false;

                                // The lookup starts from the owner's domain. fnGetCompanyDetails
                                // can replace it with the workspace domain when the owner has a
                                // key, no corporate account and no free license.
                                strDomainForCompany = companyName;

                                if (fnGetCompanyDetails(
                                    strIdentity,
                                    strOwnerIdentity, 
                                    sharedConnection, 
                                    ref strCompanyName, 
                                    ref strICON, 
                                    ref strURL, 
                                    ref strOoURL, 
                                    ref strConfiguration, 
                                    ref bLicensingEnabledForEditing, 
                                    ref bLicensingEnabledForSecureEmail, 
                                    ref strDomainForCompany,
                                    ref bOwned))
                                {
                                    // The owner's email domain, not the possibly replaced
                                    // strDomainForCompany, is what goes into lstCompanies.
                                    lstCompanies.Add(companyName);

                                    strReturnDataSection += "<group>";
                                    strReturnDataSection += "<domain><![CDATA[" + strDomainForCompany + "]]></domain>";
                                    strReturnDataSection += "<company_name><![CDATA[" + strCompanyName + "]]></company_name>";
                                    strReturnDataSection += "<icon><![CDATA[" + strICON + "]]></icon>";
                                    strReturnDataSection += "<url><![CDATA[" + strURL + "]]></url>";
                                    strReturnDataSection += "<oourl><![CDATA[" + strOoURL + "]]></oourl>";
                                    strReturnDataSection += "<configuration><![CDATA[" + strConfiguration + "]]></configuration>";
                                    strReturnDataSection += "<editing><![CDATA[" + bLicensingEnabledForEditing.ToString() + "]]></editing>";
                                    strReturnDataSection += "<secureemail><![CDATA[" + bLicensingEnabledForSecureEmail.ToString() + "]]></secureemail>";
                                    strReturnDataSection += "<owned><![CDATA[" + bOwned.ToString() + "]]></owned>";
                                    strReturnDataSection += "</group>";
                                }
                                else
                                {
                                    // The fetch has failed, so the user is probably not allocated in domains table with a valid corporate account
                                    // Treat this as an individual user
                                    // Add a default "Files shared with you" when the user is the owner
                                    if (strIdentity.ToLower().Trim().Equals(strOwnerIdentity.ToLower().Trim(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        // When no company details are found and the user is the
                                        // owner, a group named 'Files shared with you' is emitted.
                                        // It carries the owner's domain and empty or false values
                                        // in the other fields, because those were reset before and
                                        // during the failed lookup.
                                        strCompanyName = "Files shared with you";
                                        strReturnDataSection += "<group>";
                                        strReturnDataSection += "<domain><![CDATA[" + strDomainForCompany + "]]></domain>";
                                        strReturnDataSection += "<company_name><![CDATA[" + strCompanyName + "]]></company_name>";
                                        strReturnDataSection += "<icon><![CDATA[" + strICON + "]]></icon>";
                                        strReturnDataSection += "<url><![CDATA[" + strURL + "]]></url>";
                                        strReturnDataSection += "<oourl><![CDATA[" + strOoURL + "]]></oourl>";
                                        strReturnDataSection += "<configuration><![CDATA[" + strConfiguration + "]]></configuration>";
                                        strReturnDataSection += "<editing><![CDATA[" + bLicensingEnabledForEditing.ToString() + "]]></editing>";
                                        strReturnDataSection += "<secureemail><![CDATA[" + bLicensingEnabledForSecureEmail.ToString() + "]]></secureemail>";
                                        strReturnDataSection += "<owned><![CDATA[" + bOwned.ToString() + "]]></owned>";
                                        strReturnDataSection += "</group>";
                                    }
                                }
                            }
                        }

                        if (getDataReader != null)
                        {
                            getDataReader.Close();
                            getDataReader = null;
                        }
                    }
                    else
                    {
                        // In the domain-product branch, only owners whose domain matches the
                        // licensing domain produce a group, and the user's own company is not
                        // added first.
                        strSQL = "SELECT * from transactions WHERE shared_with=@identity";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@identity", strIdentity);
                        getDataReader = MyCommand.ExecuteReader();

                        while (getDataReader.Read())
                        {
                            string strOwnerIdentity = getDataReader["owner_identity"].ToString();
                            // companyName starts as the owner's email domain. When the licensing
                            // domain is the fixed workspace domain literal, the block below
                            // replaces it with the domain fnGetCompanyDetails returns. For owners
                            // with a key, no corporate account and no free license, that is the
                            // workspace domain, which lets them match the licensing domain below.
                            string companyName = strOwnerIdentity.Split(new char[] { '@' })[1].ToLower().Trim();

                            // Fetch the corporate ID and then check whether it equals -1 or not, if it equals -1 then this is not a corporate account
                            // so you need to match the domain directly with the email identity Not with owner information as you do for corporate accounts
                            if (strDomainFromLicensing.Equals("quatefenworkspace.com", StringComparison.OrdinalIgnoreCase))
                            {
                                // You need to check for the sender email and figure out whether
                                //      individual users domain == sender's domain, or not
                                //      and then Sender's email identity is in the list, or not
                                strCompanyName = "";
                                strICON = "";
                                strURL = "";
                                strOoURL = "";
                                strConfiguration = "";
                                bLicensingEnabledForEditing = false;
                                bool bOwned = false;
                                strDomainForCompany = companyName;

                                if (fnGetCompanyDetails(
                                    strIdentity,
                                    strOwnerIdentity,
                                    sharedConnection,
                                    ref strCompanyName,
                                    ref strICON,
                                    ref strURL,
                                    ref strOoURL,
                                    ref strConfiguration,
                                    ref bLicensingEnabledForEditing,
                                    ref bLicensingEnabledForSecureEmail,
                                    ref strDomainForCompany,
                                    ref bOwned))
                                {
                                    companyName = strDomainForCompany;
                                }
                            }

                            // Example: with licensing domain "corp.example", an owner at
                            // "corp.example" passes and an owner at "other.example" is skipped.
                            // The comparison ignores case.
                            if (companyName.Equals(strDomainFromLicensing, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!(lstCompanies.Contains(companyName)))
                                {
                                    string group_name = getDataReader["group_name"].ToString();
                                    string shared_with = getDataReader["shared_with"].ToString();

                                    strCompanyName = "";
                                    strICON = "";
                                    strURL = "";
                                    strOoURL = "";
                                    strConfiguration = "";
                                    bLicensingEnabledForEditing = false;
                                    bool bOwned = false;
                                    strDomainForCompany = companyName;

                                    // The lookup runs again for a matched owner, this time to
                                    // collect the values written into the group.
                                    if (fnGetCompanyDetails(
                                    strIdentity,
                                    strOwnerIdentity,
                                    sharedConnection,
                                    ref strCompanyName,
                                    ref strICON,
                                    ref strURL,
                                    ref strOoURL,
                                    ref strConfiguration,
                                    ref bLicensingEnabledForEditing,
                                    ref bLicensingEnabledForSecureEmail,
                                    ref strDomainForCompany,
                                    ref bOwned))
                                    {
                                        // Here the recorded domain is the value returned in
                                        // strDomainForCompany, unlike the non-domain branch, which
                                        // records the owner's email domain.
                                        lstCompanies.Add(strDomainForCompany);

                                        strReturnDataSection += "<group>";
                                        strReturnDataSection += "<domain><![CDATA[" + strDomainForCompany + "]]></domain>";
                                        strReturnDataSection += "<company_name><![CDATA[" + strCompanyName + "]]></company_name>";
                                        strReturnDataSection += "<icon><![CDATA[" + strICON + "]]></icon>";
                                        strReturnDataSection += "<url><![CDATA[" + strURL + "]]></url>";
                                        strReturnDataSection += "<oourl><![CDATA[" + strOoURL + "]]></oourl>";
                                        strReturnDataSection += "<configuration><![CDATA[" + strConfiguration + "]]></configuration>";
                                        strReturnDataSection += "<editing><![CDATA[" + bLicensingEnabledForEditing.ToString() + "]]></editing>";
                                        strReturnDataSection += "<secureemail><![CDATA[" + bLicensingEnabledForSecureEmail.ToString() + "]]></secureemail>";
                                        strReturnDataSection += "<owned><![CDATA[" + bOwned.ToString() + "]]></owned>";
                                        strReturnDataSection += "</group>";
                                    }
                                    else
                                    {
                                        // The fetch has failed, so the user is probably not allocated in domains table with a valid corporate account
                                        // Treat this as an individual user
                                        // Skip adding any information, Leave the domain as valid for the rest of the processing
                                    }
                                }
                            }
                        }

                        if (getDataReader != null)
                        {
                            getDataReader.Close();
                            getDataReader = null;
                        }

                        // For corporate domain; we are adding  
                        if (lstCompanies.Count == 0 && bIsDomainProduct == true)
                        {
                            // Fallback for when no shared file produced a group in the
                            // domain-product branch. The identity's own company group is added if
                            // the domain check passes. An identity whose key has no corporate
                            // skips the check. An identity with no key, or with a corporate, must
                            // have an email domain equal to the licensing domain, ignoring case.
                            bool bIsCorporateUser = true;
                            bool bDomainMatchesWithTheKeyOwner = true;
                            // Only the Trim is applied here; the identity was already lowercased
                            // when it was read.
                            long nSenderKeysID = fnGetKeysIDForEmailAddress(strIdentity.Trim(), sharedConnection);
                            if (nSenderKeysID != -1)
                            {
                                // Fetch corporate ID
                                long nSenderCorporateID = fnGetCorporateUserID(nSenderKeysID.ToString(), sharedConnection);
                                // Is user a free user - This is needed by the Essential and Free users
                                if (nSenderCorporateID == -1)
                                {
                                    bIsCorporateUser = false;
                                }
                            }

                            if (bIsCorporateUser)
                            {
                                bDomainMatchesWithTheKeyOwner = strDomainForWhichTheUserHasCollaborated.Trim().Equals(strDomainFromLicensing, StringComparison.OrdinalIgnoreCase);
                            }
                            

                            if (bDomainMatchesWithTheKeyOwner)
                            {
                                strCompanyName = "";
                                strICON = "";
                                strURL = "";
                                strOoURL = "";
                                strConfiguration = "";
                                bLicensingEnabledForEditing = false;
                                bLicensingEnabledForSecureEmail = false;
                                bool bOwned = false;

                                // This domain will come into play when we are dealing with domain products
                                strDomainForCompany = strIdentity.Split(new char[] { '@' })[1].ToLower().Trim();

                                if (fnGetCompanyDetails(
                                    strIdentity,
                                    strIdentity,
                                    sharedConnection,
                                    ref strCompanyName,
                                    ref strICON,
                                    ref strURL,
                                    ref strOoURL,
                                    ref strConfiguration,
                                    ref bLicensingEnabledForEditing,
                                    ref bLicensingEnabledForSecureEmail,
                                    ref strDomainForCompany,
                                    ref bOwned))
                                {
                                    lstCompanies.Add(strDomainForCompany);

                                    strReturnDataSection += "<group>";
                                    strReturnDataSection += "<domain><![CDATA[" + strDomainForCompany + "]]></domain>";
                                    strReturnDataSection += "<company_name><![CDATA[" + strCompanyName + "]]></company_name>";
                                    strReturnDataSection += "<icon><![CDATA[" + strICON + "]]></icon>";
                                    strReturnDataSection += "<url><![CDATA[" + strURL + "]]></url>";
                                    strReturnDataSection += "<oourl><![CDATA[" + strOoURL + "]]></oourl>";
                                    strReturnDataSection += "<configuration><![CDATA[" + strConfiguration + "]]></configuration>";
                                    strReturnDataSection += "<editing><![CDATA[" + bLicensingEnabledForEditing.ToString() + "]]></editing>";
                                    strReturnDataSection += "<secureemail><![CDATA[" + bLicensingEnabledForSecureEmail.ToString() + "]]></secureemail>";
                                    strReturnDataSection += "<owned><![CDATA[" + bOwned.ToString() + "]]></owned>";
                                    strReturnDataSection += "</group>";
                                }
                            }
                        }
                    }

                    // The closed <groups> element is the whole payload, so a user with no groups
                    // still gets "<groups></groups>".
                    strReturnDataSection += "</groups>";

                    strReturnData += strReturnDataSection;

                    // The payload is encrypted with SymmIOS under Constants.IOSEXCHANGE, then
                    // base64-encoded, then passed to fnGenerateReturnXML together with "gwp",
                    // "true" and an empty string.
                    strReturnXML = KHelperFunctions.KHelper.fnGenerateReturnXML("gwp", "true", "", KHelperFunctions.KHelper.fnConvertToBase64(SymmIOS.Encrypt(strReturnData, Constants.IOSEXCHANGE)));
                }
                else
                {
                    throw new Exception("Invalid Parameters");
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // Both connections are closed whether the method returns or throws. They are still
                // null when decryption yielded nothing, which is why each one is checked first.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }

                if (sharedConnection != null)
                {
                    sharedConnection.Close();
                    sharedConnection = null;
                }
            }

            return strReturnXML;
        }

        /// <summary>
        /// Returns the company groups for a corporate request. It uses the decoded domain parameter
        /// when one is present, otherwise every domain tied to the token through
        /// token_transactions. Each domain that resolves to a corporate account through
        /// fnGetCompanyDetailsForDomain becomes one &lt;group&gt;, and every such group is marked
        /// owned. The reply is encrypted and wrapped the same way as the personal list.
        /// </summary>
        public static string fn_SECURE_COLLAB_GET_MY_CORPORATE_COLLABORATION_LIST(string strXMLParametersE)
        {
            string strReturnXML = string.Empty;
            MySqlConnection connection = null;
            MySqlConnection sharedConnection = null;
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = string.Empty;
            string strReturnData = string.Empty;

            try
            {
                string masterconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefensecurecollabtxn");
                string sharedmasterconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");

                masterconnectionstring = GlobalSettings.MasterConnectionStringForSecureCollaborationTransactions;
                
                sharedmasterconnectionstring = GlobalSettings.MasterConnectionStringForSharedRepository;

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strXMLParametersE);

                // As in the personal list, the raw text must load on its own before the wrapped
                // copy is parsed.
                xmlDoc.LoadXml("<gwp>" + strXMLParametersE + "</gwp>");

                // Get the identity from the parameters
                string strGWPParameters = xmlDoc.SelectSingleNode("/gwp/parameters").InnerText;
                SymmIOS.Decrypt(strGWPParameters, Constants.IOSEXCHANGE, ref strGWPParameters);
                if (!string.IsNullOrEmpty(strGWPParameters))
                {

                    connection = new MySqlConnection(masterconnectionstring);
                    connection.Open();
                    sharedConnection = new MySqlConnection(sharedmasterconnectionstring);
                    sharedConnection.Open();

                    XmlDocument xmlParameters = new XmlDocument();
                    xmlParameters.LoadXml(strGWPParameters);

                    // The token element is required and is read even when a domain is supplied; a
                    // missing element throws on InnerText.
                    string token = xmlParameters.SelectSingleNode("/gwp/parameters/token").InnerText;
                    List<string> listOfactiveDomains = new List<string>();
                    string strDomainFromLicensing = "";
                    if (xmlParameters.SelectSingleNode("/gwp/parameters/domain") != null)
                    {
                        strDomainFromLicensing = xmlParameters.SelectSingleNode("/gwp/parameters/domain").InnerText;
                        // This path decodes with the UTF-8 base64 helper, whereas the personal
                        // list uses fnConvertFromBase64.
                        strDomainFromLicensing = KHelperFunctions.KHelper.fnConvertFromBase64ForUTF8(strDomainFromLicensing);
                        listOfactiveDomains.Add(strDomainFromLicensing); // This has to be the highest priority
                    }

                   
                    // The token lookup runs only when no domain was supplied, so a supplied domain
                    // is the only entry. The WHERE on token_transactions.token keeps only domains
                    // with a matching token row, and a token tied to several domains yields one
                    // group per domain.
                    if (listOfactiveDomains.Count == 0)
                    {
                        strSQL = "SELECT domain from domains left join token_transactions on domains.user_master_id=token_transactions.user_master_id WHERE token_transactions.token=@token";
                        using (MyCommand = new MySqlCommand(strSQL, sharedConnection))
                        {
                            MyCommand.Parameters.AddWithValue("@token", token);
                            // The using blocks dispose the reader before the loop below runs its
                            // own commands on sharedConnection.
                            using (getDataReader = MyCommand.ExecuteReader())
                            {
                                while (getDataReader.Read())
                                {
                                    listOfactiveDomains.Add(getDataReader["domain"].ToString());
                                }
                            }
                        }
                    }



                    string strReturnDataSection = "<groups>";


                    string strCompanyName = "";
                    string strICON = "";
                    string strURL = "";
                    string strOoURL = "";
                    string strConfiguration = "";
                    bool bLicensingEnabledForEditing = false;
                    bool bLicensingEnabledForSecureEmail = false;
                    string strDomainForCompany = "";
                    bool bOwned = false;
                    foreach (string strActiveDomain in listOfactiveDomains)
                    {
                        // fnGetCompanyDetailsForDomain returns true whenever the domain maps to a
                        // corporate id. A corporate without L11 therefore still yields a group,
                        // with an empty company name and no URLs.
                        if (fnGetCompanyDetailsForDomain(strActiveDomain, sharedConnection, ref strCompanyName, ref strICON, ref strURL, ref strOoURL, ref strConfiguration, ref bLicensingEnabledForEditing, ref bLicensingEnabledForSecureEmail, ref bOwned))
                        {
                            strDomainForCompany = strActiveDomain;
                            strReturnDataSection += "<group>";
                            strReturnDataSection += "<domain><![CDATA[" + strDomainForCompany + "]]></domain>";
                            strReturnDataSection += "<company_name><![CDATA[" + strCompanyName + "]]></company_name>";
                            strReturnDataSection += "<icon><![CDATA[" + strICON + "]]></icon>";
                            strReturnDataSection += "<url><![CDATA[" + strURL + "]]></url>";
                            strReturnDataSection += "<oourl><![CDATA[" + strOoURL + "]]></oourl>";
                            strReturnDataSection += "<configuration><![CDATA[" + strConfiguration + "]]></configuration>";
                            strReturnDataSection += "<editing><![CDATA[" + bLicensingEnabledForEditing.ToString() + "]]></editing>";
                            strReturnDataSection += "<secureemail><![CDATA[" + bLicensingEnabledForSecureEmail.ToString() + "]]></secureemail>";
                            strReturnDataSection += "<owned><![CDATA[" + bOwned.ToString() + "]]></owned>";
                            strReturnDataSection += "</group>";
                        }
                        else
                        {
                            // The fetch has failed, so the user is probably not allocated in domains table with a valid corporate account
                            // Treat this as an individual user
                            // Skip adding any information
                        }
                    }

                    strReturnDataSection += "</groups>";

                    strReturnData += strReturnDataSection;

                    // Encryption and wrapping match the personal list, so clients can decode both
                    // replies the same way.
                    strReturnXML = KHelperFunctions.KHelper.fnGenerateReturnXML("gwp", "true", "", KHelperFunctions.KHelper.fnConvertToBase64(SymmIOS.Encrypt(strReturnData, Constants.IOSEXCHANGE)));
                }
                else
                {
                    throw new Exception("Invalid Parameters");
                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }

                if (sharedConnection != null)
                {
                    sharedConnection.Close();
                    sharedConnection = null;
                }
            }

            return strReturnXML;
        }

        // API: Get the status of the email identity (Free, Licensed, or Trial) so the fetch module is bug free
        // This API had to be introduced so to full proof the latest bug fix, which basically affected users with messed up domain names during signup phase.
        public static string fnGetUserType(string strEmailIdentity)
        {
            // Looks up key_type for an email in keysdata. The reply carries the encrypted payload
            // "1" for key_type 0 and "0" for any other key type. An empty email or an unknown
            // address returns an empty string instead of a reply, and query errors propagate.
            string strReturnXML = string.Empty;
            MySqlConnection connection = null;
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = string.Empty;

            try
            {
                string masterconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                masterconnectionstring = GlobalSettings.MasterConnectionStringForSharedRepository;

                if (!string.IsNullOrEmpty(strEmailIdentity))
                {
                    // The connection is opened only after the empty check, so an empty identity
                    // causes no database work.
                    connection = new MySqlConnection(masterconnectionstring);
                    connection.Open();
                    strSQL = "SELECT key_type FROM keysdata WHERE email=@email";
                    using (MyCommand = new MySqlCommand(strSQL, connection))
                    {
                        MyCommand.Parameters.AddWithValue("@email", strEmailIdentity);
                        // The email must match exactly as stored, since the value is bound without
                        // trimming or lowercasing; only the first matching row is read.
                        using (getDataReader = MyCommand.ExecuteReader())
                        {
                            if (getDataReader.Read())
                            {
                                int nKeyType = -1;
                                // Convert.ToInt32 is applied to the raw column value, so a NULL
                                // key_type (DBNull) throws InvalidCastException.
                                nKeyType = Convert.ToInt32(getDataReader["key_type"]);

                                if (nKeyType == 0)
                                {
                                    strReturnXML = KHelperFunctions.KHelper.fnGenerateReturnXML("gwp", "true", "", KHelperFunctions.KHelper.fnConvertToBase64(SymmIOS.Encrypt("1", Constants.IOSEXCHANGE)));
                                }
                                else
                                {
                                    strReturnXML = KHelperFunctions.KHelper.fnGenerateReturnXML("gwp", "true", "", KHelperFunctions.KHelper.fnConvertToBase64(SymmIOS.Encrypt("0", Constants.IOSEXCHANGE)));
                                }
                            }

                            if (getDataReader != null)
                            {
                                getDataReader.Close();
                                getDataReader = null;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            // An empty string here means the email was empty or had no keysdata row, as distinct
            // from either encrypted answer.
            return strReturnXML;
        }

        // Also fetch color codes and background image
        private static bool fnGetCompanyDetails(
            string strIdentity, 
            string strOwnerIdentity, 
            MySqlConnection connection, 
            ref string strCompanyName, 
            ref string strICON, 
            ref string strURL, 
            ref string strOoURL, 
            ref string strConfiguration, 
            ref bool bLicensingEnabledForEditing, 
            ref bool bLicensingEnabledForSecureEmail,
            ref string strDomain,
            ref bool bOwned)
        {
            // Resolves the company behind a file owner and fills the ref outputs for one <group>.
            // The owner's key leads to a corporate id; an owner with no corporate and no free
            // license is mapped to the corporate behind the fixed workspace domain. It returns
            // true whenever a corporate id was found, whether or not L11 is enabled. False means
            // the owner has no key, or has no corporate and holds a free license, or the workspace
            // domain has no row.
            bool bDetailsFetched = false;
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = string.Empty;
            // The outputs reset here are bOwned, company name, icon, URL, configuration and the
            // secure-email flag. strOoURL, the editing flag and strDomain are left as they arrive,
            // which is why callers clear strOoURL and the editing flag before each call. strICON
            // is not assigned again after this reset.
            bOwned = false;

            bool bHandleAsIndividualUser = false;
            
            strCompanyName = "";
            strICON = "";
            strURL = "";
            strConfiguration = "";
            bLicensingEnabledForSecureEmail = false;
            // strKeyType stays "0" unless the individual-user branch reads the viewer's key type,
            // and it drives the ownership decision at the end.
            string strKeyType = "0";
            try
            {
                // Fetch the keys id of the owner and then the corporate id
                // If the owner is part of the corporate, then use user_master_id in all operations
                // If its -1 then the owner is treated as an individual user
                long nSenderKeysID = fnGetKeysIDForEmailAddress(strOwnerIdentity, connection);
                // An owner with no keysdata row leaves nSenderKeysID at -1, so the method returns
                // false with the outputs as reset above.
                if (nSenderKeysID != -1)
                {
                    // Fetch corporate ID
                    long nSenderCorporateID = fnGetCorporateUserID(nSenderKeysID.ToString(), connection);
                    // We have a corporate sharing
                    if (nSenderCorporateID == -1)
                    {
                        // Now you know the user is free or a paid user on QuateFen. You just cant treat every user as a free user
                        // Identify free users on QuateFen. You know a license key with L17 configured is a free user of QuateFen,We need to fetch that code
                        // see whether he is a free user or paid user
                        // This will take care of licensed and trial license holders
                        bool bUserIsFreeUser = fnIsUserFreeLicenseHolder(nSenderKeysID.ToString(), connection);
                        // An owner whose own configuration marks them free through L17 keeps
                        // corporate id -1 and so makes the method return false. Only owners
                        // without that flag are mapped to the workspace corporate.
                        if (!bUserIsFreeUser)
                        {
                            // Check with quatefenworkspace.com to see whether the user exists in the table
                            strSQL = "select user_master_id from domains WHERE domain='quatefenworkspace.com';";
                            // The query embeds the fixed workspace domain literal and reads only
                            // the first row; when the domain has no row, the corporate id stays
                            // -1.
                            using (MyCommand = new MySqlCommand(strSQL, connection))
                            {
                                using (getDataReader = MyCommand.ExecuteReader())
                                {
                                    if (getDataReader.Read())
                                    {
                                        nSenderCorporateID = Convert.ToInt64(getDataReader["user_master_id"].ToString());
                                        // Mapping to the workspace corporate also rewrites the
                                        // caller's strDomain and switches on individual mode.
                                        // Individual mode later triggers the viewer key-type check
                                        // and the workspace-domain ownership rules.
                                        strDomain = "quatefenworkspace.com";
                                        bHandleAsIndividualUser = true;
                                    }
                                }
                            }
                        }
                    }

                    if (nSenderCorporateID != -1)
                    {
                        // Identify licenses (corporate features are allocated) to this user and then check whether this user should be having access to this functionality
                        // Do not copy and paste this piece of code.
                        strConfiguration = fnGetCorporateSecureCollaborationConfiguration(nSenderCorporateID, connection);

                        // Check whether the functionality is allocated as a feature or not
                        ProductLicensingConfiguration oCorporateCollabConfiguration = fnGetAllCorporateLevelProductAndFeatureS(nSenderCorporateID, connection);
                        bool bHasQuateFenWorkspace = false;
                        bool bHasSecureEmailFeature = false;
                        bool bHasSecureEmailDigitalSignatureCodeActive = false;
                        // Only products whose active flag is true count. A feature enabled for the
                        // corporate in any one active product is enough to set its flag, and codes
                        // are compared ignoring case.
                        foreach (ProductAndFeatureDetails oProductDetails in oCorporateCollabConfiguration.lstProductDetails)
                        {
                            if (oProductDetails.active == true)
                            {
                                // Now we must check for L11 and L16
                                foreach (Features oFeature in oProductDetails.lstFeatures)
                                {
                                    if (oFeature.code.Equals("L11", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (oFeature.bEnabledForCorporate == true)
                                        {
                                            bHasQuateFenWorkspace = true;
                                        }
                                    }

                                    if (oFeature.code.Equals("L16", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (oFeature.bEnabledForCorporate == true)
                                        {
                                            // The editing flag is only ever raised inside this
                                            // method, never cleared, so its value when L16 is
                                            // absent is whatever the caller passed in.
                                            bLicensingEnabledForEditing = true;
                                        }
                                    }

                                    if (oFeature.code.Equals("L1", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (oFeature.bEnabledForCorporate == true)
                                        {
                                            bHasSecureEmailFeature = true;
                                        }
                                    }
                                    if (oFeature.code.Equals("L17", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // If true, then its a digital signature
                                        if (oFeature.bEnabledForCorporate == true)
                                        {
                                            bHasSecureEmailDigitalSignatureCodeActive = true;
                                        }
                                    }
                                }
                            }
                        }

                        // Need to identify that it's not a digital signature but email encryption
                        bLicensingEnabledForSecureEmail = bHasSecureEmailFeature && !bHasSecureEmailDigitalSignatureCodeActive;

                        // Example: L1 enabled with L17 disabled gives secure email true; L1 and
                        // L17 both enabled give false; L1 disabled gives false. Success is
                        // recorded before the L11 check.
                        bDetailsFetched = true;

                        // Without L11, the company name, URLs and ownership keep their reset
                        // values, yet the method still reports success.
                        if (bHasQuateFenWorkspace)
                        {
                            bool bIsHybrid = false;
                            // Fetch corporate details from user info table
                            strSQL = "SELECT * FROM user_master WHERE user_master_id=@user_master_id";
                            MyCommand = new MySqlCommand(strSQL, connection);
                            MyCommand.Parameters.AddWithValue("@user_master_id", nSenderCorporateID);
                            getDataReader = MyCommand.ExecuteReader();
                            if (getDataReader.Read())
                            {
                                strCompanyName = getDataReader["company_name"].ToString();
                                // ishybrid must read "True" or "False" as text. When no
                                // user_master row exists, the company name stays empty and the
                                // company is treated as non-hybrid.
                                bIsHybrid = Convert.ToBoolean(getDataReader["ishybrid"].ToString());
                            }

                            if (getDataReader != null)
                            {
                                getDataReader.Close();
                                getDataReader = null;
                            }

                            if (bHandleAsIndividualUser)
                            {
                                // Find the email id in the table and then fetch its key type
                                strSQL = "SELECT key_type FROM keysdata WHERE email=@email";
                                using (MyCommand = new MySqlCommand(strSQL, connection))
                                {
                                    MyCommand.Parameters.AddWithValue("@email", strIdentity);
                                    using (getDataReader = MyCommand.ExecuteReader())
                                    {
                                        if (getDataReader.Read())
                                        {
                                            int nKeyType = -1;
                                            // Key type is read for strIdentity, the viewer, not
                                            // for the owner whose key was looked up earlier.
                                            nKeyType = Convert.ToInt32(getDataReader["key_type"]);

                                            if (nKeyType == 0)
                                            {
                                                // Example: a viewer with key_type 0 gets strKeyType
                                                // "1", and any other key type gives "0". A viewer
                                                // with no keysdata row keeps "0".
                                                strKeyType = "1";
                                            }
                                            else
                                            {
                                                strKeyType = "0";
                                            }
                                        }

                                        if (getDataReader != null)
                                        {
                                            getDataReader.Close();
                                            getDataReader = null;
                                        }
                                    }
                                }

                                if (Convert.ToInt32(strKeyType) == 1)
                                {
                                    // The label replaces the corporate's company name only in
                                    // individual mode with a key_type 0 viewer.
                                    strCompanyName = "Files shared with you";
                                }


                            }
                            // In case if the user is hybrid, then alone we will get the URL information
                            if (bIsHybrid == true)
                            {
                                // Fetch corporate details from user info table
                                strSQL = "SELECT gms_point_url,oo_url FROM onsite_configuration WHERE user_master_id=@user_master_id";
                                // onsite_configuration is read only for hybrid companies, so
                                // non-hybrid groups carry empty URL and OO URL values.
                                MyCommand = new MySqlCommand(strSQL, connection);
                                MyCommand.Parameters.AddWithValue("@user_master_id", nSenderCorporateID);
                                getDataReader = MyCommand.ExecuteReader();
                                if (getDataReader.Read())
                                {
                                    strURL = getDataReader["gms_point_url"].ToString();
                                    strOoURL = getDataReader["oo_url"].ToString();
                                }

                                if (getDataReader != null)
                                {
                                    getDataReader.Close();
                                    getDataReader = null;
                                }
                            }

                            // We need to compare the domain part of the owner email domain here
                            if (strOwnerIdentity.Equals(strIdentity, StringComparison.OrdinalIgnoreCase)
                                ||
                                strOwnerIdentity.Split(new char[] { '@' })[1].Equals(strIdentity.Split(new char[] { '@' })[1], StringComparison.OrdinalIgnoreCase)
                                )
                            {
                                // Reached when the viewer is the owner, or when both email domains
                                // match ignoring case; both identities must contain '@' for that
                                // comparison. Otherwise ownership depends on strKeyType and on
                                // strDomain, which holds either the caller's domain or the
                                // workspace domain set above.
                                bOwned = true;
                            }
                            else
                            {
                                // With strKeyType "1" (a key_type 0 viewer in individual mode),
                                // the workspace domain means not owned, and the remaining branch
                                // sets bOwned from comparing strOwnerIdentity with the viewer's
                                // domain part.
                                if (Convert.ToInt32(strKeyType) == 1)
                                {
                                    // Individual user
                                    if (strDomain.Equals("quatefenworkspace.com", StringComparison.OrdinalIgnoreCase))
                                    {
                                        bOwned = false;
                                    }
                                    else
                                    {
                                        // Get domain for the sender
                                        string strSenderDomain = strOwnerIdentity.Split(new char[] { '@' })[1];
                                        string strCurrentUserDomain = strIdentity.Split(new char[] { '@' })[1];

                                        // If the user is the same, then the user's company owns the file
                                        if (strOwnerIdentity.Trim().Equals(strCurrentUserDomain.Trim(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            bOwned = true;
                                        }
                                        else
                                        {
                                            // Other users
                                            bOwned = false;
                                        }
                                    }

                                   
                                }
                                else
                                {
                                    // With strKeyType "0", a group resolved to the workspace
                                    // domain counts as owned and any other domain does not.
                                    // Example: a corporate owner from another domain, looked up
                                    // outside individual mode, gives false.
                                    if(strDomain.Equals("quatefenworkspace.com", StringComparison.OrdinalIgnoreCase))
                                    {
                                        bOwned = true;
                                    }
                                    else
                                    {
                                        bOwned = false;
                                    }
                                }
                            }

                        }
                        else
                        {
                            // The company doesn't have quatefenworkspace.com product applied
                            // Currently nothing is returned
                        }

                    }
                }



            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            // The outputs have already been written through ref, so callers that ignore a false
            // result still see the reset values and any strDomain change.
            return bDetailsFetched;
        }


        // This domain will come into play when we are dealing with domain products
        private static bool fnGetCompanyDetailsForDomain(
            string strDomain, 
            MySqlConnection connection, 
            ref string strCompanyName, 
            ref string strICON, 
            ref string strURL, 
            ref string strOOURL, 
            ref string strConfiguration, 
            ref bool bLicensingEnabledForEditing, 
            ref bool bLicensingEnabledForSecureEmail,
            ref bool bOwned)
        {
            // Resolves a domain directly to its corporate through the domains table and fills the
            // group outputs using the same feature rules as fnGetCompanyDetails, without any
            // owner, individual-user or ownership logic. It returns true exactly when the domain
            // has a domains row. bOwned is set to true up front and not changed afterwards, so
            // every group in the corporate list is owned.
            bool bDetailsFetched = false;
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = string.Empty;
            bOwned = true;
            strCompanyName = "";
            strICON = "";
            strURL = "";
            strConfiguration = "";
            bLicensingEnabledForSecureEmail = false;

            try
            {
                long nCorporateID = -1;
                // The domain is bound as a parameter, and only the first domains row is read, so a
                // domain listed twice uses whichever row comes first.
                using (MyCommand = new MySqlCommand("select user_master_id from domains where domain=@domain", connection))
                {
                    MyCommand.Parameters.AddWithValue("@domain", strDomain);
                    using (getDataReader = MyCommand.ExecuteReader())
                    {
                        if (getDataReader.Read())
                        {
                            nCorporateID = Convert.ToInt64(getDataReader["user_master_id"].ToString());
                        }
                    }
                }

                // A domain without a domains row keeps -1 and returns false, and the caller emits
                // nothing for it.
                if (nCorporateID != -1)
                {
                    // Identify licenses (corporate features are allocated) to this user and then check whether this user should be having access to this functionality
                    // Do not copy and paste this piece of code.
                    strConfiguration = fnGetCorporateSecureCollaborationConfiguration(nCorporateID, connection);

                    // Check whether the functionality is allocated as a feature or not
                    ProductLicensingConfiguration oCorporateCollabConfiguration = fnGetAllCorporateLevelProductAndFeatureS(nCorporateID, connection);
                    bool bHasQuateFenWorkspace = false;
                    bool bHasSecureEmailFeature = false;
                    bool bHasSecureEmailDigitalSignatureCodeActive = false;
                    foreach (ProductAndFeatureDetails oProductDetails in oCorporateCollabConfiguration.lstProductDetails)
                    {
                        if (oProductDetails.active == true)
                        {
                            // Now we must check for L11 and L16
                            foreach (Features oFeature in oProductDetails.lstFeatures)
                            {
                                // The same code tests as in fnGetCompanyDetails: L11 enables
                                // workspace details, L16 editing, and L1 without L17 secure email,
                                // all read from bEnabledForCorporate.
                                if (oFeature.code.Equals("L11", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (oFeature.bEnabledForCorporate == true)
                                    {
                                        bHasQuateFenWorkspace = true;
                                    }
                                }

                                if (oFeature.code.Equals("L16", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (oFeature.bEnabledForCorporate == true)
                                    {
                                        bLicensingEnabledForEditing = true;
                                    }
                                }

                                if (oFeature.code.Equals("L1", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (oFeature.bEnabledForCorporate == true)
                                    {
                                        bHasSecureEmailFeature = true;
                                    }
                                }
                                if (oFeature.code.Equals("L17", StringComparison.OrdinalIgnoreCase))
                                {
                                    // If true, then its a digital signature
                                    if (oFeature.bEnabledForCorporate == true)
                                    {
                                        bHasSecureEmailDigitalSignatureCodeActive = true;
                                    }
                                }
                            }
                        }
                    }

                    // Need to identify that it's not a digital signature but email encryption
                    bLicensingEnabledForSecureEmail = bHasSecureEmailFeature && !bHasSecureEmailDigitalSignatureCodeActive;

                    // Success is recorded before the L11 check, so a corporate without L11 yields
                    // a group with configuration and feature flags but no company name or URLs.
                    bDetailsFetched = true;

                    if (bHasQuateFenWorkspace)
                    {
                        bool bIsHybrid = false;
                        // Fetch corporate details from user info table
                        strSQL = "SELECT * FROM user_master WHERE user_master_id=@user_master_id";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@user_master_id", nCorporateID);
                        getDataReader = MyCommand.ExecuteReader();
                        if (getDataReader.Read())
                        {
                            // The company name comes from the corporate's own user_master row;
                            // unlike fnGetCompanyDetails, there is no 'Files shared with you'
                            // relabelling here.
                            strCompanyName = getDataReader["company_name"].ToString();
                            bIsHybrid = Convert.ToBoolean(getDataReader["ishybrid"].ToString());
                        }

                        if (getDataReader != null)
                        {
                            getDataReader.Close();
                            getDataReader = null;
                        }

                        // In case if the user is hybrid, then alone we will get the URL information
                        if (bIsHybrid == true)
                        {
                            // Fetch corporate details from user info table
                            strSQL = "SELECT gms_point_url,oo_url FROM onsite_configuration WHERE user_master_id=@user_master_id";
                            MyCommand = new MySqlCommand(strSQL, connection);
                            MyCommand.Parameters.AddWithValue("@user_master_id", nCorporateID);
                            getDataReader = MyCommand.ExecuteReader();
                            if (getDataReader.Read())
                            {
                                strURL = getDataReader["gms_point_url"].ToString();
                                strOOURL = getDataReader["oo_url"].ToString();
                            }

                            if (getDataReader != null)
                            {
                                getDataReader.Close();
                                getDataReader = null;
                            }
                        }

                        
                    }
                    else
                    {
                        // The company doesn't have quatefenworkspace.com product applied
                        // Currently nothing is returned
                    }
                }



            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            // The ref outputs were already written, so a false result still leaves the reset
            // values in the caller's variables.
            return bDetailsFetched;
        }


        #region HELPER FUNCTIONS

        // Fetch corporate id for the keys id
        internal static Int64 fnGetCorporateUserID(string strKeysID, MySqlConnection connection)
        {
            // Maps a key to its corporate by joining r_domain_keys to domains and reading
            // user_master_id. No row, or any failure, returns -1. Unlike most helpers here, it
            // logs and swallows exceptions, so callers cannot tell a database error from an
            // individual user.
            Int64 nCorporateID = -1;
            MySqlDataReader getDataReader = null;
            MySqlCommand MyCommand = null;
            string strSQL = "";

            try
            {
                strSQL = "SELECT domains.user_master_id FROM domains, r_domain_keys WHERE domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=@keys_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                // The id arrives as text and is assigned to a parameter declared Int64. The
                // callers shown pass nSenderKeysID.ToString(), so the text is a decimal integer.
                MyCommand.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = strKeysID;
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // Only the first joined row is read, so a key linked to domains of several
                    // corporates resolves to whichever row comes first.
                    nCorporateID = Convert.ToInt64(getDataReader["user_master_id"].ToString());
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("GWPSecureService", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            // The -1 result is the signal that fnGetCompanyDetails, the domain-product fallback
            // and other callers test against.
            return nCorporateID;
        }

        /// <summary>
        /// Returns keys_id for an exact email match in keysdata, or -1 when there is none; with
        /// several matching rows, the first row read wins. Exceptions propagate after the finally
        /// closes the reader.
        /// </summary>
        public static long fnGetKeysIDForEmailAddress(string strEmailAddress, MySqlConnection connection)
        {
            MySqlDataReader rdrUserData = null;
            long nReturnValue = -1;
            try
            {
                string strSQL = "SELECT keys_id FROM keysdata WHERE email=@email";
                MySqlCommand MyCommand = new MySqlCommand(strSQL, connection);
                // The email is bound as VarChar without trimming or lowercasing, so whether case
                // differences match depends on the column's collation.
                MyCommand.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                rdrUserData = MyCommand.ExecuteReader();

                // HasRows guards the single Read, so Read's result does not need checking.
                if (rdrUserData.HasRows)
                {
                    rdrUserData.Read();
                    nReturnValue = Convert.ToInt64(rdrUserData["keys_id"].ToString());

                    rdrUserData.Close();
                    rdrUserData = null;

                }

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (rdrUserData != null)
                {
                    rdrUserData.Close();
                    rdrUserData = null;
                }

            }

            return nReturnValue;
        }


        // Display all collaboration products but initially, those which are not allocated will be disabled
        public static ProductLicensingConfiguration fnGetCorporateLevelProductAndFeatureListAllocated(Int64 nCorporateMasterID, MySqlConnection connection)
        {
            // Builds the corporate's own view of its licensed products: corporate_level features
            // only, minus barred codes, with extended data and the disabled list taken from the
            // corporate's user_master row. Disabling clears only bEnabledForTheGroup here, so
            // bEnabledForCorporate is not touched, and, unlike the group builder, no row is ever
            // inserted.
            ProductLicensingConfiguration oConfiguration = new ProductLicensingConfiguration();
            oConfiguration.feature_extended_conf_data = "";
            oConfiguration.lstProductDetails = new List<ProductAndFeatureDetails>();
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                #region Fetch Product information

                strSQL = "SELECT DISTINCT product.product_id,description from corp_license,product WHERE corp_license.product_id=product.product_id and user_master_id=@user_master_id AND status=0";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@user_master_id", nCorporateMasterID);
                getDataReader = MyCommand.ExecuteReader();

                while (getDataReader.Read())
                {
                    ProductAndFeatureDetails oDetails = new ProductAndFeatureDetails();

                    oDetails.product_id = Convert.ToInt64(getDataReader["product_id"].ToString());
                    oDetails.description = getDataReader["description"].ToString();
                    oDetails.lstFeatures = new List<Features>();

                    oConfiguration.lstProductDetails.Add(oDetails);
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                #endregion

                List<string> lstNonAllowedFeatures = new List<string>();
                #region Fetch not allowed license codes

                // The same barred list that is excluded from the query is also applied as the
                // disabled list below, since both come from feature_disabled_list.
                lstNonAllowedFeatures = fnGetListOfNonAllowedLicenseCodes(nCorporateMasterID, connection);

                #endregion


                #region Fetch Features allocated to the product and the merge with user conf data to update lstFeatures.bEnabledForTheGroup value and extended configuration

                // For every product fetch its features

                for (int i = 0; i < oConfiguration.lstProductDetails.Count; i++)
                {
                    Int64 nProductID = oConfiguration.lstProductDetails[i].product_id;
                    oConfiguration.lstProductDetails[i].lstFeatures = new List<Features>();


                    // List all not allowed license codes for the type of the license configuration
                    string notallowedfeatures = "";
                    List<string> lstNotAllowedCodes = new List<string>();
                    foreach (string strListItem in lstNonAllowedFeatures)
                    {
                        string[] strProductAndFeatureCode = strListItem.Split(new char[] { '|' });
                        notallowedfeatures += "@notallowedcode" + lstNotAllowedCodes.Count + ",";
                        lstNotAllowedCodes.Add(strProductAndFeatureCode[1]);
                    }
                    notallowedfeatures = notallowedfeatures.TrimEnd(new char[] { ',' });

                    if (!string.IsNullOrEmpty(notallowedfeatures))
                    {
                        // corporate_level=true is the only difference between this feature query
                        // and the group builder's; barred codes are excluded the same way.
                        strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id AND features.code NOT IN (" + notallowedfeatures + ") and corporate_level=true";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@product_id", nProductID);
                        MyCommand.Parameters.AddWithValue("@notallowedfeatures", notallowedfeatures);
                        for (int k = 0; k < lstNotAllowedCodes.Count; k++)
                        {
                            MyCommand.Parameters.AddWithValue("@notallowedcode" + k, lstNotAllowedCodes[k]);
                        }
                    }
                    else
                    {
                        strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id and corporate_level=true";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@product_id", nProductID);
                    }

                    // Execute query and bind the feature details
                    getDataReader = MyCommand.ExecuteReader();
                    while (getDataReader.Read())
                    {
                        Features oFeature = new Features();

                        oFeature.feature_id = Convert.ToInt64(getDataReader["features_id"].ToString());
                        oFeature.name = getDataReader["name"].ToString();
                        oFeature.code = getDataReader["code"].ToString();
                        oFeature.category = getDataReader["category"].ToString();
                        oFeature.default_enabled_value = Convert.ToBoolean(getDataReader["default_enabled_value"].ToString());
                        // Set initial enabled state to default value
                        oFeature.bEnabledForTheGroup = oFeature.default_enabled_value;

                        oConfiguration.lstProductDetails[i].lstFeatures.Add(oFeature);
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }
                }

                #endregion

                #region No changes

                string strDisabledFeaturesList = "";
                strSQL = "SELECT * FROM user_master WHERE user_master_id=@corporate_user_master_id ";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@corporate_user_master_id", nCorporateMasterID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // Extended data is read from user_master here, whereas the group builder reads
                    // it from corporate_group_configurations.
                    if (!DBNull.Value.Equals(getDataReader["feature_extended_conf_data"]))
                    {
                        oConfiguration.feature_extended_conf_data = getDataReader["feature_extended_conf_data"].ToString();
                    }

                    if ((getDataReader["feature_disabled_list"]) != null)
                    {
                        strDisabledFeaturesList = getDataReader["feature_disabled_list"].ToString();
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // Iterate the codes and disable the features if its available
                if (!string.IsNullOrEmpty(strDisabledFeaturesList))
                {
                    string[] arrCodes = strDisabledFeaturesList.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Disable only for selected products and features
                    foreach (string strCode in arrCodes)
                    {
                        string[] arrVal = strCode.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrVal.Length == 2)
                        {
                            // A non-numeric product part throws here, and the rethrowing catch
                            // ends the whole build.
                            long nProductID = Convert.ToInt64(arrVal[0]);
                            string strFeatureCode = arrVal[1];

                            for (int i = oConfiguration.lstProductDetails.Count - 1; i >= 0; i--)
                            {
                                if (nProductID == oConfiguration.lstProductDetails[i].product_id)
                                {
                                    for (int j = oConfiguration.lstProductDetails[i].lstFeatures.Count - 1; j >= 0; j--)
                                    {
                                        if (strFeatureCode.Equals(oConfiguration.lstProductDetails[i].lstFeatures[j].code))
                                        {
                                            if (oConfiguration.lstProductDetails[i].lstFeatures[j].code.Equals(strFeatureCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForTheGroup = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                #endregion
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            // Products without active license rows never appear, so the result lists only licensed
            // products.
            return oConfiguration;
        }

        #endregion

        /// <summary>
        /// Builds one user's configuration for a single product. It loads the product row, its
        /// non-corporate-level features minus the corporate's barred codes, and the user's own
        /// user_configuration row for extended data and disabled codes. Unlike the group builder,
        /// the corporate's feature_disabled_list is used here only to exclude codes from the query,
        /// not to switch features off afterwards.
        /// </summary>
        public static ProductLicensingConfiguration fnGetProductAndFeatureListAllocatedToThisUser(Int64 nCorporateUserID, Int64 nKeysID, Int64 nProductID, MySqlConnection connection)
        {
            ProductLicensingConfiguration oConfiguration = new ProductLicensingConfiguration();
            oConfiguration.feature_extended_conf_data = "";
            oConfiguration.lstProductDetails = new List<ProductAndFeatureDetails>();

            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                // Fetch Product information
                strSQL = "SELECT  product_id,description from product WHERE product_id=@product_id";
                // The product is taken from the id passed in, with no check that the corporate has
                // a license row for it.
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@product_id", nProductID);
                getDataReader = MyCommand.ExecuteReader();

                // An unknown product id gives an empty product list and the loop below does
                // nothing. The user_configuration step still runs and may insert a row.
                if (getDataReader.Read())
                {
                    ProductAndFeatureDetails oDetails = new ProductAndFeatureDetails();

                    oDetails.product_id = Convert.ToInt64(getDataReader["product_id"].ToString());
                    oDetails.description = getDataReader["description"].ToString();
                    oDetails.lstFeatures = new List<Features>();

                    oConfiguration.lstProductDetails.Add(oDetails);
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // The barred list belongs to the corporate (nCorporateUserID), not to the user's
                // key.
                List<string> lstNonAllowedFeatures = new List<string>();
                // Fetch not allowed license codes
                lstNonAllowedFeatures = fnGetListOfNonAllowedLicenseCodes(nCorporateUserID, connection);

                #region Fetch Features allocated to the product and the merge with user conf data to update lstFeatures.bEnabledForCorporate value and extended configuration

                // For every product fetch its features
                for (int i = 0; i < oConfiguration.lstProductDetails.Count; i++)
                {
                    Int64 nCurrentProductID = oConfiguration.lstProductDetails[i].product_id;
                    oConfiguration.lstProductDetails[i].lstFeatures = new List<Features>();

                    // List all not allowed license codes for the type of the license configuration
                    string notallowedfeatures = "";
                    List<string> lstNotAllowedCodes = new List<string>();
                    foreach (string strListItem in lstNonAllowedFeatures)
                    {
                        string[] strProductAndFeatureCode = strListItem.Split(new char[] { '|' });
                        notallowedfeatures += "@notallowedcode" + lstNotAllowedCodes.Count + ",";
                        lstNotAllowedCodes.Add(strProductAndFeatureCode[1]);
                    }
                    notallowedfeatures = notallowedfeatures.TrimEnd(new char[] { ',' });

                    if (!string.IsNullOrEmpty(notallowedfeatures))
                    {
                        // Barred codes are removed from every product, whatever product id their
                        // entry names, exactly as in the other builders.
                        strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id AND features.code NOT IN (" + notallowedfeatures + ") and corporate_level=false";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@product_id", nCurrentProductID);
                        MyCommand.Parameters.AddWithValue("@notallowedfeatures", notallowedfeatures);
                        for (int k = 0; k < lstNotAllowedCodes.Count; k++)
                        {
                            MyCommand.Parameters.AddWithValue("@notallowedcode" + k, lstNotAllowedCodes[k]);
                        }
                    }
                    else
                    {
                        strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id  and corporate_level=false";
                        MyCommand = new MySqlCommand(strSQL, connection);
                        MyCommand.Parameters.AddWithValue("@product_id", nCurrentProductID);
                    }

                    // Execute query and bind the feature details
                    getDataReader = MyCommand.ExecuteReader();
                    while (getDataReader.Read())
                    {
                        Features oFeature = new Features();

                        oFeature.feature_id = Convert.ToInt64(getDataReader["features_id"].ToString());
                        oFeature.name = getDataReader["name"].ToString();
                        oFeature.code = getDataReader["code"].ToString();
                        oFeature.category = getDataReader["category"].ToString();
                        oFeature.default_enabled_value = Convert.ToBoolean(getDataReader["default_enabled_value"].ToString());
                        // Set initial enabled state to default value
                        oFeature.bEnabledForTheGroup = oFeature.default_enabled_value;

                        oConfiguration.lstProductDetails[i].lstFeatures.Add(oFeature);
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }
                }

                // Now merge the data with the user configuration

                bool bHasConfiguration = false;
                string strDisabledFeaturesList = "";
                // Table always has one record to work with
                strSQL = "SELECT * FROM user_configuration WHERE keys_id=@keys_id";
                // user_configuration is looked up by key id, and only the first row is read.
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@keys_id", nKeysID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    bHasConfiguration = true;
                    // These null tests do not catch SQL NULL: DBNull converts to an empty string,
                    // which yields empty extended data or an empty disabled list.
                    if (getDataReader["feature_extended_conf_data"] != null)
                    {
                        oConfiguration.feature_extended_conf_data = getDataReader["feature_extended_conf_data"].ToString();
                    }

                    if (getDataReader["disabled_feature_codes"] != null)
                    {
                        strDisabledFeaturesList = getDataReader["disabled_feature_codes"].ToString();
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }


                // A user without a row gets one inserted with empty values;
                // strDisabledFeaturesList is still empty at this point because no row was read.
                if (bHasConfiguration == false)
                {
                    // Insert the default record with the keys id
                    strSQL = "INSERT INTO `user_configuration` (`feature_extended_conf_data`, `disabled_feature_codes`, `keys_id`) VALUES (@feature_extended_conf_data, @disabled_feature_codes, @keys_id);";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@keys_id", nKeysID);
                    MyCommand.Parameters.AddWithValue("@disabled_feature_codes", strDisabledFeaturesList);
                    MyCommand.Parameters.AddWithValue("@feature_extended_conf_data", "");
                    // The insert runs after the reader is closed, because the connection cannot
                    // run a command while a reader is open on it.
                    MyCommand.ExecuteNonQuery();
                }

                // Iterate the codes and disable the features if it is available
                if (!string.IsNullOrEmpty(strDisabledFeaturesList))
                {
                    string[] arrCodes = strDisabledFeaturesList.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Disable only for selected products and features
                    foreach (string strCode in arrCodes)
                    {
                        string[] arrVal = strCode.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrVal.Length == 2)
                        {
                            long nNewProductID = Convert.ToInt64(arrVal[0]);
                            string strFeatureCode = arrVal[1];

                            for (int i = oConfiguration.lstProductDetails.Count - 1; i >= 0; i--)
                            {
                                if (nNewProductID == oConfiguration.lstProductDetails[i].product_id)
                                {
                                    for (int j = oConfiguration.lstProductDetails[i].lstFeatures.Count - 1; j >= 0; j--)
                                    {
                                        if (strFeatureCode.Equals(oConfiguration.lstProductDetails[i].lstFeatures[j].code))
                                        {
                                            if (oConfiguration.lstProductDetails[i].lstFeatures[j].code.Equals(strFeatureCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                // Only bEnabledForTheGroup is cleared, as with
                                                // group-level disabling.
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForTheGroup = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                #endregion
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return oConfiguration;
        }

        /// <summary>
        /// Builds the configuration for individual users without a license from one product and the
        /// global settings row, where strMode picks which pair of columns supplies the extended
        /// data and the disabled codes. It also fills Pwd_Complexity and Pwd_Expiry_Days, which the
        /// other builders in this file leave unset.
        /// </summary>
        public static ProductLicensingConfiguration fnGetFreeUserProductInformation(int nProductID, MySqlConnection connection, string strMode)
        {
            ProductLicensingConfiguration oConfiguration = new ProductLicensingConfiguration();
            oConfiguration.feature_extended_conf_data = "";
            oConfiguration.lstProductDetails = new List<ProductAndFeatureDetails>();

            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                // Fetch Product information
                strSQL = "SELECT  product_id,description from product WHERE product_id=@product_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@product_id", nProductID);
                getDataReader = MyCommand.ExecuteReader();

                if (getDataReader.Read())
                {
                    ProductAndFeatureDetails oDetails = new ProductAndFeatureDetails();

                    oDetails.product_id = Convert.ToInt64(getDataReader["product_id"].ToString());
                    oDetails.description = getDataReader["description"].ToString();
                    oDetails.lstFeatures = new List<Features>();

                    oConfiguration.lstProductDetails.Add(oDetails);
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // Fetch Features allocated to the product and the merge with user conf data to update lstFeatures.bEnabledForCorporate value and extended configuration

                // For every product fetch its features
                for (int i = 0; i < oConfiguration.lstProductDetails.Count; i++)
                {
                    Int64 nCurrentProductID = oConfiguration.lstProductDetails[i].product_id;
                    oConfiguration.lstProductDetails[i].lstFeatures = new List<Features>();

                    // No barred-code exclusion is applied here; every non-corporate-level feature
                    // of the product is loaded and only the settings list can switch features off.
                    strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id and corporate_level=false";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@product_id", nCurrentProductID);


                    // Execute query and bind the feature details
                    getDataReader = MyCommand.ExecuteReader();
                    while (getDataReader.Read())
                    {
                        Features oFeature = new Features();

                        oFeature.feature_id = Convert.ToInt64(getDataReader["features_id"].ToString());
                        oFeature.name = getDataReader["name"].ToString();
                        oFeature.code = getDataReader["code"].ToString();
                        oFeature.category = getDataReader["category"].ToString();
                        oFeature.default_enabled_value = Convert.ToBoolean(getDataReader["default_enabled_value"].ToString());
                        // Set initial enabled state to default value
                        oFeature.bEnabledForTheGroup = oFeature.default_enabled_value;

                        oConfiguration.lstProductDetails[i].lstFeatures.Add(oFeature);
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }
                }

                // Now merge the data with the user configuration
                string strDisabledFeaturesList = "";
                // The query has no WHERE and only the first row is read, so the table works as a
                // single settings row; an empty table leaves every setting at its default.
                strSQL = "SELECT * FROM quatefen_configurations";
                MyCommand = new MySqlCommand(strSQL, connection);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // Mode "0" uses the old free-user columns, "1" the free-user columns, "2" the
                    // workspace-only columns and "3" the workspace-and-email columns. Any other
                    // string matches no case and leaves empty extended data and no disabled codes.
                    // fnGetLicensingConfiguration passes "0" for old users and "1" to "3"
                    // according to invited mode.
                    switch (strMode)
                    {
                        case "0":
                            if (getDataReader["individual_user_license_configuration_old"] != null)
                            {
                                oConfiguration.feature_extended_conf_data = getDataReader["individual_user_license_configuration_old"].ToString();
                            }
                            if (getDataReader["disabled_features_for_old_free_users"] != null)
                            {
                                strDisabledFeaturesList = getDataReader["disabled_features_for_old_free_users"].ToString();
                            }
                            break;
                        case "1":
                            if (getDataReader["individual_user_license_configuration"] != null)
                            {
                                oConfiguration.feature_extended_conf_data = getDataReader["individual_user_license_configuration"].ToString();
                            }
                            if (getDataReader["disabled_features_for_free_users"] != null)
                            {
                                strDisabledFeaturesList = getDataReader["disabled_features_for_free_users"].ToString();
                            }
                            break;
                        case "2":
                            if (getDataReader["individual_user_license_configuration_free_workspace_only"] != null)
                            {
                                oConfiguration.feature_extended_conf_data = getDataReader["individual_user_license_configuration_free_workspace_only"].ToString();
                            }
                            if (getDataReader["disabled_features_for_free_workspace_only"] != null)
                            {
                                strDisabledFeaturesList = getDataReader["disabled_features_for_free_workspace_only"].ToString();
                            }
                            break;
                        case "3":
                            if (getDataReader["individual_user_license_configuration_free_workspace_and_email"] != null)
                            {
                                oConfiguration.feature_extended_conf_data = getDataReader["individual_user_license_configuration_free_workspace_and_email"].ToString();
                            }
                            if (getDataReader["disabled_features_for_free_workspace_and_email"] != null)
                            {
                                strDisabledFeaturesList = getDataReader["disabled_features_for_free_workspace_and_email"].ToString();
                            }
                            break;
                    }


                    // An empty stored policy falls back to the base64 literal below, which is
                    // returned as it is, without decoding.
                    if (!string.IsNullOrEmpty(getDataReader["individual_user_password_policy"].ToString()))
                    {
                        oConfiguration.Pwd_Complexity = getDataReader["individual_user_password_policy"].ToString();
                    }
                    else
                    {
                        oConfiguration.Pwd_Complexity = @"eyAgIlB3ZF9Db21wbGV4aXR5IjogeyAgICAicGFzc3dvcmRfcG9saWN5X21pbmltdW1fbGVuZ3RoIjogIjEwIiwgICAgInBhc3N3b3JkX3BvbGljeV91cHBlcl9jYXNlX2xlbmd0aCI6ICIxIiwgICAgInBhc3N3b3JkX3BvbGljeV9sb3dlcl9jYXNlX2xlbmd0aCI6ICIxIiwgICAgInBhc3N3b3JkX3BvbGljeV9ub25fYWxwaGFfbnVtZXJpY19sZW5ndGgiOiAiMCIsICAgICJwYXNzd29yZF9wb2xpY3lfbnVtZXJpY19sZW5ndGgiOiAiMSIgIH19";
                        // No need to convert this returned value, because its in base64
                    }

                    // An empty expiry column becomes "0". Both password values are stored as
                    // strings.
                    if (!string.IsNullOrEmpty(getDataReader["password_expiry_days"].ToString()))
                    {
                        oConfiguration.Pwd_Expiry_Days = getDataReader["password_expiry_days"].ToString();
                    }
                    else
                    {
                        oConfiguration.Pwd_Expiry_Days = "0";
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // Iterate the codes and disable the features if its available
                if (!string.IsNullOrEmpty(strDisabledFeaturesList))
                {
                    // The settings list uses the same 'productId|code' format and separators as
                    // the per-corporate lists.
                    string[] arrCodes = strDisabledFeaturesList.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Disable only for selected products and features
                    foreach (string strCode in arrCodes)
                    {
                        string[] arrVal = strCode.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrVal.Length == 2)
                        {
                            long nNewProductID = Convert.ToInt64(arrVal[0]);
                            string strFeatureCode = arrVal[1];

                            for (int i = oConfiguration.lstProductDetails.Count - 1; i >= 0; i--)
                            {
                                if (nNewProductID == oConfiguration.lstProductDetails[i].product_id)
                                {
                                    for (int j = oConfiguration.lstProductDetails[i].lstFeatures.Count - 1; j >= 0; j--)
                                    {
                                        if (strFeatureCode.Equals(oConfiguration.lstProductDetails[i].lstFeatures[j].code))
                                        {
                                            if (oConfiguration.lstProductDetails[i].lstFeatures[j].code.Equals(strFeatureCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForTheGroup = false;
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
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return oConfiguration;
        }

        /// <summary>
        /// Decides whether a key holds a free license by building that key's full licensing
        /// configuration and looking for an L17 feature whose bEnabledForTheGroup is a string that
        /// reads true. The corporate id is passed as -1, so a key_type 0 key is built against
        /// corporate -1 and is free only if that id counts as migrated and its result carries L17.
        /// </summary>
        public static bool fnIsUserFreeLicenseHolder(string strInviteeKeysID, MySqlConnection connection)
        {
            bool bFreeLicenseHolder = false;

            try
            {
                // A non-numeric key string makes Convert.ToInt64 throw, and the catch rethrows it.
                long nInviteeKeysID = Convert.ToInt64(strInviteeKeysID);
                string strLicensingConfiguration = fnGetLicensingConfiguration(nInviteeKeysID, -1, connection);

                // fnGetLicensingConfiguration returns an empty string on its own errors, so such
                // keys count as not free instead of failing here.
                if (!string.IsNullOrEmpty(strLicensingConfiguration))
                {
                    strLicensingConfiguration = KHelperFunctions.KHelper.fnConvertFromBase64ForUTF8(strLicensingConfiguration);

                    // Parse the JSON and extract details
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // JavaScriptSerializer turns objects into Dictionary<string, object> and
                    // arrays into ArrayList, hence the casts. JSON without a products key makes
                    // the indexer throw KeyNotFoundException.
                    Dictionary<string, object> jsonData = serializer.Deserialize<Dictionary<string, object>>(strLicensingConfiguration);
                    ArrayList arrProducts = jsonData["products"] as ArrayList;
                    if (arrProducts != null)
                    {
                        // Only the first product is inspected; an empty products array makes index
                        // 0 throw ArgumentOutOfRangeException, which propagates.
                        Dictionary<string, object> oProduct = arrProducts[0] as Dictionary<string, object>;
                        if (oProduct != null)
                        {
                            ArrayList arrFeatures = oProduct["features"] as ArrayList;
                            if (arrFeatures != null)
                            {
                                // Iterate through the license configuration and check for L17 and find whether its enabled or not
                                for (int i = 0; i < arrFeatures.Count; i++)
                                {
                                    Dictionary<string, object> jsonItem = arrFeatures[i] as Dictionary<string, object>;
                                    string sCode = jsonItem["code"] as string;
                                    // The flag is read with 'as string', so a JSON boolean becomes
                                    // null and Convert.ToBoolean(null) returns false. Only string
                                    // values such as "true" or "True" mark the holder free. The
                                    // code match is case-sensitive.
                                    string bEnabledForTheGroup = jsonItem["bEnabledForTheGroup"] as string;

                                    // If the code is L17 and the value is true; then you to grant the user as a free user
                                    if (sCode.Equals("L17"))
                                    {
                                        bool bEnabledFlag = Convert.ToBoolean(bEnabledForTheGroup);
                                        if (bEnabledFlag)
                                        {
                                            // The loop stops at the first enabled L17, since one
                                            // match is enough.
                                            bFreeLicenseHolder = true;
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return bFreeLicenseHolder;
        }

        /// <summary>
        /// Same shape as the free-user builder, but for individual license holders. The product id
        /// both selects the product and chooses the column pair, and 10 and 16 are the only
        /// recognised ids. Any other id gives the product's defaults with no extended data and
        /// nothing disabled.
        /// </summary>
        public static ProductLicensingConfiguration fnGetUserProductInformationForIndividualUsers(int nProductID, MySqlConnection connection)
        {
            ProductLicensingConfiguration oConfiguration = new ProductLicensingConfiguration();
            oConfiguration.feature_extended_conf_data = "";
            oConfiguration.lstProductDetails = new List<ProductAndFeatureDetails>();

            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                // Fetch Product information
                strSQL = "SELECT  product_id,description from product WHERE product_id=@product_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@product_id", nProductID);
                getDataReader = MyCommand.ExecuteReader();

                if (getDataReader.Read())
                {
                    ProductAndFeatureDetails oDetails = new ProductAndFeatureDetails();

                    oDetails.product_id = Convert.ToInt64(getDataReader["product_id"].ToString());
                    oDetails.description = getDataReader["description"].ToString();
                    oDetails.lstFeatures = new List<Features>();

                    oConfiguration.lstProductDetails.Add(oDetails);
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // Fetch Features allocated to the product and the merge with user conf data to update lstFeatures.bEnabledForCorporate value and extended configuration

                // For every product fetch its features
                for (int i = 0; i < oConfiguration.lstProductDetails.Count; i++)
                {
                    Int64 nCurrentProductID = oConfiguration.lstProductDetails[i].product_id;
                    oConfiguration.lstProductDetails[i].lstFeatures = new List<Features>();

                    strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id and corporate_level=false";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@product_id", nCurrentProductID);


                    // Execute query and bind the feature details
                    getDataReader = MyCommand.ExecuteReader();
                    while (getDataReader.Read())
                    {
                        Features oFeature = new Features();

                        oFeature.feature_id = Convert.ToInt64(getDataReader["features_id"].ToString());
                        oFeature.name = getDataReader["name"].ToString();
                        oFeature.code = getDataReader["code"].ToString();
                        oFeature.category = getDataReader["category"].ToString();
                        oFeature.default_enabled_value = Convert.ToBoolean(getDataReader["default_enabled_value"].ToString());
                        // Set initial enabled state to default value
                        oFeature.bEnabledForTheGroup = oFeature.default_enabled_value;

                        oConfiguration.lstProductDetails[i].lstFeatures.Add(oFeature);
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }
                }

                // Now merge the data with the user configuration
                string strDisabledFeaturesList = "";
                // Extended data and disabled codes come from the first settings row, as in the
                // free-user builder, but no password policy fields are filled here.
                strSQL = "SELECT * FROM quatefen_configurations";
                MyCommand = new MySqlCommand(strSQL, connection);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // The switch is on the product id itself, so the id passed in both selects the
                    // product's features and picks which settings columns apply.
                    switch (nProductID)
                    {
                        case 10:
                            if (getDataReader["individual_user_essentials_configuration"] != null)
                            {
                                oConfiguration.feature_extended_conf_data = getDataReader["individual_user_essentials_configuration"].ToString();
                            }
                            if (getDataReader["disabled_features_for_individual_essentials"] != null)
                            {
                                strDisabledFeaturesList = getDataReader["disabled_features_for_individual_essentials"].ToString();
                            }
                            break;
                        case 16:
                            // Treat individual first version of the product (pricing) as a trial product
                            if (getDataReader["individual_user_trial_configuration"] != null)
                            {
                                oConfiguration.feature_extended_conf_data = getDataReader["individual_user_trial_configuration"].ToString();
                            }
                            if (getDataReader["disabled_features_trail"] != null)
                            {
                                strDisabledFeaturesList = getDataReader["disabled_features_trail"].ToString();
                            }
                            break;
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // Iterate the codes and disable the features if its available
                if (!string.IsNullOrEmpty(strDisabledFeaturesList))
                {
                    string[] arrCodes = strDisabledFeaturesList.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Disable only for selected products and features
                    foreach (string strCode in arrCodes)
                    {
                        string[] arrVal = strCode.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrVal.Length == 2)
                        {
                            long nNewProductID = Convert.ToInt64(arrVal[0]);
                            string strFeatureCode = arrVal[1];

                            for (int i = oConfiguration.lstProductDetails.Count - 1; i >= 0; i--)
                            {
                                if (nNewProductID == oConfiguration.lstProductDetails[i].product_id)
                                {
                                    for (int j = oConfiguration.lstProductDetails[i].lstFeatures.Count - 1; j >= 0; j--)
                                    {
                                        if (strFeatureCode.Equals(oConfiguration.lstProductDetails[i].lstFeatures[j].code))
                                        {
                                            if (oConfiguration.lstProductDetails[i].lstFeatures[j].code.Equals(strFeatureCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForTheGroup = false;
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
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return oConfiguration;
        }

        // This functions fetches all Collaboration Configuration for the sender along with the Personal Configuration information from the GWP database
        // Please do not copy and paste the same bit of code and expect it to work in other places, this functions is unique to the purpose.
        // All configuration information is based on this function; configuration and compilation happens in razor page from here
        public static string fnGetLicensingConfiguration(Int64 nKeysID, Int64 nCorporateID, MySqlConnection connection)
        {
            // Produces the base64 (UTF-8) JSON licensing configuration for one key, choosing a
            // builder by key type. key_type 1: an active individual license selects the individual
            // builder, otherwise a free-user builder is chosen by creation date and invited mode.
            // key_type 0: only migrated corporates get a configuration, either the user's own or a
            // merge across the user's groups. Any other key type returns an empty string. Every
            // result passes through fnSanitiseConfigurationForCollaboration.
            string strLicensingConfiguration = "";
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                // These defaults apply when the key has no keysdata row. Such a key is treated as
                // key_type 1, created at DateTime.MaxValue with invited mode 0, which keeps it off
                // the old-user path.
                string strUserGroup = "DEFAULT GROUP";
                int nUserType = 1;
                DateTime dtCreatedDateTime = DateTime.MaxValue;
                int nInvitedMode = 0;
                // Get user type information and group name

                strSQL = "SELECT * FROM keysdata WHERE keys_id=@keys_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@keys_id", nKeysID);

                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    nUserType = Convert.ToInt32(getDataReader["key_type"].ToString());
                    strUserGroup = getDataReader["user_group"].ToString();
                    // Convert.ToDateTime parses the column's string form using the current culture
                    // settings.
                    dtCreatedDateTime = Convert.ToDateTime(getDataReader["created"].ToString());

                    nInvitedMode = Convert.ToInt32(getDataReader["invited_mode"].ToString());
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                // A blank user_group becomes DEFAULT GROUP. The managed-user path splits this
                // string on commas and semicolons, so several groups can be listed.
                if (string.IsNullOrEmpty(strUserGroup.Trim()))
                {
                    strUserGroup = "DEFAULT GROUP";


                }

                // Individual users will fetch the individual configuration here
                if (nUserType == 1)
                {
                    // It means he is an individual paid licensed user
                    //company_name, url data and individual configurations should be stored in the settings file

                    bool bIndividualLicenseAvailable = false;
                    int nIndividualProductID = -1;
                    // Only a status 0 individual_license row counts, and the first such row
                    // supplies the product id.
                    strSQL = "SELECT * FROM individual_license WHERE keys_id=@keys_id and status=0";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@keys_id", nKeysID);
                    getDataReader = MyCommand.ExecuteReader();
                    if (getDataReader.Read())
                    {
                        bIndividualLicenseAvailable = true;
                        nIndividualProductID = Convert.ToInt32(getDataReader["product_id"].ToString());
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }

                    // This returns the configuration json for the corporate and its users
                    if (bIndividualLicenseAvailable == true)
                    {
                        // The individual builder takes the product id as int, so the value read
                        // from the license row is converted with Convert.ToInt32 above.
                        ProductLicensingConfiguration oConfiguration = fnGetUserProductInformationForIndividualUsers(nIndividualProductID, connection);
                        string strReturnData = oConfiguration.fnGetJSON();

                        // Universal Bugfix - To handle un-modified json data
                        strReturnData = fnSanitiseConfigurationForCollaboration(strReturnData);

                        strLicensingConfiguration = KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(strReturnData);
                    }
                    else
                    {
                        // This option is being chosen for the time being, to bring in backward compatibility
                        DateTime dtSwitchOver = DateTime.UtcNow;  // This is prd value instead of DateTime.MaxValue
                        // dtSwitchOver defaults to the current UTC time, so without a
                        // switch_over_date setting every key created before now counts as old. A
                        // configured date replaces that default; an unparsable one makes
                        // Convert.ToDateTime throw, which ends in the logged catch.
                        string strSwitchOverDate = ConfigReader.ConfigReader.fnReadWebConfigData("switch_over_date");
                        if (!string.IsNullOrEmpty(strSwitchOverDate))
                        {
                            dtSwitchOver = Convert.ToDateTime(strSwitchOverDate);
                        }

                        // If backward comaptibility is chosen also; but the cut off date is crossed; then you might need to provide the upgraded version of the json only.
                        if ((dtCreatedDateTime < dtSwitchOver)
                            && ((nInvitedMode != (int)E_INVITED_MODE.WORKSPACE) && (nInvitedMode != (int)E_INVITED_MODE.WORKSPACE_AND_EMAIL)) )
                        {
                            // Its OLD user and he needs the old configuration
                            // switch_over_date is in the past, so we know this is an old user

                            // Fetch Free user Product from Quatefen Configurations Table

                            int nProductForOldFreeUsers = -1;
                            // Reached for keys created before the switch-over whose invited mode
                            // is neither WORKSPACE nor WORKSPACE_AND_EMAIL. A key with either of
                            // those modes takes the new path below whatever its creation date, for
                            // example mode WORKSPACE with strMode "2".
                            strSQL = "SELECT product_for_old_free_users as productid FROM quatefen_configurations";
                            using (MyCommand = new MySqlCommand(strSQL, connection))
                            {
                                using (getDataReader = MyCommand.ExecuteReader())
                                {
                                    if (getDataReader.Read())
                                    {
                                        // getDataReader[0] is the aliased productid column. A
                                        // missing settings row leaves -1, which matches no product
                                        // and yields an empty product list.
                                        nProductForOldFreeUsers = Convert.ToInt32(getDataReader[0].ToString());
                                    }
                                }
                            }

                            if (getDataReader != null)
                            {
                                getDataReader.Close();
                                getDataReader = null;
                            }

                            // This returns the free user configuration
                            ProductLicensingConfiguration oConfiguration = fnGetFreeUserProductInformation(nProductForOldFreeUsers, connection, "0");
                            string strReturnData = oConfiguration.fnGetJSON();

                            // Universal Bugfix - To handle un-modified json data
                            strReturnData = fnSanitiseConfigurationForCollaboration(strReturnData);

                            strLicensingConfiguration = KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(strReturnData);
                        }
                        else
                        {
                            // New user with Work / Work and Email / Email only configurations, just get the right configuration for these lot


                            string strProduct = "product_for_free_users";
                            // strProduct names a column and is concatenated into the SQL; it can
                            // only be one of the three literals set here, chosen from the invited
                            // mode. strMode is chosen alongside it so that the product column and
                            // the settings columns stay paired.
                            string strMode = "1";
                            if (nInvitedMode == (int)E_INVITED_MODE.WORKSPACE)
                            {
                                strProduct = "product_for_free_workspace_only";
                                strMode = "2";
                            }
                            else if(nInvitedMode == (int)E_INVITED_MODE.WORKSPACE_AND_EMAIL)
                            {
                                strProduct = "product_for_free_workspace_and_email";
                                strMode = "3";
                            }

                            
                            


                            // Fetch Free user Product from Quatefen Configurations Table
                            
                            int nProductForFreeUsers = -1;
                            strSQL = "SELECT " + strProduct + " as productid FROM quatefen_configurations";
                            using (MyCommand = new MySqlCommand(strSQL, connection))
                            {
                                using (getDataReader = MyCommand.ExecuteReader())
                                {
                                    if (getDataReader.Read())
                                    {
                                        nProductForFreeUsers = Convert.ToInt32(getDataReader[0].ToString());
                                    }
                                }
                            }

                            if (getDataReader != null)
                            {
                                getDataReader.Close();
                                getDataReader = null;
                            }
                            
                            // This returns the free user configuration
                            ProductLicensingConfiguration oConfiguration = fnGetFreeUserProductInformation(nProductForFreeUsers, connection, strMode);
                            string strReturnData = oConfiguration.fnGetJSON();

                            // Universal Bugfix - To handle un-modified json data
                            strReturnData = fnSanitiseConfigurationForCollaboration(strReturnData);

                            strLicensingConfiguration = KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(strReturnData);
                        }
                    }
                }
                else if (nUserType == 0)
                {
                    // Managed user
                    // In this case you treat them as a one that belongs to a corporation and this is the limit of this code branch for nUserType==0

                    if (fnHasCorporateMigratedToNewLicensingModel(nCorporateID, connection) == true)
                    {
                        // [fnSanitiseConfigurationForCollaboration] - Universal Bugfix - This will work no matter for any types of license configurations
                        string strExtendedConfigurationJSON = fnGetAdditionalConfigurationForCorporateID(nCorporateID, connection);

                        // Reached only for migrated corporates, and the additional configuration
                        // read just above is merged after whichever builder runs below. The
                        // r_domain_keys flag picks the per-user path; otherwise the per-group path
                        // runs.
                        bool bIsUserAllowedOwnConfiguration = fnIsUserAllowedOwnConfiguration(nKeysID, connection);
                        if (bIsUserAllowedOwnConfiguration == true)
                        {
                            // Fetch the product that is allocated in the corp_license table so the individual configuration is returned
                            Int64 nProductID = fnGetProductIDAllocatedInLicenseForTheUser(nKeysID, connection);
                            // The per-user path reads the user's user_configuration row and may
                            // create it, and it uses only the product linked to the key.
                            ProductLicensingConfiguration oConfiguration = fnGetProductAndFeatureListAllocatedToThisUser(nCorporateID, nKeysID, nProductID, connection);
                            oConfiguration.fnMergeAdditionalConfiguration(strExtendedConfigurationJSON);
                            string strReturnJSONData = oConfiguration.fnGetJSON();

                            // Universal Bugfix - To handle un-modified json data
                            strReturnJSONData = fnSanitiseConfigurationForCollaboration(strReturnJSONData);

                            strLicensingConfiguration = KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(strReturnJSONData);
                        }
                        else
                        {
                            // Deserialise all group names, for each group name, append to the configuration. That api will handle multi-groups
                            Int64 nProductID = fnGetProductIDAllocatedInLicenseForTheUser(nKeysID, connection);
                            // Groups are split on commas and semicolons and trimmed. Each group
                            // builds a full corporate configuration, which may insert its
                            // corporate_group_configurations row.
                            ProductLicensingConfiguration Configuration = new ProductLicensingConfiguration();
                            string[] arrGroups = strUserGroup.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

                            for (int i = arrGroups.Length - 1; i >= 0; i--)
                            {
                                // Fetch the individual conf data portions from the corporate users side
                                string strGroupName = arrGroups[i];
                                strGroupName = strGroupName.Trim();
                                // The loop runs from the last listed group to the first, so the
                                // group listed first is processed last.
                                ProductLicensingConfiguration oConfiguration = fnGetProductAndFeatureListAllocatedToThisCorporateID(nCorporateID, strGroupName, connection);
                                for (int x = oConfiguration.lstProductDetails.Count - 1; x >= 0; x--)
                                {
                                    ProductAndFeatureDetails oProduct = oConfiguration.lstProductDetails[x];
                                    if (oProduct.product_id != nProductID)
                                    {
                                        // Products other than the user's licensed product are
                                        // dropped from each group's result before merging;
                                        // removing by index from the end keeps the remaining
                                        // indexes valid.
                                        oConfiguration.lstProductDetails.RemoveAt(x);
                                        continue;
                                    }
                                }

                                Configuration.fnMerge(oConfiguration);
                                // After each merge, lstProductDetails is replaced by that group's
                                // list, so the product list that remains is the one from the first
                                // listed group.
                                Configuration.lstProductDetails = oConfiguration.lstProductDetails;
                            }


                            Configuration.fnMergeAdditionalConfiguration(strExtendedConfigurationJSON);

                            string strReturnJSONData = Configuration.fnGetJSON();

                            // Universal Bugfix - To handle un-modified json data
                            strReturnJSONData = fnSanitiseConfigurationForCollaboration(strReturnJSONData);

                            strLicensingConfiguration = KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(strReturnJSONData);
                        }
                    }
                    else
                    {
                        // Use fnGetKeyTypeConfigurationForCorporateUsers on respective date. Currently we don't need to consider this as we don't support this on the current version of QuateFen.
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the key and corporate ids and swallowed, so callers
                // get an empty or partial string instead of an error.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LicensingFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "ID:" + nKeysID + ", CID:" + nCorporateID, "");
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return strLicensingConfiguration;
        }

        // [fnSanitiseConfigurationForCollaboration] - Universal Bugfix - This will work no matter for any types of license configurations
        public static string fnGetAdditionalConfigurationForCorporateID(Int64 nCorporateID, MySqlConnection connection)
        {
            // Returns additional_configurations from the corporate's corporate_configurations row
            // as stored. It returns an empty string when the row or the value is missing or the
            // query fails; errors are logged, not thrown.
            string strAdditionalConfigurationJSON = "";
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                strSQL = "SELECT additional_configurations FROM corporate_configurations WHERE user_master_id=@corporate_id";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@corporate_id", nCorporateID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    if (!DBNull.Value.Equals(getDataReader["additional_configurations"]))
                    {
                        strAdditionalConfigurationJSON = getDataReader["additional_configurations"].ToString();
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LicensingFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "CID:" + nCorporateID, "");
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return strAdditionalConfigurationJSON;
        }

        // Universal Bugfix - To handle un-modified json data
        private static string fnSanitiseConfigurationForCollaboration(string strReturnData)
        {
            // Makes sure the decoded feature_extended_conf_data contains an L11 section. When the
            // key is absent, it adds L11 with L11F6 and L11F7 set to the string "true", re-encodes
            // the section with fnConvertToBase64 and re-serialises the whole JSON. When L11
            // exists, or the extended data is empty, or the property is missing, the input string
            // is returned unchanged, formatting included.
            string strResult = strReturnData;

            try
            {
                // This code will add a default L11 value 
                // Check whether L11 exists
                JObject Data = JObject.Parse(strReturnData);
                // The input must parse as a JSON object. Parse errors are rethrown, and in
                // fnGetLicensingConfiguration they end in its logged catch.
                if (Data != null)
                {
                    if (Data["feature_extended_conf_data"] != null)
                    {
                        string strEncodedPersonalConf = Data["feature_extended_conf_data"].ToString();
                        string strDecodedPersonalConf = KHelperFunctions.KHelper.fnConvertFromBase64(strEncodedPersonalConf);

                        // An empty decoded string skips the L11 check, since JObject.Parse would
                        // reject it.
                        if (!string.IsNullOrEmpty(strDecodedPersonalConf))
                        {
                            JObject PersonalConf = JObject.Parse(strDecodedPersonalConf);
                            // Only the presence of the L11 key is tested; an existing L11 section
                            // is left as it is, even if it lacks L11F6 or L11F7.
                            if (PersonalConf["L11"] == null)
                            {
                                // Add L11F6 and L11F7
                                string sL11data = "{\"L11F6\": \"true\",\"L11F7\": \"true\"}";
                                // ToString on the JObject and then on Data emits indented JSON, so
                                // a sanitised configuration differs in whitespace from one that
                                // was left untouched.
                                PersonalConf.Add("L11", JObject.Parse(sL11data));

                                // Convert the object back to a string
                                strEncodedPersonalConf = PersonalConf.ToString();

                                // Set the updated string data back into json
                                Data["feature_extended_conf_data"] = KHelperFunctions.KHelper.fnConvertToBase64(strEncodedPersonalConf);

                                // Finally, convert the object back to a string and set it on the result
                                strResult = Data.ToString();
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }

            
            // strResult still holds the input unless the L11 section was added.
            return strResult;
        }

        // Returns the corporate level licensing configuration as base64 encoded json
        public static string fnGetLicensingCorporateConfiguration(Int64 nCorporateID, MySqlConnection connection, bool bLoadAllFeatures = false)
        {
            // Serialises the corporate-level configuration from
            // fnGetAllCorporateLevelProductAndFeatureS and returns it base64 (UTF-8) encoded;
            // errors are logged and give an empty string.
            string strLicensingConfiguration = "";
            MySqlDataReader getDataReader = null;

            try
            {
                ProductLicensingConfiguration oConfiguration = fnGetAllCorporateLevelProductAndFeatureS(nCorporateID, connection);

                oConfiguration.lstProductDetails = oConfiguration.lstProductDetails;

                string strReturnData = oConfiguration.fnGetJSON();
                strLicensingConfiguration = KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(strReturnData);

            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("fnGetLicensingCorporateConfiguration", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "CID:" + nCorporateID, "");
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return strLicensingConfiguration;
        }

        // Display all collaboration products but initially, those which are not allocated will be disabled
        public static ProductLicensingConfiguration fnGetAllCorporateLevelProductAndFeatureS(Int64 nCorporateMasterID, MySqlConnection connection)
        {
            // Builds the fullest corporate view: every feature of every product with an active
            // license row, with no corporate_level filter and no exclusion of barred codes. The
            // user_master disabled list then switches listed features off at both group and
            // corporate level. The collaboration and classification checks, fnGetCompanyDetails
            // and fnGetCompanyDetailsForDomain all read feature codes from this result.
            ProductLicensingConfiguration oConfiguration = new ProductLicensingConfiguration();
            oConfiguration.feature_extended_conf_data = "";
            oConfiguration.lstProductDetails = new List<ProductAndFeatureDetails>();
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;
            string strSQL = "";

            try
            {
                #region Fetch Product information

                strSQL = "SELECT DISTINCT product.product_id,description from corp_license,product WHERE corp_license.product_id=product.product_id and user_master_id=@user_master_id AND status=0";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@user_master_id", nCorporateMasterID);
                getDataReader = MyCommand.ExecuteReader();

                while (getDataReader.Read())
                {
                    ProductAndFeatureDetails oDetails = new ProductAndFeatureDetails();

                    oDetails.product_id = Convert.ToInt64(getDataReader["product_id"].ToString());
                    oDetails.description = getDataReader["description"].ToString();
                    oDetails.lstFeatures = new List<Features>();

                    oConfiguration.lstProductDetails.Add(oDetails);
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }

                #endregion

                #region Fetch Features allocated to the product and the merge with user conf data to update lstFeatures.bEnabledForTheGroup value and extended configuration

                // For every product fetch its features

                for (int i = 0; i < oConfiguration.lstProductDetails.Count; i++)
                {
                    Int64 nProductID = oConfiguration.lstProductDetails[i].product_id;
                    oConfiguration.lstProductDetails[i].lstFeatures = new List<Features>();

                    // Barred codes stay in the list here; they are reported as disabled through
                    // the flags below instead of being dropped.
                    strSQL = "SELECT * FROM product_features,features WHERE product_features.features_id=features.features_id AND product_features.product_id=@product_id";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@product_id", nProductID);

                    // Execute query and bind the feature details
                    getDataReader = MyCommand.ExecuteReader();
                    while (getDataReader.Read())
                    {
                        Features oFeature = new Features();

                        oFeature.feature_id = Convert.ToInt64(getDataReader["features_id"].ToString());
                        oFeature.name = getDataReader["name"].ToString();
                        oFeature.code = getDataReader["code"].ToString();
                        oFeature.category = getDataReader["category"].ToString();
                        oFeature.default_enabled_value = Convert.ToBoolean(getDataReader["default_enabled_value"].ToString());
                        // Set initial enabled state to default value
                        oFeature.bEnabledForTheGroup = oFeature.default_enabled_value;

                        oConfiguration.lstProductDetails[i].lstFeatures.Add(oFeature);
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }
                }

                // Now merge the data with the corporate configuration
                string strDisabledFeaturesList = "";
                // Fetch the disabled code from generic features table
                strDisabledFeaturesList = "";
                strSQL = "SELECT * FROM user_master WHERE user_master_id=@corporate_user_master_id ";
                MyCommand = new MySqlCommand(strSQL, connection);
                MyCommand.Parameters.AddWithValue("@corporate_user_master_id", nCorporateMasterID);
                getDataReader = MyCommand.ExecuteReader();
                if (getDataReader.Read())
                {
                    // Extended data is taken from user_master, and DBNull leaves it as the empty
                    // string set at the start.
                    if (!DBNull.Value.Equals(getDataReader["feature_extended_conf_data"]))
                    {
                        oConfiguration.feature_extended_conf_data = getDataReader["feature_extended_conf_data"].ToString();
                    }

                    if ((getDataReader["feature_disabled_list"]) != null)
                    {
                        strDisabledFeaturesList = getDataReader["feature_disabled_list"].ToString();
                    }
                }

                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }



                // Iterate the codes and disable the features if its available
                if (!string.IsNullOrEmpty(strDisabledFeaturesList))
                {
                    // Format -> <Product ID as string>|<Feature Code as string>,
                    string[] arrCodes = strDisabledFeaturesList.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Disable only for selected products and features
                    foreach (string strCode in arrCodes)
                    {
                        string[] arrVal = strCode.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (arrVal.Length == 2)
                        {
                            long nProductID = Convert.ToInt64(arrVal[0]);
                            string strFeatureCode = arrVal[1];

                            for (int i = oConfiguration.lstProductDetails.Count - 1; i >= 0; i--)
                            {
                                if (nProductID == oConfiguration.lstProductDetails[i].product_id)
                                {
                                    for (int j = oConfiguration.lstProductDetails[i].lstFeatures.Count - 1; j >= 0; j--)
                                    {
                                        if (strFeatureCode.Equals(oConfiguration.lstProductDetails[i].lstFeatures[j].code))
                                        {
                                            if (oConfiguration.lstProductDetails[i].lstFeatures[j].code.Equals(strFeatureCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForTheGroup = false;
                                                // Clearing bEnabledForCorporate is what
                                                // fnGetCompanyDetails tests, so a code listed in
                                                // feature_disabled_list switches off L1, L11, L16 or
                                                // L17 for collaboration.
                                                oConfiguration.lstProductDetails[i].lstFeatures[j].bEnabledForCorporate = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                #endregion
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            // No row is inserted here, so this builder has no side effects on the database.
            return oConfiguration;
        }

        // Helper function that process all codes beign received from the client
        public static string fnProcessCodes(List<string> lstCurrentCodes, string strChange, MySqlConnection connection)
        {

            // Applies a client's base64 JSON array of {id, value} changes to the caller's list of
            // disabled 'productId|code' entries, and returns the updated list joined with commas.
            // The list passed in is modified in place. A value of false adds the entry if it is
            // missing, true removes it if it is present, and other combinations leave the list
            // unchanged.
            string strDisabledFeaturesList = "";
            try
            {
                // The change payload must be base64 of a JSON array; a JSON object at the top
                // level makes JArray.Parse throw.
                string strDecodedChange = KHelperFunctions.KHelper.fnConvertFromBase64(strChange);

                // Parse the JSON and extract the changes to get the list of disabled features
                JArray oChangeObject = JArray.Parse(strDecodedChange);
                if (oChangeObject != null)
                {
                    for (int i = 0; i < oChangeObject.Count; i++)
                    {
                        if (oChangeObject[i] != null)
                        {
                            // Each element must have both id and value properties; a missing one
                            // makes ToString on null throw, and the exception is rethrown.
                            string sID = oChangeObject[i]["id"].ToString();
                            string sValue = oChangeObject[i]["value"].ToString();

                            // Decode it from Base64
                            if (!string.IsNullOrEmpty(sID))
                            {
                                sID = KHelperFunctions.KHelper.fnConvertFromBase64(sID);

                                // The decoded id must split on '_' into at least three non-empty
                                // parts: product description, feature description and code, so
                                // descriptions must not contain '_'. Example:
                                // "Workspace_Share_L11" where that product description maps to id
                                // 7 gives "7|L11". Fewer than three parts throws.
                                string[] strProdAndFeatureCode = sID.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);

                                string strProduct = strProdAndFeatureCode[0];
                                string strFeatureDescription = strProdAndFeatureCode[1];
                                string strFeatureCode = strProdAndFeatureCode[2];

                                // Each element costs one product lookup; an unknown description
                                // yields -1 and therefore an entry of the form "-1|code".
                                long nProductID = fnGetProductID(strProduct, connection);

                                string strProductAndCode = nProductID.ToString() + "|" + strFeatureCode;
                                bool bCodeAvailableInCurrentList = false;
                                foreach (string strCurrentCode in lstCurrentCodes)
                                {
                                    // Membership is tested with exact, case-sensitive string
                                    // equality, while the removal below compares ignoring case;
                                    // removal only runs once the exact test has found the entry.
                                    if (strCurrentCode == strProductAndCode)
                                    {
                                        bCodeAvailableInCurrentList = true;
                                        break;
                                    }
                                }

                                // sValue must read "true" or "false" in any case; other text makes
                                // Convert.ToBoolean throw.
                                if (Convert.ToBoolean(sValue) == false)
                                {
                                    if (bCodeAvailableInCurrentList == false)
                                    {
                                        // Then add the item else ignore
                                        lstCurrentCodes.Add(strProductAndCode);
                                    }
                                    else
                                    {
                                        // No action needed, ignore
                                    }
                                }
                                else
                                {
                                    if (bCodeAvailableInCurrentList == false)
                                    {
                                        // Ignore
                                    }
                                    else
                                    {
                                        // Then remove
                                        for (int j = lstCurrentCodes.Count - 1; j >= 0; j--)
                                        {
                                            if (lstCurrentCodes[j].Equals(strProductAndCode, StringComparison.OrdinalIgnoreCase))
                                            {
                                                lstCurrentCodes.RemoveAt(j);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }

                    // string.Join on an empty list returns an empty string, so re-enabling every
                    // feature clears the stored list.
                    strDisabledFeaturesList = string.Join(",", lstCurrentCodes);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return strDisabledFeaturesList;
        }

        #region Classification

        /// <summary>
        /// Returns the corporate's classification value from corporate_configurations when L8 is
        /// available to it, otherwise an empty string. Errors are logged, and the result is
        /// whatever had been read before the failure.
        /// </summary>
        public static string fnGetCorporateClassificationConfiguration(long nCorporateID, MySqlConnection connection)
        {
            string strResult = "";
            string strSQL = "";
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;

            try
            {
                // Licensed Dependency that checks whether the corporate has licensed QuateFen Secure Classification or not
                if (fnIsClassificationAllowedForThisCorporateAccount(nCorporateID, connection) == true)
                {
                    // Only the first corporate_configurations row is read, and a NULL
                    // classification leaves the empty result.
                    strSQL = "SELECT classification from corporate_configurations WHERE user_master_id=@user_master_id";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@user_master_id", nCorporateID);
                    getDataReader = MyCommand.ExecuteReader();
                    if (getDataReader.Read())
                    {
                        if (!DBNull.Value.Equals(getDataReader["classification"]))
                        {
                            strResult = getDataReader["classification"].ToString();
                        }
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("fnGetCorporateClassificationConfiguration", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "CID:" + nCorporateID, "");
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return strResult;
        }

        /// <summary>
        /// Reports whether at least one licensed product of the corporate has an L8 feature that is
        /// not barred for that same product. Example: products 3 and 5 both carry L8 and the list
        /// holds "3|L8": product 5 keeps L8, so the result is true; with "3|L8,5|L8" the result is
        /// false. Errors are logged and give false.
        /// </summary>
        public static bool fnIsClassificationAllowedForThisCorporateAccount(long nUserID, MySqlConnection connection)
        {
            bool bResult = false;

            try
            {
                List<string> listOfNonAllowedFeatures = fnGetListOfNonAllowedLicenseCodes(nUserID, connection);
                List<bool> bFeaturesAreAvaiable = new List<bool>();
                // The full corporate view is used here, so L8 is found even when it is barred or
                // disabled; the barred list is checked separately below.
                ProductLicensingConfiguration oConfiguration = fnGetAllCorporateLevelProductAndFeatureS(nUserID, connection);
                foreach (ProductAndFeatureDetails oProductDetails in oConfiguration.lstProductDetails)
                {
                    bool bAvailable = false;
                    // Now we must check for L8
                    foreach (Features oFeature in oProductDetails.lstFeatures)
                    {
                        // The code match is exact and case-sensitive, and the barred list is
                        // checked per product, comparing the numeric product part with this
                        // product's id.
                        if (oFeature.code == "L8")
                        {
                            bAvailable = true;
                            for (int i = 0; i < listOfNonAllowedFeatures.Count; i++)
                            {
                                if (!string.IsNullOrEmpty(listOfNonAllowedFeatures[i]))
                                {
                                    string[] arrVal = listOfNonAllowedFeatures[i].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (arrVal.Length == 2)
                                    {
                                        if (arrVal[1] == "L8")
                                        {
                                            // A non-numeric product part throws here, and the
                                            // logged catch then returns false for the whole
                                            // corporate.
                                            if (Convert.ToInt64(arrVal[0]) == oProductDetails.product_id)
                                            {
                                                bAvailable = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // One availability value is kept per product, and the result becomes true as
                    // soon as any of them is true.
                    bFeaturesAreAvaiable.Add(bAvailable);
                }

                foreach (bool bAvailable in bFeaturesAreAvaiable)
                {
                    if (bAvailable == true)
                    {
                        bResult = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("fnIsClassificationAllowedForThisCorporateAccount", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "CID:" + nUserID, "");
            }


            return bResult;
        }

        #endregion

        #region Collaboration

        /// <summary>
        /// Returns the corporate's secure collaboration JSON when L11 is available to it, otherwise
        /// the web config default encoded with the UTF-8 base64 helper. Stored values are returned
        /// as they are, without encoding.
        /// </summary>
        public static string fnGetCorporateSecureCollaborationConfiguration(long nCorporateID, MySqlConnection connection)
        {
            string strResult = "";
            string strSQL = "";
            MySqlCommand MyCommand = null;
            MySqlDataReader getDataReader = null;

            try
            {
                // If corporate id is -1 then we need to translate as quatefen workspace apply to the user
                if (nCorporateID == -1)
                {
                    // Check with quatefenworkspace.com to see whether the user exists in the table
                    strSQL = "select user_master_id from domains WHERE domain='quatefenworkspace.com';";
                    // An id of -1 is replaced by the corporate behind the fixed workspace domain
                    // literal. If that domain has no row, -1 stays, the availability check below
                    // finds no products, and the default is used.
                    using (MyCommand = new MySqlCommand(strSQL, connection))
                    {
                        using (getDataReader = MyCommand.ExecuteReader())
                        {
                            if (getDataReader.Read())
                            {
                                nCorporateID = Convert.ToInt64(getDataReader["user_master_id"].ToString());
                            }
                            
                        }
                    }
                }

                // Licensed Dependency that checks whether the corporate has licensed QuateFen Secure Collaboration or not
                if (fnIsSecureCollaborationAllowedForThisCorporateAccount(nCorporateID, connection) == true)
                {
                    // Only the first corporate_configurations row is read, and a NULL value falls
                    // through to the default below.
                    strSQL = "SELECT secure_collaboration_json from corporate_configurations WHERE user_master_id=@user_master_id";
                    MyCommand = new MySqlCommand(strSQL, connection);
                    MyCommand.Parameters.AddWithValue("@user_master_id", nCorporateID);
                    getDataReader = MyCommand.ExecuteReader();
                    if (getDataReader.Read())
                    {
                        if (!DBNull.Value.Equals(getDataReader["secure_collaboration_json"]))
                        {
                            strResult = getDataReader["secure_collaboration_json"].ToString();
                        }
                    }

                    if (getDataReader != null)
                    {
                        getDataReader.Close();
                        getDataReader = null;
                    }
                }

                // The default also covers a corporate with L11 whose stored JSON is NULL or empty.
                // An exception before this line skips the fallback, so the method then returns an
                // empty string.
                if (string.IsNullOrEmpty(strResult))
                {
                    strResult = ConfigReader.ConfigReader.fnReadWebConfigData("default_corporate_collab_settings");
                    strResult = KHelperFunctions.KHelper.fnConvertToBase64ForUTF8(strResult);
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("fnGetCorporateSecureCollaborationConfiguration", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "CID:" + nCorporateID, "");
            }
            finally
            {
                if (getDataReader != null)
                {
                    getDataReader.Close();
                    getDataReader = null;
                }
            }

            return strResult;
        }

        /// <summary>
        /// Applies the classification rule to L11 instead: true when any licensed product carries
        /// L11 without a matching 'productId|L11' entry in the corporate's disabled list. Errors
        /// are logged and give false.
        /// </summary>
        public static bool fnIsSecureCollaborationAllowedForThisCorporateAccount(long nUserID, MySqlConnection connection)
        {
            bool bResult = false;

            try
            {
                List<string> listOfNonAllowedFeatures = fnGetListOfNonAllowedLicenseCodes(nUserID, connection);
                List<bool> bFeaturesAreAvaiable = new List<bool>();

                // The check looks only at codes in the full corporate view, not at the enabled
                // flags, so a feature's default value has no effect on the answer.
                ProductLicensingConfiguration oConfiguration = fnGetAllCorporateLevelProductAndFeatureS(nUserID, connection);
                foreach (ProductAndFeatureDetails oProductDetails in oConfiguration.lstProductDetails)
                {
                    bool bAvailable = false;
                    // Now we must check for L11
                    foreach (Features oFeature in oProductDetails.lstFeatures)
                    {
                        if (oFeature.code == "L11")
                        {
                            bAvailable = true;
                            for (int i = 0; i < listOfNonAllowedFeatures.Count; i++)
                            {
                                if (!string.IsNullOrEmpty(listOfNonAllowedFeatures[i]))
                                {
                                    string[] arrVal = listOfNonAllowedFeatures[i].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (arrVal.Length == 2)
                                    {
                                        if (arrVal[1] == "L11")
                                        {
                                            // Example: list "5|L11" with L11 in products 5 and 6
                                            // leaves product 6 available, so the corporate is
                                            // still allowed.
                                            if (Convert.ToInt64(arrVal[0]) == oProductDetails.product_id)
                                            {
                                                bAvailable = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    bFeaturesAreAvaiable.Add(bAvailable);
                }

                foreach (bool bAvailable in bFeaturesAreAvaiable)
                {
                    if (bAvailable == true)
                    {
                        bResult = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LicensingFunctions", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "CID:" + nUserID, "");
            }


            return bResult;
        }

        #endregion

        #endregion
    }
}
