/*
 * Tests GWPSecureService.LicensingFunctions against rows it writes to the shared repository. Each
 * test calls fnOpen, which deletes the test ids and inserts the full fixture again, so one test's
 * updates never reach the next. Configurations come back as base64 JSON and are read with
 * Json.NET. The service-style calls take encrypted parameter XML and return a gwp XML whose data
 * is decrypted with the exchange key. Feature lists are flattened into
 * "product:code=group/corporate" strings, so one assertion covers a whole list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using GWPSecureService;
using KSecure;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace KHelperFunctions.Tests
{
    /// <summary>
    /// Licensing functions of GWPSecureService.LicensingFunctions on rows the tests put in (ids 9090xx, product 10,
    /// e-mails lic-*). A corporate "LIC Corp" (909001) with two active licences (Enterprise, Workspace), an
    /// expired one, groups "LIC Sales" and "LIC Ops"; a corporate "LIC Small" (909002, not migrated, a product
    /// without L8/L11); managed, free (e-mail, old, workspace) and individual (Essentials) users.
    /// </summary>
    [Collection("Library")]
    public class LicensingTests
    {
        #region Data
        /// <summary>
        /// Base64 shorthand for the JSON columns that are stored encoded.
        /// </summary>
        private static string B64(string s) { return KHelper.fnConvertToBase64(s); }

        private static MySqlConnection fnOpen()
        {
            TestFolders.fnGet("logs");
            // The caller owns the open connection and disposes it through its using block.
            MySqlConnection connection = new MySqlConnection(GlobalSettings.MasterConnectionStringForSharedRepository);
            connection.Open();
            // The deletes come before the inserts so every run starts from the same rows.
            // quatefen_configurations is emptied whole, leaving only the row inserted below.
            // Disabled lists hold "product_id|code" entries; for example, "909002|L16" disables
            // Editing of LIC Workspace for LIC Corp. In corp_license, status 1 marks LIC Expired,
            // and the other licences have status 0.
            string[] arrSQL =
            {
                "DELETE FROM product WHERE product_id IN (10,909001,909002,909003,909004,909005,909006)",
                "DELETE FROM features WHERE features_id BETWEEN 909001 AND 909009",
                "DELETE FROM product_features WHERE product_id IN (10,909001,909002,909003,909004,909005,909006)",
                "DELETE FROM user_master WHERE user_master_id IN (909001,909002)",
                "DELETE FROM domains WHERE domain_id IN (909001,909002)",
                "DELETE FROM onsite_configuration WHERE user_master_id IN (909001,909002)",
                "DELETE FROM corporate_configurations WHERE user_master_id IN (909001,909002)",
                "DELETE FROM corporate_group_configurations WHERE corporate_user_master_id IN (909001,909002)",
                "DELETE FROM corp_license WHERE license_id IN (909001,909002,909003,909004)",
                "DELETE FROM license_keys WHERE keys_id BETWEEN 909001 AND 909009",
                "DELETE FROM keysdata WHERE keys_id BETWEEN 909001 AND 909009",
                "DELETE FROM r_domain_keys WHERE keys_id BETWEEN 909001 AND 909009",
                "DELETE FROM user_configuration WHERE keys_id BETWEEN 909001 AND 909009",
                "DELETE FROM individual_license WHERE keys_id BETWEEN 909001 AND 909009",
                "DELETE FROM token_transactions WHERE token='lic-token'",
                "DELETE FROM transactions WHERE owner_identity LIKE 'lic-%'",
                "DELETE FROM quatefen_configurations",
                "INSERT INTO product (product_id, description) VALUES (909001,'LIC Enterprise'),(909002,'LIC Workspace'),(909003,'LIC Expired'),(909004,'LIC Free'),(909005,'LIC Free Workspace'),(909006,'LIC Free Old'),(10,'LIC Essentials')",
                "INSERT INTO features (features_id, name, code, category, default_enabled_value, corporate_level) VALUES " +
                    "(909001,'Secure Email','L1','Email',1,0),(909002,'Digital Signature','L17','Email',1,0),(909003,'Classification','L8','Corporate',1,1)," +
                    "(909004,'Workspace','L11','Corporate',1,1),(909005,'Editing','L16','Corporate',1,1),(909006,'Timeout','G','General',0,0)",
                "INSERT INTO product_features (product_id, features_id) VALUES (909001,909001),(909001,909006),(909001,909003),(909001,909004)," +
                    "(909002,909001),(909002,909004),(909002,909005),(909003,909001),(909004,909001),(909004,909002),(909005,909001),(909005,909002),(909006,909001),(10,909001),(10,909002)",
                "INSERT INTO user_master (user_master_id, loginid, company_name, ishybrid, migrated_to_new_version_of_licensing, feature_disabled_list, feature_extended_conf_data) VALUES " +
                    "(909001,'lic-admin@lic-corp.test','LIC Corp',1,1,'909002|L16','" + B64("{\"G\":{\"GF1\":\"30\"}}") + "'),(909002,'lic-admin@lic-small.test','LIC Small',0,0,'',NULL)",
                "INSERT INTO domains (domain_id, user_master_id, domain) VALUES (909001,909001,'lic-corp.test'),(909002,909002,'lic-small.test')",
                "INSERT INTO onsite_configuration (user_master_id, gms_point_url, oo_url) VALUES (909001,'http://127.0.0.1/gms','http://127.0.0.1/oo')",
                "INSERT INTO corporate_configurations (user_master_id, additional_configurations, classification, secure_collaboration_json) VALUES " +
                    "(909001,'" + B64("{\"L5\":{\"L5F1\":\"[LIC]\"}}") + "','LIC-CLASS','LIC-COLLAB'),(909002,NULL,'SMALL-CLASS','SMALL-COLLAB')",
                "INSERT INTO corporate_group_configurations (corporate_user_master_id, group_name, disabled_feature_codes, feature_extended_conf_data) VALUES " +
                    "(909001,'LIC Sales','909001|L1','" + B64("{\"G\":{\"GF1\":\"60\"}}") + "'),(909001,'LIC Ops','','" + B64("{\"L6\":{\"L6F1\":\"ops\"}}") + "')",
                "INSERT INTO corp_license (license_id, user_master_id, product_id, status) VALUES (909001,909001,909001,0),(909002,909001,909002,0),(909003,909001,909003,1),(909004,909002,909006,0)",
                "INSERT INTO keysdata (keys_id, email, key_type, user_group, created, invited_mode) VALUES " +
                    "(909001,'lic-managed@lic-corp.test',0,'LIC Sales,LIC Ops',NOW(),0),(909002,'lic-own@lic-corp.test',0,'LIC Sales',NOW(),0)," +
                    "(909003,'lic-free@lic-free.test',1,'',NOW(),0),(909004,'lic-old@lic-free.test',1,'','2019-06-01',0)," +
                    "(909005,'lic-ws@lic-free.test',1,'',NOW(),1),(909006,'lic-indiv@lic-indiv.test',1,'',NOW(),0)",
                "INSERT INTO r_domain_keys (domain_id, keys_id, allow_personal_configuration) VALUES (909001,909001,0),(909001,909002,1)",
                "INSERT INTO license_keys (license_id, keys_id) VALUES (909001,909001),(909002,909002)",
                "INSERT INTO user_configuration (keys_id, feature_extended_conf_data, disabled_feature_codes) VALUES (909002,'" + B64("{\"L6\":{\"L6F1\":\"own\"}}") + "','909002|L1')",
                "INSERT INTO individual_license (keys_id, product_id, status) VALUES (909006,10,0)",
                "INSERT INTO token_transactions (user_master_id, token) VALUES (909001,'lic-token')",
                "INSERT INTO transactions (owner_identity, group_name, shared_with) VALUES ('lic-managed@lic-corp.test','g','lic-partner@lic-partner.test')",
                "INSERT INTO quatefen_configurations (product_for_old_free_users, product_for_free_users, product_for_free_workspace_only, product_for_free_workspace_and_email, " +
                    "individual_user_license_configuration_old, disabled_features_for_old_free_users, individual_user_license_configuration, disabled_features_for_free_users, " +
                    "individual_user_license_configuration_free_workspace_only, disabled_features_for_free_workspace_only, individual_user_license_configuration_free_workspace_and_email, " +
                    "disabled_features_for_free_workspace_and_email, individual_user_essentials_configuration, disabled_features_for_individual_essentials, password_expiry_days) VALUES " +
                    "(909006,909004,909005,909005,'" + B64("{\"M\":\"old\"}") + "','909006|L1','" + B64("{\"M\":\"free\"}") + "','','" + B64("{\"M\":\"ws\"}") + "','909005|L17','" +
                    B64("{\"M\":\"wse\"}") + "','','" + B64("{\"M\":\"ess\"}") + "','10|L17',90)"
            };
            // Each statement runs separately on one connection, which is returned still open.
            foreach (string strSQL in arrSQL)
            {
                new MySqlCommand(strSQL, connection).ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>
        /// Used for updates inside a test; they last until the next fnOpen.
        /// </summary>
        private static void fnExec(MySqlConnection connection, string strSQL)
        {
            new MySqlCommand(strSQL, connection).ExecuteNonQuery();
        }

        /// <summary>The user's configuration as JSON, its extended data decoded.</summary>
        private static JObject fnUserConfiguration(long nKeysID, long nCorporateID, MySqlConnection connection)
        {
            // The configuration is base64 of UTF-8 JSON. Its feature_extended_conf_data is itself
            // base64 JSON, so it is decoded in place to be indexed like the rest.
            JObject oJSON = JObject.Parse(KHelper.fnConvertFromBase64ForUTF8(LicensingFunctions.fnGetLicensingConfiguration(nKeysID, nCorporateID, connection)));
            oJSON["feature_extended_conf_data"] = JObject.Parse(KHelper.fnConvertFromBase64(oJSON["feature_extended_conf_data"].ToString()));
            return oJSON;
        }

        /// <summary>"product:code=group/corporate" per feature, e.g. "LIC Free:L17=True/True".</summary>
        private static string fnFeatures(JObject oJSON)
        {
            // Each feature of each product gives one token, group flag first, for example "LIC
            // Enterprise:L1=False/True". Tokens are joined by spaces in the returned order.
            return string.Join(" ", oJSON["products"].SelectMany(p => p["features"].Select(f =>
                p["description"] + ":" + f["code"] + "=" + f["bEnabledForTheGroup"] + "/" + f["bEnabledForCorporate"])));
        }

        /// <summary>
        /// The same format, built from the typed result of
        /// fnGetCorporateLevelProductAndFeatureListAllocated.
        /// </summary>
        private static string fnFeatures(ProductLicensingConfiguration oConfiguration)
        {
            return string.Join(" ", oConfiguration.lstProductDetails.SelectMany(p => p.lstFeatures.Select(f =>
                p.description + ":" + f.code + "=" + f.bEnabledForTheGroup + "/" + f.bEnabledForCorporate)));
        }

        /// <summary>The decrypted data of a gwp return XML.</summary>
        private static string fnReturnData(string strReturnXML)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strReturnXML);
            // The result must be "true". The data is base64 of text encrypted with the exchange
            // key, and the assertion requires that decryption succeeds.
            Assert.Equal("true", xmlDoc.SelectSingleNode("/gwp/result").InnerText);
            string strData = "";
            Assert.True(SymmIOS.Decrypt(KHelper.fnConvertFromBase64(xmlDoc.SelectSingleNode("/gwp/data").InnerText), Constants.IOSEXCHANGE, ref strData));
            return strData;
        }

        private static string fnParameters(string strInner)
        {
            // The inner XML is wrapped in gwp/parameters, encrypted with the exchange key and
            // placed in an outer parameters element, the form the collaboration functions take.
            return "<parameters>" + SymmIOS.Encrypt("<gwp><parameters>" + strInner + "</parameters></gwp>", Constants.IOSEXCHANGE) + "</parameters>";
        }
        #endregion

        #region User configuration
        [Fact]
        public void ManagedUserConfigurationFollowsLicenceGroupsAndCorporate()
        {
            using (MySqlConnection connection = fnOpen())
            {
                // Groups "LIC Sales,LIC Ops": licensed product only, first group's disabled codes, all groups' and the corporate's extended data.
                JObject oJSON = fnUserConfiguration(909001, 909001, connection);
                // Key 909001 is licensed LIC Enterprise, which has L1, G, L8 and L11. Only L1 and
                // G appear, because L8 and L11 are corporate-level features. L1 is False for the
                // group since LIC Sales disables "909001|L1". GF1 is 60 from LIC Sales rather than
                // the corporate's 30, "ops" comes from LIC Ops and L5 comes from the corporate's
                // additional configuration. L11F6 is in no fixture row.
                Assert.Equal("LIC Enterprise:L1=False/True LIC Enterprise:G=False/True", fnFeatures(oJSON));
                JObject oExt = (JObject)oJSON["feature_extended_conf_data"];
                Assert.Equal("60", (string)oExt["G"]["GF1"]);
                Assert.Equal("ops", (string)oExt["L6"]["L6F1"]);
                Assert.Equal("[LIC]", (string)oExt["L5"]["L5F1"]);
                Assert.Equal("true", (string)oExt["L11"]["L11F6"]);

                // Allowed own configuration: the user's licensed product and user_configuration.
                oJSON = fnUserConfiguration(909002, 909001, connection);
                Assert.Equal("LIC Workspace:L1=False/True", fnFeatures(oJSON));
                Assert.Equal("own", (string)oJSON["feature_extended_conf_data"]["L6"]["L6F1"]);
                Assert.Equal("[LIC]", (string)oJSON["feature_extended_conf_data"]["L5"]["L5F1"]);

                // A group without configuration gets its default row; a corporate not migrated gives nothing.
                fnExec(connection, "UPDATE keysdata SET user_group='LIC New' WHERE keys_id=909001");
                Assert.Equal("LIC Enterprise:L1=True/True LIC Enterprise:G=False/True", fnFeatures(fnUserConfiguration(909001, 909001, connection)));
                Assert.Equal(1L, new MySqlCommand("SELECT COUNT(*) FROM corporate_group_configurations WHERE corporate_user_master_id=909001 AND group_name='LIC New'", connection).ExecuteScalar());
                // Corporate 909002 has migrated_to_new_version_of_licensing 0, so the
                // configuration is an empty string.
                Assert.Equal("", LicensingFunctions.fnGetLicensingConfiguration(909001, 909002, connection));
            }
        }

        [Fact]
        public void FreeAndIndividualUsersGetTheirProductConfiguration()
        {
            using (MySqlConnection connection = fnOpen())
            {
                // -1 means no corporate. Key 909003 has key_type 1, invited_mode 0 and a current
                // creation time, so it gets product_for_free_users (909004, LIC Free). Nothing is
                // disabled for free users, so both features are True. The 90 comes from
                // password_expiry_days.
                JObject oJSON = fnUserConfiguration(909003, -1, connection);
                Assert.Equal("LIC Free:L1=True/True LIC Free:L17=True/True", fnFeatures(oJSON));
                Assert.Equal("free", (string)oJSON["feature_extended_conf_data"]["M"]);
                Assert.Equal("90", (string)oJSON["password_expiry_days"]);
                Assert.Contains("password_policy_minimum_length", KHelper.fnConvertFromBase64((string)oJSON["password_policy"]));

                // Created before switch_over_date and invited by e-mail: the old free configuration.
                oJSON = fnUserConfiguration(909004, -1, connection);
                Assert.Equal("LIC Free Old:L1=False/True", fnFeatures(oJSON));
                Assert.Equal("old", (string)oJSON["feature_extended_conf_data"]["M"]);

                // Invited to the workspace: the workspace product with its own configuration and disabled codes.
                oJSON = fnUserConfiguration(909005, -1, connection);
                Assert.Equal("LIC Free Workspace:L1=True/True LIC Free Workspace:L17=False/True", fnFeatures(oJSON));
                Assert.Equal("ws", (string)oJSON["feature_extended_conf_data"]["M"]);
                fnExec(connection, "UPDATE keysdata SET invited_mode=2 WHERE keys_id=909005");
                Assert.Equal("wse", (string)fnUserConfiguration(909005, -1, connection)["feature_extended_conf_data"]["M"]);

                // Individual licence (Essentials); an expired one falls back to the free configuration.
                oJSON = fnUserConfiguration(909006, -1, connection);
                Assert.Equal("LIC Essentials:L1=True/True LIC Essentials:L17=False/True", fnFeatures(oJSON));
                Assert.Equal("ess", (string)oJSON["feature_extended_conf_data"]["M"]);
                fnExec(connection, "UPDATE individual_license SET status=1 WHERE keys_id=909006");
                Assert.Equal("free", (string)fnUserConfiguration(909006, -1, connection)["feature_extended_conf_data"]["M"]);

                // Free licence holder: L17 enabled in the user's configuration.
                Assert.True(LicensingFunctions.fnIsUserFreeLicenseHolder("909003", connection));
                Assert.False(LicensingFunctions.fnIsUserFreeLicenseHolder("909004", connection));
                Assert.False(LicensingFunctions.fnIsUserFreeLicenseHolder("909001", connection));
            }
        }
        #endregion

        #region Corporate configuration
        [Fact]
        public void CorporateConfigurationListsActiveLicencesWithDisabledFeatures()
        {
            using (MySqlConnection connection = fnOpen())
            {
                // Only licences with status 0 are listed, so LIC Expired is absent.
                // Corporate-level features are included here, and L16 is False/False through the
                // corporate's "909002|L16". The extended data is user_master's own, with GF1 at
                // 30.
                JObject oJSON = JObject.Parse(KHelper.fnConvertFromBase64ForUTF8(LicensingFunctions.fnGetLicensingCorporateConfiguration(909001, connection)));
                Assert.Equal("LIC Enterprise:L1=True/True LIC Enterprise:G=False/True LIC Enterprise:L8=True/True LIC Enterprise:L11=True/True " +
                    "LIC Workspace:L1=True/True LIC Workspace:L11=True/True LIC Workspace:L16=False/False", fnFeatures(oJSON));
                Assert.Equal("{\"G\":{\"GF1\":\"30\"}}", KHelper.fnConvertFromBase64((string)oJSON["feature_extended_conf_data"]));

                // Only corporate-level features that are not disabled are listed, so LIC Workspace
                // keeps L11 and loses L16.
                ProductLicensingConfiguration oConfiguration = LicensingFunctions.fnGetCorporateLevelProductAndFeatureListAllocated(909001, connection);
                Assert.Equal("LIC Enterprise:L8=True/True LIC Enterprise:L11=True/True LIC Workspace:L11=True/True", fnFeatures(oConfiguration));

                // The value comes from corporate_configurations.additional_configurations. A NULL
                // there gives an empty string.
                Assert.Equal("{\"L5\":{\"L5F1\":\"[LIC]\"}}", KHelper.fnConvertFromBase64(LicensingFunctions.fnGetAdditionalConfigurationForCorporateID(909001, connection)));
                Assert.Equal("", LicensingFunctions.fnGetAdditionalConfigurationForCorporateID(909002, connection));

                // A description or feature name with quotes and a backslash comes back as it is
                fnExec(connection, "UPDATE product SET description='LIC \"Enterprise\" \\\\ Edition' WHERE product_id=909001");
                fnExec(connection, "UPDATE features SET name='Secure \"Email\"' WHERE features_id=909001");
                oJSON = JObject.Parse(KHelper.fnConvertFromBase64ForUTF8(LicensingFunctions.fnGetLicensingCorporateConfiguration(909001, connection)));
                Assert.Equal("LIC \"Enterprise\" \\ Edition", (string)oJSON["products"][0]["description"]);
                Assert.Equal("Secure \"Email\"", (string)oJSON["products"][0]["features"][0]["name"]);
            }
        }

        [Fact]
        public void LookupsAnswerFromTheRows()
        {
            using (MySqlConnection connection = fnOpen())
            {
                // A product name or address that is not found gives -1.
                Assert.Equal(909002, LicensingFunctions.fnGetProductID("LIC Workspace", connection));
                Assert.Equal(-1, LicensingFunctions.fnGetProductID("LIC None", connection));
                Assert.Equal(909001, LicensingFunctions.fnGetKeysIDForEmailAddress("lic-managed@lic-corp.test", connection));
                Assert.Equal(-1, LicensingFunctions.fnGetKeysIDForEmailAddress("lic-nobody@lic-corp.test", connection));
                Assert.True(LicensingFunctions.fnIsUserAllowedOwnConfiguration(909002, connection));
                Assert.False(LicensingFunctions.fnIsUserAllowedOwnConfiguration(909001, connection));
                Assert.Equal(909002, LicensingFunctions.fnGetProductIDAllocatedInLicenseForTheUser(909002, connection));
                // Key 909003 has no license_keys row, and the result is then 1, not -1.
                Assert.Equal(1, LicensingFunctions.fnGetProductIDAllocatedInLicenseForTheUser(909003, connection));
                Assert.True(LicensingFunctions.fnHasCorporateMigratedToNewLicensingModel(909001, connection));
                Assert.False(LicensingFunctions.fnHasCorporateMigratedToNewLicensingModel(909002, connection));
                // The corporate's feature_disabled_list comes back as its separate entries.
                Assert.Equal(new List<string> { "909002|L16" }, LicensingFunctions.fnGetListOfNonAllowedLicenseCodes(909001, connection));

                // The answer is gwp XML: "1" for the key_type 0 managed user and "0" for the
                // key_type 1 free user. An unknown address gives an empty string rather than XML.
                Assert.Equal("1", fnReturnData(LicensingFunctions.fnGetUserType("lic-managed@lic-corp.test")));
                Assert.Equal("0", fnReturnData(LicensingFunctions.fnGetUserType("lic-free@lic-free.test")));
                Assert.Equal("", LicensingFunctions.fnGetUserType("lic-nobody@lic-corp.test"));
            }
        }
        #endregion

        #region Features
        [Fact]
        public void FeaturesDataIsValidatedAgainstItsLimits()
        {
            // The placeholders are filled with string.Replace, since the braces of the JSON would
            // break string.Format.
            string strPolicy = "\"Pwd_Complexity\":{\"password_policy_minimum_length\":\"{0}\",\"password_policy_upper_case_length\":\"{1}\",\"password_policy_lower_case_length\":\"1\"," +
                "\"password_policy_non_alpha_numeric_length\":\"0\",\"password_policy_numeric_length\":\"1\",\"password_expiry_days\":\"90\"}";
            string strError;
            // Timeout 30, minimum length 12, upper case 1, a non-empty L5F1 and L1F7 as base64 of
            // "5" all pass.
            string strGood = "{\"G\":{\"GF1\":\"30\"}," + strPolicy.Replace("{0}", "12").Replace("{1}", "1") + ",\"L5\":{\"L5F1\":\"[S]\"},\"L1\":{\"L1F7\":\"" + B64("5") + "\"}}";
            Assert.True(LicensingFunctions.fnValidateFeaturesData(B64(strGood), out strError));
            Assert.Equal("", strError);

            // A GF1 of 525601 is over the timeout limit.
            Assert.False(LicensingFunctions.fnValidateFeaturesData(B64("{\"G\":{\"GF1\":\"525601\"}}"), out strError));
            Assert.Equal("Please provide a valid timeout<br/>", strError);
            // Errors add up, each ending in "<br/>": a minimum of 9 is under 10, and an upper-case
            // length of 21 is over 20.
            Assert.False(LicensingFunctions.fnValidateFeaturesData(B64("{" + strPolicy.Replace("{0}", "9").Replace("{1}", "21") + "}"), out strError));
            Assert.Equal("'Minimum length' must be between 10 and 20.<br/>'Upper Case length' must be between 0 and 20.<br/>", strError);
            // L1F7 carries base64 text that must be a number, so "many" is refused with its own
            // message.
            Assert.False(LicensingFunctions.fnValidateFeaturesData(B64("{\"L1\":{\"L1F7\":\"" + B64("many") + "\"}}"), out strError));
            Assert.Equal("Please provide a valid value for message for the threshold recipient count.", strError);
            Assert.False(LicensingFunctions.fnValidateFeaturesData(B64("{\"L5\":{\"L5F1\":\"\"}}"), out strError));
            // An empty L5F1 is refused. Input that is not base64 JSON ends in the generic service
            // error message.
            Assert.False(LicensingFunctions.fnValidateFeaturesData("not-json", out strError));
            Assert.StartsWith("The service has encountered an error", strError);
        }

        [Fact]
        public void ProcessCodesAddsDisabledAndRemovesEnabledProductCodes()
        {
            using (MySqlConnection connection = fnOpen())
            {
                // Each id is base64 of "product_featurename_code". Starting from "909002|L16",
                // enabling Editing removes that entry, and enabling L11 changes nothing. Disabling
                // Classification adds "909001|L8", which is the whole result.
                string strChange = "[{\"id\":\"" + B64("LIC Enterprise_Classification_L8") + "\",\"value\":\"false\"}," +
                    "{\"id\":\"" + B64("LIC Workspace_Editing_L16") + "\",\"value\":\"true\"}," +
                    "{\"id\":\"" + B64("LIC Workspace_Workspace_L11") + "\",\"value\":\"true\"}]";
                Assert.Equal("909001|L8", LicensingFunctions.fnProcessCodes(new List<string> { "909002|L16" }, B64(strChange), connection));
            }
        }
        #endregion

        #region Classification and collaboration
        [Fact]
        public void ClassificationAndCollaborationNeedTheLicensedFeature()
        {
            using (MySqlConnection connection = fnOpen())
            {
                // LIC Corp licenses products with L8 and L11, and both configurations come from
                // its corporate_configurations row.
                Assert.True(LicensingFunctions.fnIsClassificationAllowedForThisCorporateAccount(909001, connection));
                Assert.Equal("LIC-CLASS", LicensingFunctions.fnGetCorporateClassificationConfiguration(909001, connection));
                Assert.True(LicensingFunctions.fnIsSecureCollaborationAllowedForThisCorporateAccount(909001, connection));
                Assert.Equal("LIC-COLLAB", LicensingFunctions.fnGetCorporateSecureCollaborationConfiguration(909001, connection));

                // "LIC Small" licenses no product with L8 or L11: nothing of its own, the default collaboration settings.
                Assert.False(LicensingFunctions.fnIsClassificationAllowedForThisCorporateAccount(909002, connection));
                // LIC Small has a row, yet without L8 its classification comes back empty. Without
                // L11, collaboration comes back as base64 of "{}" instead of SMALL-COLLAB.
                Assert.Equal("", LicensingFunctions.fnGetCorporateClassificationConfiguration(909002, connection));
                Assert.False(LicensingFunctions.fnIsSecureCollaborationAllowedForThisCorporateAccount(909002, connection));
                Assert.Equal(KHelper.fnConvertToBase64ForUTF8("{}"), LicensingFunctions.fnGetCorporateSecureCollaborationConfiguration(909002, connection));

                // L8 disabled for the only product that has it.
                fnExec(connection, "UPDATE user_master SET feature_disabled_list='909002|L16,909001|L8' WHERE user_master_id=909001");
                // Entries in the disabled list are comma-separated. LIC Enterprise is the only
                // licensed product with L8, so disabling it there removes classification.
                Assert.False(LicensingFunctions.fnIsClassificationAllowedForThisCorporateAccount(909001, connection));
            }
        }

        [Fact]
        public void CollaborationListsGiveTheSharingCorporates()
        {
            using (MySqlConnection connection = fnOpen())
            {
                // Files shared by a LIC Corp user with an outside partner.
                string strGroups = fnReturnData(LicensingFunctions.fn_SECURE_COLLAB_GET_MY_COLLABORATION_LIST(fnParameters("<identity>lic-partner@lic-partner.test</identity>")));
                Assert.Equal("<groups><group><domain><![CDATA[lic-corp.test]]></domain><company_name><![CDATA[LIC Corp]]></company_name><icon><![CDATA[]]></icon>" +
                    "<url><![CDATA[http://127.0.0.1/gms]]></url><oourl><![CDATA[http://127.0.0.1/oo]]></oourl><configuration><![CDATA[LIC-COLLAB]]></configuration>" +
                    "<editing><![CDATA[False]]></editing><secureemail><![CDATA[True]]></secureemail><owned><![CDATA[False]]></owned></group></groups>", strGroups);

                // The corporate's own user: owned.
                strGroups = fnReturnData(LicensingFunctions.fn_SECURE_COLLAB_GET_MY_COLLABORATION_LIST(fnParameters("<identity>LIC-Managed@lic-corp.test</identity>")));
                Assert.Contains("<company_name><![CDATA[LIC Corp]]></company_name>", strGroups);
                Assert.Contains("<owned><![CDATA[True]]></owned>", strGroups);

                // Corporate list by the token's domains, or by the given domain.
                strGroups = fnReturnData(LicensingFunctions.fn_SECURE_COLLAB_GET_MY_CORPORATE_COLLABORATION_LIST(fnParameters("<token>lic-token</token>")));
                Assert.Contains("<domain><![CDATA[lic-corp.test]]></domain><company_name><![CDATA[LIC Corp]]></company_name>", strGroups);
                strGroups = fnReturnData(LicensingFunctions.fn_SECURE_COLLAB_GET_MY_CORPORATE_COLLABORATION_LIST(fnParameters("<token>none</token><domain>" + KHelper.fnConvertToBase64ForUTF8("lic-corp.test") + "</domain>")));
                Assert.Contains("<owned><![CDATA[True]]></owned>", strGroups);
                Assert.Equal("<groups></groups>", fnReturnData(LicensingFunctions.fn_SECURE_COLLAB_GET_MY_CORPORATE_COLLABORATION_LIST(fnParameters("<token>none</token>"))));
            }
        }
        #endregion
    }
}
